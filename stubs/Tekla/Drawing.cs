// Stand-in for Tekla Structures' drawings (Tekla.Structures.Drawing) and the settings the sheet export
// reads: a model's drawings as a test adds them (mark, name, title, sheet size, views with their scale,
// frame and coordinate systems). Nothing is drawn or printed here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures
{
    public static class TeklaStructuresSettings
    {
        internal static readonly Dictionary<string, string> options = new Dictionary<string, string>();
        public static bool GetAdvancedOption(string variableName, ref string value)
        {
            string v;
            if (!options.TryGetValue(variableName, out v)) return false;
            value = v;
            return true;
        }
        public static void SetAdvancedOption(string variableName, string value) => options[variableName] = value;
    }
}

namespace Tekla.Structures.Dialog.UIControls
{
    public static class EnvironmentVariables
    {
        public static string GetEnvironmentVariable(string name)
        {
            string v = null;
            Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption(name, ref v);
            return v;
        }
    }
}

namespace Tekla.Structures.Geometry3d
{
    public class CoordinateSystem
    {
        public Point Origin { get; set; } = new Point();
        public Vector AxisX { get; set; } = new Vector(1, 0, 0);
        public Vector AxisY { get; set; } = new Vector(0, 1, 0);
        public CoordinateSystem() { }
        public CoordinateSystem(Point origin, Vector axisX, Vector axisY) { Origin = origin; AxisX = axisX; AxisY = axisY; }
    }

    public static class MatrixFactory
    {
        /// <summary>The matrix taking local coordinates of the system to global ones (rows: the axes, then the origin).</summary>
        public static Matrix FromCoordinateSystem(CoordinateSystem cs)
        {
            var x = cs.AxisX.GetNormal();
            var y = cs.AxisY.GetNormal();
            var z = x.Cross(y).GetNormal();
            var m = new Matrix();
            m[0, 0] = x.X; m[0, 1] = x.Y; m[0, 2] = x.Z;
            m[1, 0] = y.X; m[1, 1] = y.Y; m[1, 2] = y.Z;
            m[2, 0] = z.X; m[2, 1] = z.Y; m[2, 2] = z.Z;
            m[3, 0] = cs.Origin.X; m[3, 1] = cs.Origin.Y; m[3, 2] = cs.Origin.Z;
            return m;
        }
    }

    public static class Distance
    {
        public static double PointToPoint(Point a, Point b) => new Vector(a - b).GetLength();
    }
}

namespace Tekla.Structures.Drawing
{
    public enum DrawingUpToDateStatus { DrawingIsUpToDate = 0, PartsWereModified = 1, NumberingIsNotUpToDate = 2 }
    public enum AutoSizeOptions { DoNotAutoSize = 0, AutoSize = 1 }

    public class Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public Size(double width, double height) { Width = width; Height = height; }
    }

    public class RectangleBoundingBox
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class Layout
    {
        public Size SheetSize { get; set; } = new Size(841, 594);
        public AutoSizeOptions AutoSizeOptions { get; set; } = AutoSizeOptions.DoNotAutoSize;
    }

    public class DrawingObjectEnumerator : IEnumerator
    {
        readonly List<object> items;
        int index = -1;
        internal DrawingObjectEnumerator(IEnumerable<object> items) { this.items = items.ToList(); }
        public object Current => index >= 0 && index < items.Count ? items[index] : null;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public int GetSize() => items.Count;
    }

    public abstract class ViewBase
    {
        public Point Origin { get; set; } = new Point();
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>A drawing's sheet: it holds the drawing's views.</summary>
    public class ContainerView : ViewBase
    {
        internal readonly List<ViewBase> views = new List<ViewBase>();
        public DrawingObjectEnumerator GetAllViews() => new DrawingObjectEnumerator(views);
        public RectangleBoundingBox GetAxisAlignedBoundingBox() => new RectangleBoundingBox { Width = Width, Height = Height };
    }

    public class View : ViewBase
    {
        public class ViewAttributes
        {
            public double Scale { get; set; } = 1;
        }
        public ViewAttributes Attributes { get; set; } = new ViewAttributes();
        public Point FrameOrigin { get; set; } = new Point();
        public Point ExtremaCenter { get; set; } = new Point();
        public CoordinateSystem DisplayCoordinateSystem { get; set; } = new CoordinateSystem();
        public CoordinateSystem ViewCoordinateSystem { get; set; } = new CoordinateSystem();
        public AABB RestrictionBox { get; set; } = new AABB();
    }

    public class Drawing
    {
        readonly ContainerView sheet = new ContainerView();
        public string Mark { get; set; } = "";
        public string Name { get; set; } = "";
        public string Title1 { get; set; } = "";
        public DateTime ModificationDate { get; set; } = DateTime.Now;
        public DrawingUpToDateStatus UpToDateStatus { get; set; }
        public Layout Layout { get; set; } = new Layout();
        public ContainerView GetSheet() => sheet;

        /// <summary>Adds the drawing to the model's drawings; its sheet takes the layout's size.</summary>
        public bool Insert()
        {
            sheet.Width = Layout.SheetSize.Width;
            sheet.Height = Layout.SheetSize.Height;
            // Insertion only appends to a static list that every DrawingHandler reads from. Tekla
            // creates the drawing in the model's drawing database.
            DrawingHandler.drawings.Add(this);
            return true;
        }

        public void AddView(View view) => sheet.views.Add(view);
    }

    public class DrawingEnumerator : IEnumerator
    {
        readonly List<Drawing> items;
        int index = -1;
        internal DrawingEnumerator(IEnumerable<Drawing> items) { this.items = items.ToList(); }
        public Drawing Current => index >= 0 && index < items.Count ? items[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public int GetSize() => items.Count;
    }

    public class DrawingHandler
    {
        internal static readonly List<Drawing> drawings = new List<Drawing>();
        static Drawing active;
        public DrawingEnumerator GetDrawings() => new DrawingEnumerator(drawings);
        /// <summary>
        /// Only the status changes here. Tekla's UpdateDrawing brings the drawing's contents up to
        /// date with the model.
        /// </summary>
        public bool UpdateDrawing(Drawing drawing) { drawing.UpToDateStatus = DrawingUpToDateStatus.DrawingIsUpToDate; return true; }
        /// <summary>
        /// The drawing is only remembered as the active one, and the visible flag is ignored. Tekla
        /// opens the drawing in the drawing editor.
        /// </summary>
        public bool SetActiveDrawing(Drawing drawing, bool visible) { active = drawing; return true; }
        public Drawing GetActiveDrawing() => active;
        public bool CloseActiveDrawing() { bool was = active != null; active = null; return was; }
    }
}

namespace Tekla.Structures.Catalogs
{
    public class PrinterItem
    {
        public string Name { get; set; }
    }

    public class PrinterItemEnumerator : IEnumerator
    {
        readonly List<PrinterItem> items;
        int index = -1;
        internal PrinterItemEnumerator(IEnumerable<PrinterItem> items) { this.items = items.ToList(); }
        public PrinterItem Current => items[index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
    }
}
