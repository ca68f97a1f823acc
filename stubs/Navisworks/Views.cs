// Stand-in for the Navisworks host's .NET API (Autodesk.Navisworks.Api): saved items (viewpoints, folders,
// sheets), the current view and its camera, grids and levels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public enum ViewpointProjection { Perspective, Orthographic }
    public enum ViewChange { JumpCut = 0, Animated = 1 }

    /// <summary>A camera: position, orientation (the camera looks down its local -Z, up is local +Y), projection.</summary>
    public class Viewpoint
    {
        public Point3D Position { get; set; } = new Point3D();
        public Rotation3D Rotation { get; set; } = new Rotation3D();
        public ViewpointProjection Projection { get; set; } = ViewpointProjection.Perspective;
        /// <summary>Vertical field of view (radians) for a perspective camera, view height for an orthographic one.</summary>
        public double HeightField { get; set; } = Math.PI / 4;
        public double AspectRatio { get; set; } = 4.0 / 3.0;
        public double FocalDistance { get; set; } = 1;
        public UnitVector3D WorldUpVector { get; set; } = new UnitVector3D(0, 0, 1);
        public bool HasWorldUpVector => WorldUpVector != null;
        public bool HasFocalDistance => true;
        public Viewpoint CreateCopy() => (Viewpoint)MemberwiseClone();
    }

    public class PickItemResult
    {
        public ModelItem ModelItem { get; set; }
        public Point3D Point { get; set; }
    }

    public class DocumentCurrentViewpoint
    {
        public Viewpoint Value { get; internal set; } = new Viewpoint();
        public void CopyFrom(Viewpoint v) { Value = v.CreateCopy(); }
        public static explicit operator Viewpoint(DocumentCurrentViewpoint c) => c.Value;
    }

    public class View
    {
        readonly Document doc;
        internal View(Document doc) { this.doc = doc; }
        public int Width { get; set; } = 1024;
        public int Height { get; set; } = 768;
        /// <summary>Nothing is drawn here, so no item is ever under a point of the view.</summary>
        public PickItemResult PickItemFromPoint(int x, int y) => null;
        public PickItemResult PickItemFromRectangle(int x, int y, int width, int height) => null;
        public Viewpoint CreateViewpointCopy() => doc.CurrentViewpoint.Value.CreateCopy();
        public void CopyViewpointFrom(Viewpoint v, ViewChange change) { doc.CurrentViewpoint.CopyFrom(v); }
    }

    public class SavedItem
    {
        public string DisplayName { get; set; } = "";
        public Guid Guid { get; set; } = Guid.NewGuid();
        public GroupItem Parent { get; internal set; }
        public virtual bool IsGroup => false;
        public override string ToString() => DisplayName;
    }

    public class SavedItemCollection : IEnumerable<SavedItem>
    {
        readonly List<SavedItem> items = new List<SavedItem>();
        readonly GroupItem owner;
        internal SavedItemCollection(GroupItem owner) { this.owner = owner; }
        public int Count => items.Count;
        public SavedItem this[int i] => items[i];
        public void Add(SavedItem item) { item.Parent = owner; items.Add(item); }
        public IEnumerator<SavedItem> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class GroupItem : SavedItem
    {
        public SavedItemCollection Children { get; }
        public GroupItem() { Children = new SavedItemCollection(this); }
        public override bool IsGroup => true;
        public IEnumerable<SavedItem> DescendantsAndSelf => new SavedItem[] { this }.Concat(Children.SelectMany(c => c is GroupItem g ? g.DescendantsAndSelf : new[] { c }));
    }

    public class FolderItem : GroupItem
    {
        public FolderItem() { }
        public FolderItem(string name) { DisplayName = name; }
    }

    /// <summary>The colour and/or transparency a saved viewpoint gives an item.</summary>
    public class MaterialOverride
    {
        public ModelItem Item { get; set; }
        public Color Color { get; set; }
        public double? Transparency { get; set; }
    }

    public class AppearanceOverrides
    {
        public List<MaterialOverride> MaterialOverrides { get; } = new List<MaterialOverride>();
    }

    public class SavedViewpoint : SavedItem
    {
        public Viewpoint Viewpoint { get; set; }
        public AppearanceOverrides Overrides { get; set; }
        public SavedViewpoint(Viewpoint viewpoint) { Viewpoint = viewpoint; }
        public bool ContainsAppearanceOverrides => Overrides != null;
        public AppearanceOverrides GetAppearanceOverrides() => Overrides;
        /// <summary>Sections the view applies (planes: normal x,y,z and distance), kept for the COM clipping collection.</summary>
        public List<double[]> ClipPlanes { get; } = new List<double[]>();
    }

    public class DocumentSavedViewpoints
    {
        public FolderItem RootItem { get; } = new FolderItem("Saved Viewpoints");
        public IEnumerable<SavedItem> Value => RootItem.Children;
    }

    public enum SheetType { Unknown, OpenSheet, Viewpoint }

    public class InfoPropertyCategory : PropertyCategory
    {
        public InfoPropertyCategory(string name) : base(name, name) { }
    }

    public class SheetInfo : SavedItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public SheetType SheetType { get; set; } = SheetType.OpenSheet;
        public string Thumbnail { get; set; } = "";
        public List<InfoPropertyCategory> PropertyCategories { get; } = new List<InfoPropertyCategory>();
    }

    /// <summary>Grid systems with their levels; a grid intersection is the level nearest below a point.</summary>
    public class DocumentGrids
    {
        public List<GridSystem> Systems { get; } = new List<GridSystem>();
    }

    public class GridLevel
    {
        public string DisplayName { get; set; }
        public double Elevation { get; set; }
        public GridLevel(string name, double elevation) { DisplayName = name; Elevation = elevation; }
    }

    public class GridLine
    {
        public string DisplayName { get; set; }
        public GridLine(string name) { DisplayName = name; }
    }

    public class GridIntersection
    {
        public GridLevel Level { get; internal set; }
        public GridLine Line1 { get; internal set; }
        public GridLine Line2 { get; internal set; }
        public Point3D Position { get; internal set; }
    }

    public class GridSystem
    {
        public string DisplayName { get; set; } = "";
        /// <summary>Levels, listed from the highest down (as the host lists them).</summary>
        public List<GridLevel> Levels { get; } = new List<GridLevel>();
        public GridIntersection ClosestIntersection(Point3D point)
        {
            var below = Levels.Where(l => l.Elevation <= point.Z).OrderByDescending(l => l.Elevation).FirstOrDefault();
            if (below == null) return null;
            return new GridIntersection { Level = below, Position = new Point3D(point.X, point.Y, below.Elevation) };
        }
    }
}
