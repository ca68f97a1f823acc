// Stand-in for RhinoCommon's views (Rhino.Display): views with their viewport's camera, projection and
// display mode. Nothing is drawn: a captured view is a blank bitmap of the size asked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None = 0, Top = 1, Bottom = 2, Left = 3, Right = 4, Front = 5, Back = 6, Perspective = 7, TwoPointPerspective = 8 }

    public class DisplayModeDescription
    {
        static readonly DisplayModeDescription[] builtIn =
        {
            new DisplayModeDescription("Wireframe"), new DisplayModeDescription("Shaded"), new DisplayModeDescription("Rendered"),
            new DisplayModeDescription("Ghosted"), new DisplayModeDescription("X-Ray"), new DisplayModeDescription("Technical"),
        };
        /// <summary>
        /// Each built-in mode gets a new random Id on each run in this stub, whereas Rhino's
        /// built-in display modes have fixed ids.
        /// </summary>
        DisplayModeDescription(string name) { EnglishName = name; Id = Guid.NewGuid(); }
        public string EnglishName { get; }
        public Guid Id { get; }
        public static DisplayModeDescription[] GetDisplayModes() => builtIn.ToArray();
        public static DisplayModeDescription FindByName(string englishName) => builtIn.FirstOrDefault(d => string.Equals(d.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public class RhinoViewport
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsPerspectiveProjection { get; private set; }
        public bool IsParallelProjection => !IsPerspectiveProjection;
        public DisplayModeDescription DisplayMode { get; set; }
        public Point3d CameraLocation { get; private set; }
        public Point3d CameraTarget { get; private set; }
        public Vector3d CameraUp { get; set; } = Vector3d.ZAxis;

        internal RhinoViewport(string name, DefinedViewportProjection projection)
        {
            Name = name;
            IsPerspectiveProjection = projection == DefinedViewportProjection.Perspective || projection == DefinedViewportProjection.TwoPointPerspective;
            DisplayMode = DisplayModeDescription.FindByName(IsPerspectiveProjection ? "Shaded" : "Wireframe");
            switch (projection)
            {
                case DefinedViewportProjection.Top: CameraUp = Vector3d.YAxis; SetCameraLocations(Point3d.Origin, new Point3d(0, 0, 100)); break;
                case DefinedViewportProjection.Bottom: CameraUp = Vector3d.YAxis; SetCameraLocations(Point3d.Origin, new Point3d(0, 0, -100)); break;
                case DefinedViewportProjection.Front: SetCameraLocations(Point3d.Origin, new Point3d(0, -100, 0)); break;
                case DefinedViewportProjection.Back: SetCameraLocations(Point3d.Origin, new Point3d(0, 100, 0)); break;
                case DefinedViewportProjection.Left: SetCameraLocations(Point3d.Origin, new Point3d(-100, 0, 0)); break;
                case DefinedViewportProjection.Right: SetCameraLocations(Point3d.Origin, new Point3d(100, 0, 0)); break;
                default: SetCameraLocations(Point3d.Origin, new Point3d(100, -100, 100)); break;
            }
        }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            CameraTarget = targetLocation;
            CameraLocation = cameraLocation;
        }

        /// <summary>Unit vector from the target towards the camera (the camera frame's Z).</summary>
        public Vector3d CameraZ
        {
            get { var z = CameraLocation - CameraTarget; z.Unitize(); return z; }
        }

        /// <summary>The camera frame's up: CameraUp made perpendicular to CameraZ.</summary>
        public Vector3d CameraY
        {
            get
            {
                var z = CameraZ;
                var x = Vector3d.CrossProduct(CameraUp, z);
                x.Unitize();
                var y = Vector3d.CrossProduct(z, x);
                y.Unitize();
                return y;
            }
        }

        public Vector3d CameraX
        {
            get { var x = Vector3d.CrossProduct(CameraY, CameraZ); x.Unitize(); return x; }
        }
    }

    public class RhinoView
    {
        public RhinoDoc Document { get; internal set; }
        public RhinoViewport ActiveViewport { get; internal set; }
        /// <summary>
        /// MainViewport is the same viewport as ActiveViewport here, whereas in Rhino they differ
        /// on page views, where a detail can be active.
        /// </summary>
        public RhinoViewport MainViewport => ActiveViewport;
        public Rectangle ScreenRectangle { get; internal set; }

        /// <summary>The view's image at size; nothing is drawn here, so it is blank (white).</summary>
        public Bitmap CaptureToBitmap(Size size)
        {
            var bmp = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bmp))
                g.Clear(Color.White);
            return bmp;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.Display;

    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoView> views = new List<RhinoView>();
        internal ViewTable(RhinoDoc doc) { this.doc = doc; }

        /// <summary>
        /// The floating argument is ignored in this stub.
        /// </summary>
        public RhinoView Add(string title, DefinedViewportProjection projection, Rectangle position, bool floating)
        {
            var view = new RhinoView { Document = doc, ActiveViewport = new RhinoViewport(title, projection), ScreenRectangle = position };
            views.Add(view);
            return view;
        }

        /// <summary>
        /// This stub's ActiveView is the first view added, not the view last made active as in
        /// Rhino.
        /// </summary>
        public RhinoView ActiveView => views.FirstOrDefault();
        public IEnumerator<RhinoView> GetEnumerator() => views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
