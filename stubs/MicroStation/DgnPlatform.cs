// Stand-in for Bentley.DgnPlatformNET: a design file in memory (models with their elements, levels, attachments of
// other models, sheet definitions, view groups and named views) that a test or the example builds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Bentley.DgnPlatformNET
{
    public enum StatusInt { Success = 0, Error = 32768 }
    public enum BentleyStatus { Success = 0, Error = 32768 }
    public enum DgnModelType { Normal = 0, Sheet = 1, Drawing = 3 }
    public enum ViewGroupStatus { Success = 0, InvalidViewGroup = 1 }
    /// <summary>Element types by their numbers in a design file.</summary>
    public enum MSElementType { CellHeader = 2, Line = 3, LineString = 4, Shape = 6, Text = 17, Solid = 19, MeshHeader = 105 }

    public struct ElementId
    {
        readonly ulong value;
        public ElementId(ulong value) { this.value = value; }
        public static explicit operator ElementId(ulong v) => new ElementId(v);
        public static explicit operator ulong(ElementId id) => id.value;
        public override string ToString() => value.ToString();
    }

    public struct LevelId
    {
        readonly uint value;
        public LevelId(uint value) { this.value = value; }
        public static explicit operator uint(LevelId id) => id.value;
        public override bool Equals(object o) => o is LevelId l && l.value == value;
        public override int GetHashCode() => (int)value;
    }

    /// <summary>A unit as a fraction of a metre (millimetre: 1/1000).</summary>
    public class UnitDefinition
    {
        public double Numerator { get; set; } = 1;
        public double Denominator { get; set; } = 1;
        public string Label { get; set; } = "m";
    }

    public class SheetDefinition
    {
        public double Width, Height;
        public DPoint2d Origin { get; set; }
        public UnitDefinition Units { get; set; } = new UnitDefinition();
        public UnitDefinition GetUnits() => Units;
        public void GetSize(out double width, out double height) { width = Width; height = Height; }
    }

    public class ModelInfo
    {
        public string Description { get; set; } = "";
        public DgnModelType ModelType { get; internal set; }
        /// <summary>Units of resolution per storage unit.</summary>
        public double UorPerStorage { get; set; } = 1000;
        public double UorPerSub { get; set; } = 1000;
        public double AnnotationScaleFactor { get; set; } = 1;
        public bool IsUseAnnotationScaleOn { get; set; }
        public UnitDefinition StorageUnit { get; set; } = new UnitDefinition();
        public SheetDefinition SheetDefinition { get; set; }
        public UnitDefinition GetStorageUnit() => StorageUnit;
        public SheetDefinition GetSheetDefinition() => SheetDefinition;
    }

    public class ModelIndex
    {
        public int Id { get; internal set; }
        public string Name { get; internal set; }
        public DgnModelType ModelType { get; internal set; }
    }

    public class LevelHandle
    {
        public LevelId LevelId { get; internal set; }
        public string Name { get; internal set; }
        public double Transparency { get; set; }
    }

    /// <summary>The levels of a design file.</summary>
    public class LevelCache
    {
        readonly List<LevelHandle> levels = new List<LevelHandle>();
        public LevelHandle CreateLevel(string name)
        {
            // Duplicate names are accepted here and each gets a new id, whereas MicroStation level
            // names are unique within a file.
            var level = new LevelHandle { LevelId = new LevelId((uint)levels.Count + 64), Name = name };
            levels.Add(level);
            return level;
        }
        /// <summary>
        /// includeDeleted is ignored, since no level can be deleted here. An id that CreateLevel
        /// did not give returns null.
        /// </summary>
        public LevelHandle GetLevel(LevelId id, bool includeDeleted) => levels.FirstOrDefault(l => l.LevelId.Equals(id));
        public IEnumerable<LevelHandle> GetHandles() => levels;
    }

    public class DgnAttachmentLoadOptions
    {
        public bool ShowProgress, LoadCaches, LoadUndisplayed;
        public DgnAttachmentLoadOptions(bool showProgress, bool loadCaches, bool loadUndisplayed)
        {
            ShowProgress = showProgress; LoadCaches = loadCaches; LoadUndisplayed = loadUndisplayed;
        }
    }

    public abstract class DgnModelRef
    {
        public abstract DgnModel GetDgnModel();
        public virtual DgnFile GetDgnFile() => GetDgnModel()?.File;
        public ModelInfo GetModelInfo() => GetDgnModel().Info;
        public bool Is3d => GetDgnModel() != null && GetDgnModel().TreatAs3d;
        public LevelCache GetFileLevelCache() => GetDgnFile().Levels;
        public readonly List<DgnAttachment> Attachments = new List<DgnAttachment>();
        /// <summary>The attachments are in memory: they are loaded when attached.</summary>
        public void ReadAndLoadDgnAttachments(DgnAttachmentLoadOptions options) { }
        public DgnAttachmentCollection GetDgnAttachments() => new DgnAttachmentCollection(Attachments);

        /// <summary>Attaches a model (of this file or another) placed by the given origins, rotation and scale.</summary>
        public DgnAttachment Attach(DgnModel model, string fileName, string logicalName)
        {
            var att = new DgnAttachment(this, model, fileName, logicalName);
            Attachments.Add(att);
            return att;
        }
    }

    public class DgnAttachmentCollection : IEnumerable<DgnAttachment>
    {
        readonly List<DgnAttachment> list;
        internal DgnAttachmentCollection(List<DgnAttachment> list) { this.list = new List<DgnAttachment>(list); }
        public IEnumerator<DgnAttachment> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }

    public class DgnModel : DgnModelRef
    {
        public DgnFile File { get; internal set; }
        public int Id { get; internal set; }
        public string Name { get; internal set; }
        public ModelInfo Info { get; } = new ModelInfo();
        public bool TreatAs3d { get; set; } = true;
        readonly List<Element> elements = new List<Element>();
        ulong nextId = 1000;

        public override DgnModel GetDgnModel() => this;
        public IEnumerable<Element> GetElements() => elements;
        public Element FindElementById(ElementId id) => elements.FirstOrDefault(e => (ulong)e.ElementId == (ulong)id);

        public T AddElement<T>(T element) where T : Element
        {
            element.DgnModel = this;
            // Each model counts its ids from 1000 on its own, so elements of two models of one
            // file can share an id, whereas in a design file element ids are unique across the
            // file.
            element.ElementId = new ElementId(nextId++);
            elements.Add(element);
            return element;
        }

        /// <summary>The range of all its elements' graphics.</summary>
        public StatusInt GetRange(out DRange3d range)
        {
            var points = elements.OfType<DisplayableElement>().SelectMany(e => e.WorldPoints()).ToList();
            range = DRange3d.FromPoints(points);
            return points.Count > 0 ? StatusInt.Success : StatusInt.Error;
        }
    }

    /// <summary>A model attached as a reference: placed in its parent by master origin, rotation, scale and reference origin.</summary>
    public class DgnAttachment : DgnModelRef
    {
        readonly DgnModelRef parent;
        readonly DgnModel model;
        public string AttachFileName { get; }
        public string LogicalName { get; }
        public bool IsDisplayed { get; set; } = true;
        public bool IsMissingFile => model == null;
        public double StoredScale { get; set; } = 1;
        public DPoint3d MasterOrigin { get; set; }
        public DPoint3d RefOrigin { get; set; }
        public DMatrix3d Rotation { get; set; } = DMatrix3d.Identity;
        public DMatrix3d ClipRotMatrix { get; set; } = DMatrix3d.Identity;
        public DPoint2d[] ClipPoints { get; set; } = new DPoint2d[0];

        internal DgnAttachment(DgnModelRef parent, DgnModel model, string fileName, string logicalName)
        {
            this.parent = parent; this.model = model; AttachFileName = fileName; LogicalName = logicalName;
        }

        public override DgnModel GetDgnModel() => model;
        public DMatrix3d GetRotation() => Rotation;
        public DPoint3d GetRefOrigin() => RefOrigin;
        public DMatrix3d GetClipRotMatrix() => ClipRotMatrix;
        public int ClipPointCount => ClipPoints.Length;
        public DPoint2d[] GetClipPoints() => ClipPoints;
        public void GetMasterOrigin(ref DPoint3d origin) { origin = MasterOrigin; }

        /// <summary>p(parent) = master origin + rotation * scale * (p - reference origin).</summary>
        public void GetTransformToParent(out DTransform3d transform, bool includeParents)
        {
            var r = Rotation; double s = StoredScale;
            var m = new DMatrix3d { XX = r.XX * s, XY = r.XY * s, XZ = r.XZ * s, YX = r.YX * s, YY = r.YY * s, YZ = r.YZ * s, ZX = r.ZX * s, ZY = r.ZY * s, ZZ = r.ZZ * s };
            var t = new DTransform3d(m, new DVector3d());
            var o = t.MultiplyPoint(RefOrigin.X, RefOrigin.Y, RefOrigin.Z);
            t.Translation = new DVector3d(MasterOrigin.X - o.X, MasterOrigin.Y - o.Y, MasterOrigin.Z - o.Z);
            if (includeParents && parent is DgnAttachment up)
            {
                up.GetTransformToParent(out DTransform3d toTop, true);
                t = toTop * t;
            }
            transform = t;
        }
    }

    public class DgnFile
    {
        readonly string fileName;
        public readonly List<DgnModel> Models = new List<DgnModel>();
        public LevelCache Levels { get; } = new LevelCache();
        public readonly List<NamedView> NamedViews = new List<NamedView>();
        public ViewGroupCollection ViewGroups { get; }
        public int LastActiveModelId { get; set; } = -1;
        public bool IsOpen { get; internal set; }

        /// <summary>A design file of the session (in memory), known there by its path.</summary>
        public DgnFile(string fileName)
        {
            this.fileName = fileName;
            ViewGroups = new ViewGroupCollection();
            Bentley.MstnPlatformNET.Session.Instance.Files[fileName] = this;
        }

        public string GetFileName() => fileName;

        /// <summary>Saves it: its content stays in the session; on disk it is a placeholder naming it (folders list it).</summary>
        public void Save()
        {
            System.IO.File.WriteAllText(fileName, "MicroStation stand-in design file (in memory): " + System.IO.Path.GetFileName(fileName) + "\n");
        }

        public DgnModel CreateModel(string name, DgnModelType type, bool is3d)
        {
            var model = new DgnModel { File = this, Id = Models.Count, Name = name, TreatAs3d = is3d };
            model.Info.ModelType = type;
            Models.Add(model);
            return model;
        }

        public IEnumerable<ModelIndex> GetModelIndexCollection() =>
            Models.Select(m => new ModelIndex { Id = m.Id, Name = m.Name, ModelType = m.Info.ModelType }).ToList();

        public DgnModel LoadRootModelById(out StatusInt status, int modelId)
        {
            var model = Models.FirstOrDefault(m => m.Id == modelId);
            status = model != null ? StatusInt.Success : StatusInt.Error;
            return model;
        }

        public ViewGroupCollection GetViewGroups() => ViewGroups;
        public IEnumerable<NamedView> GetNamedViews() => NamedViews;
    }

    /// <summary>The definitions of a model's parameters (none are kept here).</summary>
    public class ParameterDefinitions
    {
        public static ParameterDefinitions GetForModel(DgnModel model) => new ParameterDefinitions();
    }

    public struct CameraInfo
    {
        public double FocalLength { get; set; }
        public double Angle { get; set; }
    }

    public class ViewFlags
    {
        public bool NoClipVolume { get; set; } = true;
    }

    public class ViewGeometryInfo
    {
        public CameraInfo CameraInformation { get; set; }
        public ViewFlags ViewFlags { get; } = new ViewFlags();
        /// <summary>The view's extent (width, height, depth) in units of resolution.</summary>
        public DPoint3d Extent { get; set; }
    }

    /// <summary>A view: its camera (eye, target, up, angle), rotation, extent and clip volume element.</summary>
    public class ViewInformation
    {
        GCHandle handle;
        public int ViewNumber { get; internal set; }
        public DMatrix3d Rotation { get; set; } = DMatrix3d.Identity;
        public DPoint3d Eye { get; set; }
        public DPoint3d Target { get; set; }
        public DVector3d Up { get; set; } = new DVector3d(0, 0, 1);
        public double Angle { get; set; } = Math.PI / 4;
        public ulong ClipElementId { get; set; }
        readonly ViewGeometryInfo geometry = new ViewGeometryInfo();
        public ViewGeometryInfo GetGeometryInformation() => geometry;

        /// <summary>The native view information the mdl calls take (here a handle the stand-in resolves).</summary>
        public IntPtr GetNativeP()
        {
            if (!handle.IsAllocated)
                handle = GCHandle.Alloc(this);
            return GCHandle.ToIntPtr(handle);
        }

        public static ViewInformation FromNative(IntPtr p) => p == IntPtr.Zero ? null : GCHandle.FromIntPtr(p).Target as ViewInformation;

        /// <summary>The camera as the native calls give it: eye, target, up, angle.</summary>
        public void ReadCamera(double[] result)
        {
            double[] v = { Eye.X, Eye.Y, Eye.Z, Target.X, Target.Y, Target.Z, Up.X, Up.Y, Up.Z, Angle };
            Array.Copy(v, result, Math.Min(v.Length, result.Length));
        }
    }

    public class NamedView
    {
        public string Name { get; set; }
        public ViewInformation ViewInfo { get; set; } = new ViewInformation();
        public Element ClipElement { get; set; }
        public ViewInformation GetViewInfo() => ViewInfo;
    }

    /// <summary>A group of the eight views; those that are open have a view information.</summary>
    public class ViewGroup
    {
        public string Name { get; set; }
        public DgnModelRef RootModel { get; set; }
        public readonly ViewInformation[] Views = new ViewInformation[8];

        public ViewInformation OpenView(int number)
        {
            Views[number] = new ViewInformation { ViewNumber = number };
            return Views[number];
        }

        public DgnModelRef GetFirstRootModel() => RootModel;
        public ViewInformation GetViewInformation(int viewNumber) => viewNumber >= 0 && viewNumber < 8 ? Views[viewNumber] : null;

        public StatusInt FindFirstOpenView(out int viewNumber)
        {
            viewNumber = Array.FindIndex(Views, v => v != null);
            if (viewNumber >= 0)
                return StatusInt.Success;
            viewNumber = 0;
            return StatusInt.Error;
        }
    }

    public class ViewGroupCollection : IEnumerable<ViewGroup>
    {
        readonly List<ViewGroup> groups = new List<ViewGroup>();
        ViewGroup active;

        public ViewGroup Add(ViewGroup group)
        {
            groups.Add(group);
            if (active == null)
                active = group;
            return group;
        }

        public ViewGroup GetActive() => active;

        /// <summary>
        /// updateViews is ignored and only the active group changes, whereas MicroStation updates
        /// its views when it is true.
        /// </summary>
        public ViewGroupStatus MakeActive(ViewGroup group, bool updateViews)
        {
            if (!groups.Contains(group))
                return ViewGroupStatus.InvalidViewGroup;
            active = group;
            return ViewGroupStatus.Success;
        }

        public IEnumerator<ViewGroup> GetEnumerator() => groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => groups.GetEnumerator();
    }
}
