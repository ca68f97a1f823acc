// Stand-in for the Revit host's views and sheets (Autodesk.Revit.DB): 3D views with camera, section box,
// filters and overrides kept in memory; plans with their view range; sheets with viewports; image and DWF
// export options. Nothing is drawn: an exported image is a blank picture of the asked size. Written from the
// plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, Report, DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemBrowser, ProjectBrowser, Internal }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum ViewFamily { Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, QuantitySchedule, PanelSchedule, GraphicalColumnSchedule, StructuralPlan, Drafting, Section, Elevation, Detail, FloorPlan, CeilingPlan, AreaPlan, Legend, Sheet }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges }
    public enum ViewportRotation { None, Clockwise, Counterclockwise }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }
    public enum SunAndShadowType { StillImage, OneDayStudy, MultiDayStudy, Lighting }

    public class View : Element
    {
        readonly Dictionary<int, OverrideGraphicSettings> categoryOverrides = new Dictionary<int, OverrideGraphicSettings>();
        readonly Dictionary<int, OverrideGraphicSettings> filterOverrides = new Dictionary<int, OverrideGraphicSettings>();
        readonly Dictionary<int, bool> filterVisibility = new Dictionary<int, bool>();
        readonly List<ElementId> filters = new List<ElementId>();
        readonly HashSet<int> hiddenWorksets = new HashSet<int>();

        public ViewType ViewType { get; set; }
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Architectural;
        public bool IsTemplate { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public int Scale { get; set; } = 100;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ ViewDirection { get; set; } = -XYZ.BasisZ;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) };
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public BoundingBoxUV Outline { get; set; } = new BoundingBoxUV(0, 0, 1, 1);
        public Level GenLevel { get; set; }
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Shading;
        public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Elements drawn in this view (its own annotation); model elements are visible unless hidden.</summary>
        public HashSet<int> HiddenElements { get; } = new HashSet<int>();

        /// <summary>
        /// Always true in this stub, unlike Revit, which returns false for views that have no
        /// discipline.
        /// </summary>
        public bool HasViewDiscipline() => true;
        public bool CanModifyDisplayStyle() => !IsTemplate;
        public ElementId GetPrimaryViewId() => PrimaryViewId;

        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) => categoryOverrides.TryGetValue(categoryId.IntegerValue, out var o) ? o : new OverrideGraphicSettings();
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings o) => categoryOverrides[categoryId.IntegerValue] = o;
        public ICollection<ElementId> GetFilters() => new List<ElementId>(filters);
        public void AddFilter(ElementId id) { if (!filters.Contains(id)) filters.Add(id); }
        public void RemoveFilter(ElementId id) { filters.Remove(id); filterOverrides.Remove(id.IntegerValue); filterVisibility.Remove(id.IntegerValue); }
        public OverrideGraphicSettings GetFilterOverrides(ElementId id) => filterOverrides.TryGetValue(id.IntegerValue, out var o) ? o : new OverrideGraphicSettings();
        public void SetFilterOverrides(ElementId id, OverrideGraphicSettings o) { AddFilter(id); filterOverrides[id.IntegerValue] = o; }
        public bool GetFilterVisibility(ElementId id) => !filterVisibility.TryGetValue(id.IntegerValue, out var v) || v;
        public void SetFilterVisibility(ElementId id, bool visible) { AddFilter(id); filterVisibility[id.IntegerValue] = visible; }
        public bool IsWorksetVisible(WorksetId id) => !hiddenWorksets.Contains(id.IntegerValue);
        public void SetWorksetVisibility(WorksetId id, bool visible) { if (visible) hiddenWorksets.Remove(id.IntegerValue); else hiddenWorksets.Add(id.IntegerValue); }

        public static ViewCropRegionShapeManager GetCropRegionShapeManagerForReferenceCallout(Document doc, ElementId callout) =>
            new ViewCropRegionShapeManager(doc.GetElement(callout) as View);
    }

    public class ViewCropRegionShapeManager
    {
        readonly View view;
        internal ViewCropRegionShapeManager(View view) { this.view = view; }
        public bool CanHaveShape => view != null;
        /// <summary>
        /// This stub builds one flat rectangle from the crop box's X and Y extents at its lowest Z,
        /// whatever the view's orientation. If the view is null, it returns one empty loop.
        /// </summary>
        public IList<CurveLoop> GetCropShape()
        {
            var loop = new CurveLoop();
            if (view != null)
            {
                XYZ a = view.CropBox.Min, b = view.CropBox.Max;
                XYZ p1 = new XYZ(b.X, a.Y, a.Z), p3 = new XYZ(a.X, b.Y, a.Z), p2 = new XYZ(b.X, b.Y, a.Z);
                loop.Append(Line.CreateBound(a, p1)); loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3)); loop.Append(Line.CreateBound(p3, a));
            }
            return new List<CurveLoop> { loop };
        }
    }

    public class ViewOrientation3D
    {
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
        public ViewOrientation3D(XYZ eye, XYZ up, XYZ forward) { EyePosition = eye; UpDirection = up; ForwardDirection = forward; }
    }

    public class SunAndShadowSettings : Element
    {
        public SunAndShadowType SunAndShadowType { get; set; } = SunAndShadowType.StillImage;
        public DateTime StartDateAndTime { get; set; } = new DateTime(2020, 6, 21, 12, 0, 0);
        public double Altitude { get; set; } = 0.8;
        public double Azimuth { get; set; } = 3.5;
        /// <summary>
        /// Every frame gets the same Altitude in this stub, unlike Revit, where the sun moves
        /// across the frames of a day or multi-day study.
        /// </summary>
        public double GetFrameAltitude(double frame) => Altitude;
        /// <summary>
        /// Every frame gets the same Azimuth in this stub, for the same reason as GetFrameAltitude.
        /// </summary>
        public double GetFrameAzimuth(double frame) => Azimuth;
        public double ActiveFrame { get; set; } = 1;
        /// <summary>
        /// Always the start time in this stub, whatever ActiveFrame is.
        /// </summary>
        public DateTime ActiveFrameTime => StartDateAndTime;
    }

    public class View3D : View
    {
        BoundingBoxXYZ sectionBox;
        ViewOrientation3D orientation;

        public View3D() { ViewType = ViewType.ThreeD; }

        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get; set; }
        public SunAndShadowSettings SunAndShadowSettings { get; set; } = new SunAndShadowSettings();

        public ViewOrientation3D GetOrientation() => orientation ?? new ViewOrientation3D(Origin, UpDirection, ViewDirection.Negate());
        public void SetOrientation(ViewOrientation3D o)
        {
            orientation = o;
            Origin = o.EyePosition; UpDirection = o.UpDirection; ViewDirection = o.ForwardDirection.Negate();
            RightDirection = o.ForwardDirection.CrossProduct(o.UpDirection);
        }
        public BoundingBoxXYZ GetSectionBox() => sectionBox ?? new BoundingBoxXYZ { Min = new XYZ(-1e4, -1e4, -1e4), Max = new XYZ(1e4, 1e4, 1e4) };
        public void SetSectionBox(BoundingBoxXYZ box) { sectionBox = box; IsSectionBoxActive = box != null; }
    }

    public class ViewPlan : View
    {
        public ViewPlan() { ViewType = ViewType.FloorPlan; }
        public PlanViewRange ViewRange { get; set; } = new PlanViewRange();
        public PlanViewRange GetViewRange() => ViewRange;
    }

    public class PlanViewRange
    {
        readonly Dictionary<PlanViewPlane, double> offsets = new Dictionary<PlanViewPlane, double>();
        readonly Dictionary<PlanViewPlane, ElementId> levels = new Dictionary<PlanViewPlane, ElementId>();

        public static ElementId Current => new ElementId(-2);
        public static ElementId LevelAbove => new ElementId(-3);
        public static ElementId LevelBelow => new ElementId(-4);
        public static ElementId Unlimited => new ElementId(-5);

        public double GetOffset(PlanViewPlane plane) => offsets.TryGetValue(plane, out var o) ? o : plane == PlanViewPlane.CutPlane ? 4 : plane == PlanViewPlane.TopClipPlane ? 7.5 : 0;
        public void SetOffset(PlanViewPlane plane, double offset) => offsets[plane] = offset;
        public ElementId GetLevelId(PlanViewPlane plane) => levels.TryGetValue(plane, out var l) ? l : Current;
        public void SetLevelId(PlanViewPlane plane, ElementId level) => levels[plane] = level;
    }

    public class ViewSection : View { public ViewSection() { ViewType = ViewType.Section; } }
    public class ImageView : View { public ImageView() { ViewType = ViewType.Rendering; } }
    public class ViewDrafting : View { public ViewDrafting() { ViewType = ViewType.DraftingView; } }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public class ElevationMarker : Element
    {
        readonly List<ElementId> views = new List<ElementId>();
        public int MaximumViewCount => 4;
        public void AddView(ElementId id) => views.Add(id);
        public ElementId GetViewId(int index) => index < views.Count ? views[index] : ElementId.InvalidElementId;
    }

    public class Viewport : Element
    {
        public ElementId ViewId { get; set; }
        public ElementId SheetId { get; set; }
        public ViewportRotation Rotation { get; set; }
        public Outline BoxOutline { get; set; } = new Outline(XYZ.Zero, new XYZ(1, 1, 0));
        public Outline GetBoxOutline() => BoxOutline;
        public XYZ GetBoxCenter() => (BoxOutline.MinimumPoint + BoxOutline.MaximumPoint) / 2;
    }

    public class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber { get; set; } = "";
        public ElementId CurrentRevision { get; set; } = ElementId.InvalidElementId;
        public ICollection<ElementId> GetAllViewports() => Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();
        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
        public ElementId GetCurrentRevision() => CurrentRevision;
        /// <summary>
        /// This stub uses the revision's SequenceNumber, unlike Revit, which numbers a revision by
        /// its numbering scheme.
        /// </summary>
        public string GetRevisionNumberOnSheet(ElementId revisionId) => (Document.GetElement(revisionId) as Revision)?.SequenceNumber.ToString();
        public string GetRevisionCloudNumberOnSheet(ElementId revisionId) => GetRevisionNumberOnSheet(revisionId);
    }

    public class Revision : Element
    {
        public int SequenceNumber { get; set; }
        public string RevisionDate { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Always the sequence number as text in this stub, unlike Revit, which takes the
        /// revision's numbering scheme into account.
        /// </summary>
        public string RevisionNumber => SequenceNumber.ToString();
    }

    public class ViewSet : IEnumerable<View>
    {
        readonly List<View> items = new List<View>();
        public bool Insert(View v) { if (items.Contains(v)) return false; items.Add(v); return true; }
        public bool IsEmpty => items.Count == 0;
        public int Size => items.Count;
        public IEnumerator<View> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ViewSheetSet : Element
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionFillColor { get; private set; } = InvalidColor;
        public Color ProjectionLineColor { get; private set; } = InvalidColor;
        public ElementId ProjectionFillPatternId { get; private set; } = ElementId.InvalidElementId;
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }

        static Color InvalidColor => new InvalidColorValue();
        class InvalidColorValue : Color { public InvalidColorValue() : base(0, 0, 0) { } public override bool IsValid => false; }

        public OverrideGraphicSettings SetProjectionFillColor(Color c) { ProjectionFillColor = c; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetProjectionFillPatternId(ElementId id) { ProjectionFillPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int t) { Transparency = t; return this; }
        public OverrideGraphicSettings SetHalftone(bool h) { Halftone = h; return this; }
    }

    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ZoomFitType { FitToPage, Zoom }

    public class ImageExportOptions : IDisposable
    {
        IList<ElementId> views = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        public int PixelSize { get; set; } = 512;
        public bool ShouldCreateWebSite { get; set; }
        public int Zoom { get; set; } = 50;
        public ZoomFitType ZoomType { get; set; }

        public void SetViewsAndSheets(IList<ElementId> ids) => views = new List<ElementId>(ids);

        /// <summary>The name an image of the view gets: "&lt;view type&gt; - &lt;view name&gt;" without characters a file name refuses.</summary>
        public static string GetFileName(Document doc, ElementId viewId)
        {
            var v = doc.GetElement(viewId) as View;
            string name = v == null ? viewId.ToString() : (v is ViewSheet s ? "Sheet - " + s.SheetNumber + " - " + s.Name : v.ViewType + " - " + v.Name);
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
            return name;
        }

        /// <summary>The current view goes to FilePath itself; a set of views goes beside it, each named by GetFileName (after FilePath's own name, if it has one).</summary>
        internal void WriteImages(Document doc)
        {
            string path = Path.DirectorySeparatorChar == '/' ? FilePath.Replace('\\', '/') : FilePath;
            string folder = Path.GetDirectoryName(path);
            Directory.CreateDirectory(folder);
            if (ExportRange != ExportRange.SetOfViews)
            {
                WriteBlankPng(path, PixelSize, Math.Max(1, PixelSize * 3 / 4));
                return;
            }
            string prefix = Path.GetFileNameWithoutExtension(path);
            foreach (var id in views)
            {
                string file = Path.Combine(folder, (string.IsNullOrEmpty(prefix) ? "" : prefix + " - ") + GetFileName(doc, id) + ".png");
                WriteBlankPng(file, PixelSize, Math.Max(1, PixelSize * 3 / 4));
            }
        }

        /// <summary>A white PNG (no renderer draws here), written by hand so no imaging library is needed.</summary>
        static void WriteBlankPng(string path, int w, int h)
        {
            using (var raw = new MemoryStream())
            {
                using (var z = new System.IO.Compression.DeflateStream(raw, System.IO.Compression.CompressionLevel.Optimal, true))
                {
                    var row = new byte[1 + w * 3];
                    for (int i = 1; i < row.Length; i++) row[i] = 255;
                    for (int y = 0; y < h; y++) z.Write(row, 0, row.Length);
                }
                var body = raw.ToArray();
                uint adler = Adler(w, h);
                using (var f = File.Create(path))
                {
                    f.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                    var ihdr = new List<byte>(); ihdr.AddRange(BE(w)); ihdr.AddRange(BE(h)); ihdr.AddRange(new byte[] { 8, 2, 0, 0, 0 });
                    Chunk(f, "IHDR", ihdr.ToArray());
                    var idat = new List<byte> { 0x78, 0x01 }; idat.AddRange(body); idat.AddRange(BE((int)adler));
                    Chunk(f, "IDAT", idat.ToArray());
                    Chunk(f, "IEND", new byte[0]);
                }
            }
        }

        static uint Adler(int w, int h)
        {
            uint a = 1, b = 0;
            for (int y = 0; y < h; y++)
                for (int i = 0; i <= w * 3; i++) { a = (a + (i == 0 ? 0u : 255u)) % 65521; b = (b + a) % 65521; }
            return (b << 16) | a;
        }

        static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static void Chunk(Stream s, string type, byte[] data)
        {
            s.Write(BE(data.Length), 0, 4);
            var td = new List<byte>(System.Text.Encoding.ASCII.GetBytes(type)); td.AddRange(data);
            s.Write(td.ToArray(), 0, td.Count);
            uint crc = 0xFFFFFFFF;
            foreach (byte bt in td) { crc ^= bt; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1; }
            s.Write(BE((int)~crc), 0, 4);
        }

        public void Dispose() { }
    }

    public class DWFExportOptions
    {
        public bool MergedViews { get; set; }
        public bool ExportObjectData { get; set; } = true;
        public bool CropBoxVisible { get; set; }
        public bool ExportingAreas { get; set; }
    }

    public class DWFXExportOptions : DWFExportOptions { }
}
