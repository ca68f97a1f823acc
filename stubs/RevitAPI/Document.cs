// Stand-in for the Revit host's document and application (Autodesk.Revit.DB.Document,
// Autodesk.Revit.ApplicationServices.Application): a document is an in-memory model a test builds with Add;
// opening documents from files, printing and worksharing with a central model are not there (they answer as
// a local, non-workshared model). Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        readonly Dictionary<int, Element> elements = new Dictionary<int, Element>();
        readonly List<Element> order = new List<Element>();
        int nextId = 100000;
        internal bool transactionOpen;

        public Document(ApplicationServices.Application application, string pathName)
        {
            Application = application;
            PathName = pathName ?? "";
            Title = Path.GetFileNameWithoutExtension(PathName);
            ProjectInformation = Add(new ProjectInfo { Name = "Project Information" });
            SiteLocation = Add(new SiteLocation { Name = "Site" });
            ActiveProjectLocation = Add(new ProjectLocation { Name = "Internal" });
            application?.documents.Add(this);
            WorksharingUtils.OpenDocuments.Add(this);
        }

        public ApplicationServices.Application Application { get; }
        public string PathName { get; set; }
        public string Title { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsLinked { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsModelInCloud { get; set; }
        /// <summary>
        /// IsModified is always false here, whereas Revit reports true while the document has
        /// unsaved changes.
        /// </summary>
        public bool IsModified => false;
        /// <summary>
        /// IsReadOnly is always false here, whereas Revit reports true for a document opened
        /// read-only.
        /// </summary>
        public bool IsReadOnly => false;
        public bool IsValidObject { get; private set; } = true;
        public View ActiveView { get; set; }
        public ProjectInfo ProjectInformation { get; }
        public SiteLocation SiteLocation { get; }
        public ProjectLocation ActiveProjectLocation { get; }
        public Settings Settings { get; } = new Settings();
        public PhaseArray Phases { get; } = new PhaseArray();
        public Units Units { get; set; } = new Units();
        public WorksetTable WorksetTable { get; } = new WorksetTable();

        /// <summary>Puts an element into the model (with a new id and unique id) and returns it.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
            if (element.Id == ElementId.InvalidElementId)
                element.Id = new ElementId(nextId++);
            if (element.UniqueId == null)
                element.UniqueId = System.Guid.NewGuid().ToString() + "-" + element.Id.IntegerValue.ToString("x8");
            elements[element.Id.IntegerValue] = element;
            order.Add(element);
            if (element is Phase phase)
                Phases.Append(phase);
            if (element.Category != null && Settings.Categories.get_Item(element.Category.Name) == null)
                Settings.Categories.Insert(element.Category);
            return element;
        }

        internal IEnumerable<Element> AllElements => order.Where(e => e.Document == this);

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.IntegerValue, out var e) && e.Document == this ? e : null;
        public Element GetElement(string uniqueId) => order.FirstOrDefault(e => e.UniqueId == uniqueId && e.Document == this);

        /// <summary>
        /// Delete removes only the given element and returns only its id, and it works without an
        /// open transaction; Revit also deletes the elements that depend on it, returns their ids
        /// too, and throws outside a transaction.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            var e = GetElement(id);
            if (e == null) return new List<ElementId>();
            e.Document = null;
            elements.Remove(id.IntegerValue);
            order.Remove(e);
            return new List<ElementId> { id };
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.ToList().SelectMany(Delete).ToList();

        public Units GetUnits() => Units;
        public WorksetTable GetWorksetTable() => WorksetTable;
        public ModelPath GetWorksharingCentralModelPath() => IsWorkshared ? new ModelPath(PathName) : null;
        public ModelPath GetCloudModelPath() => IsModelInCloud ? new ModelPath(PathName) { CloudPath = true } : null;

        public void ReloadLatest(ReloadLatestOptions options)
        {
            // On a workshared document this does nothing, whereas Revit pulls in the changes
            // others have saved to the central model.
            if (!IsWorkshared)
                throw new Exceptions.InvalidOperationException("The document is not workshared.");
        }

        /// <summary>
        /// saveModified is ignored and nothing is ever saved; Revit saves a modified document first
        /// when it is true.
        /// </summary>
        public bool Close(bool saveModified)
        {
            IsValidObject = false;
            Application?.documents.Remove(this);
            WorksharingUtils.OpenDocuments.Remove(this);
            return true;
        }

        /// <summary>Prints sheets into a DWF/DWFX file: here a package listing the printed views (nothing is drawn).</summary>
        public bool Export(string folder, string name, ViewSet views, DWFXExportOptions options) => WriteDwf(folder, name + ".dwfx", views);
        public bool Export(string folder, string name, ViewSet views, DWFExportOptions options) => WriteDwf(folder, name + ".dwf", views);

        bool WriteDwf(string folder, string file, ViewSet views)
        {
            if (views == null || views.IsEmpty) return false;
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, file), views.Cast<View>().Select(v => v.Name));
            return true;
        }

        /// <summary>Writes the images of the views ExportImage is given: blank pictures of the asked size (no renderer here).</summary>
        public void ExportImage(ImageExportOptions options) => options.WriteImages(this);

        public override string ToString() => Title;
    }

    public class ReloadLatestOptions { }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    /// <summary>The running host: its open documents, version and library of appearance assets.</summary>
    public class Application
    {
        internal readonly List<Document> documents = new List<Document>();
        /// <summary>
        /// These version strings are fixed values here, whereas Revit reports the running host's
        /// own version.
        /// </summary>
        public string VersionName { get; set; } = "Autodesk Revit 2020";
        public string VersionNumber { get; set; } = "2020";
        public string VersionBuild { get; set; } = "20200101_0000(x64)";
        public string Username { get; set; } = Environment.UserName;
        public DocumentSet Documents => new DocumentSet(documents);
        public List<DB.Visual.Asset> Assets { get; } = new List<DB.Visual.Asset>();
        /// <summary>
        /// The type argument is ignored and every asset is returned; Revit gives only the assets of
        /// the asked type.
        /// </summary>
        public IList<DB.Visual.Asset> get_Assets(DB.Visual.AssetType type) => Assets;

        /// <summary>
        /// This stub never raises FailuresProcessing, whereas Revit raises it when failures are
        /// processed as a transaction ends.
        /// </summary>
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        public Document NewProjectDocument(string pathName) => new Document(this, pathName);

        /// <summary>
        /// Only a document already made with NewProjectDocument and still open can be found, and
        /// any other path throws; Revit reads the model from its file.
        /// </summary>
        public Document OpenDocumentFile(ModelPath path, OpenOptions options)
        {
            string p = ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
            var open = documents.FirstOrDefault(d => string.Equals(d.PathName, p, StringComparison.OrdinalIgnoreCase));
            if (open == null)
                throw new Exceptions.FileNotFoundException("No model at " + p);
            // A workshared model opens with the user worksets the options name to open (only those), else
            // all but those they close (none when they close all; as last viewed when they say so).
            var ws = options?.GetOpenWorksetsConfiguration();
            if (open.IsWorkshared && ws != null && (ws.opened.Count > 0 || ws.Option != WorksetConfigurationOption.OpenLastViewed))
                foreach (var w in open.WorksetTable.worksets.Where(w => w.Kind == WorksetKind.UserWorkset))
                    w.IsOpen = ws.opened.Count > 0 ? ws.opened.Contains(w.Id) : ws.Option == WorksetConfigurationOption.OpenAllWorksets && !ws.closed.Contains(w.Id);
            return open;
        }
        public Document OpenDocumentFile(string path) => OpenDocumentFile(new ModelPath(path), new OpenOptions());
    }

    public class DocumentSet : IEnumerable<Document>
    {
        readonly List<Document> items;
        public DocumentSet(List<Document> items) { this.items = new List<Document>(items); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator<Document> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
