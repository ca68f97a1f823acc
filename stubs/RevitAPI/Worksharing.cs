// Stand-in for the Revit host's model paths, links and worksharing (Autodesk.Revit.DB): worksets are kept per
// document in memory; a model is "opened" only if it is already loaded in the application (no files are
// read); no central model exists, so relinquishing and reloading have nothing to do. Written from the
// plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ModelPath : IDisposable
    {
        internal ModelPath(string path) { UserPath = path; }
        internal string UserPath { get; }
        internal bool CloudPath { get; set; }
        internal System.Guid ProjectGuid { get; set; }
        internal System.Guid ModelGuid { get; set; }
        /// <summary>
        /// ServerPath is always false and CentralServerPath always empty in this stub, whereas
        /// Revit reports true and the server path for a model kept on a server.
        /// </summary>
        public bool ServerPath => false;
        public string CentralServerPath => "";
        public bool Empty => string.IsNullOrEmpty(UserPath);
        public System.Guid GetProjectGUID() => ProjectGuid;
        public System.Guid GetModelGUID() => ModelGuid;
        public void Dispose() { }
    }

    public class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.UserPath;
        public static ModelPath ConvertCloudGUIDsToCloudPath(System.Guid project, System.Guid model) =>
            new ModelPath("BIM 360://" + project + "/" + model + ".rvt") { CloudPath = true, ProjectGuid = project, ModelGuid = model };
    }

    public enum WorksetKind { UserWorkset, FamilyWorkset, StandardWorkset, OtherWorkset, ViewWorkset }

    public class WorksetId
    {
        public int IntegerValue { get; }
        public WorksetId(int id) { IntegerValue = id; }
        public static WorksetId InvalidWorksetId => new WorksetId(-1);
        public override bool Equals(object obj) => obj is WorksetId o && o.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public class WorksetPreview
    {
        public WorksetId Id { get; internal set; }
        public System.Guid UniqueId { get; internal set; }
        public string Name { get; internal set; }
        public string Owner { get; internal set; } = "";
        public bool IsDefaultWorkset { get; internal set; }
    }

    public class Workset : WorksetPreview
    {
        public WorksetKind Kind { get; internal set; } = WorksetKind.UserWorkset;
        public bool IsOpen { get; set; } = true;
        /// <summary>
        /// IsEditable is always true here, while in Revit it depends on whether the current user
        /// owns the workset.
        /// </summary>
        public bool IsEditable => true;
        public bool IsVisibleByDefault { get; set; } = true;
    }

    public class WorksetTable
    {
        internal readonly List<Workset> worksets = new List<Workset>();
        public Workset Add(string name)
        {
            var w = new Workset { Id = new WorksetId(worksets.Count + 1), UniqueId = System.Guid.NewGuid(), Name = name };
            worksets.Add(w);
            return w;
        }
        public Workset GetWorkset(WorksetId id) => worksets.FirstOrDefault(w => w.Id == id);
        public Workset GetWorkset(System.Guid id) => worksets.FirstOrDefault(w => w.UniqueId == id);
        /// <summary>
        /// This stub treats the first workset as the active one, while Revit tracks the active
        /// workset separately from the table's order.
        /// </summary>
        public WorksetId GetActiveWorksetId() => worksets.Count > 0 ? worksets[0].Id : WorksetId.InvalidWorksetId;
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        IEnumerable<Workset> items;
        public FilteredWorksetCollector(Document doc) { items = doc.GetWorksetTable().worksets; }
        public FilteredWorksetCollector OfKind(WorksetKind kind) { items = items.Where(w => w.Kind == kind).ToList(); return this; }
        public IList<Workset> ToWorksets() => items.ToList();
        public IList<WorksetId> ToWorksetIds() => items.Select(w => w.Id).ToList();
        public IEnumerator<Workset> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public enum WorksetConfigurationOption { OpenAllWorksets, CloseAllWorksets, OpenLastViewed }

    public class WorksetConfiguration : IDisposable
    {
        public WorksetConfigurationOption Option { get; }
        internal readonly List<WorksetId> opened = new List<WorksetId>();
        internal readonly List<WorksetId> closed = new List<WorksetId>();
        public WorksetConfiguration() : this(WorksetConfigurationOption.OpenAllWorksets) { }
        public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }
        public void Open(IList<WorksetId> ids) => opened.AddRange(ids);
        public void Close(IList<WorksetId> ids) => closed.AddRange(ids);
        public void Dispose() { }
    }

    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets, ClearTransmittedSaveAsNewCentral }

    public class OpenOptions : IDisposable
    {
        WorksetConfiguration worksets = new WorksetConfiguration();
        public bool Audit { get; set; }
        public bool AllowOpeningLocalByWrongUser { get; set; }
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) => worksets = config;
        public WorksetConfiguration GetOpenWorksetsConfiguration() => worksets;
        public void Dispose() { }
    }

    public class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything) { StandardWorksets = ViewWorksets = FamilyWorksets = UserWorksets = CheckedOutElements = relinquishEverything; }
        public bool StandardWorksets { get; set; }
        public bool ViewWorksets { get; set; }
        public bool FamilyWorksets { get; set; }
        public bool UserWorksets { get; set; }
        public bool CheckedOutElements { get; set; }
    }

    public class TransactWithCentralOptions { }

    public static class WorksharingUtils
    {
        /// <summary>The user worksets of a model that is open in this session (no file is read).</summary>
        public static IList<WorksetPreview> GetUserWorksetInfo(ModelPath path)
        {
            var doc = OpenDocuments.FirstOrDefault(d => string.Equals(d.PathName, path.UserPath, StringComparison.OrdinalIgnoreCase));
            return doc == null ? new List<WorksetPreview>() : new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).Cast<WorksetPreview>().ToList();
        }

        public static void RelinquishOwnership(Document doc, RelinquishOptions options, TransactWithCentralOptions central)
        {
            // Beyond this check, nothing is relinquished in this stub, whereas Revit gives up the
            // ownership that the options select.
            if (!doc.IsWorkshared)
                throw new Exceptions.InvalidOperationException("The document is not workshared.");
        }

        internal static readonly List<Document> OpenDocuments = new List<Document>();
    }

    public enum LinkedFileStatus { Invalid, NotFound, Loaded, Unloaded, LocallyUnloaded, InClosedWorkset, NotAvailable }

    public class ExternalFileReference
    {
        public LinkedFileStatus Status { get; set; } = LinkedFileStatus.Loaded;
        public ModelPath Path { get; set; }
        public LinkedFileStatus GetLinkedFileStatus() => Status;
        public ModelPath GetPath() => Path;
        /// <summary>
        /// GetAbsolutePath gives the same path as GetPath in this stub, whereas Revit resolves a
        /// relative link path to an absolute one.
        /// </summary>
        public ModelPath GetAbsolutePath() => Path;
    }

    public enum AttachmentType { Attachment, Overlay }

    public class RevitLinkType : ElementType
    {
        public AttachmentType AttachmentType { get; set; }
        public Document LinkDocument { get; set; }
        /// <summary>
        /// The saveCoordinates argument is ignored in this stub, unlike Revit, which uses it to
        /// decide how to save shared coordinates.
        /// </summary>
        public void Unload(object saveCoordinates)
        {
            if (ExternalFileReference != null) ExternalFileReference.Status = LinkedFileStatus.Unloaded;
        }
    }

    public class RevitLinkInstance : Element
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public Document GetLinkDocument()
        {
            var type = Document?.GetElement(TypeId) as RevitLinkType;
            var status = type?.GetExternalFileReference()?.GetLinkedFileStatus() ?? LinkedFileStatus.Loaded;
            return status == LinkedFileStatus.Loaded ? type?.LinkDocument : null;
        }
        public Transform GetTotalTransform() => Transform;
        public Transform GetTransform() => Transform;
    }
}
