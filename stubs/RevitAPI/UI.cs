// Stand-in for the Revit host's user interface (Autodesk.Revit.UI, Autodesk.Revit.Attributes): the running
// session with its active document and open views, external commands and applications, the ribbon (buttons
// are kept, nothing is shown) and external events (queued, run when the host is idle: UIApplication.Idle()).
// Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = 1, Failed = -1, Succeeded = 0 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    /// <summary>The running host session.</summary>
    public class UIApplication
    {
        readonly List<Action> idleQueue = new List<Action>();

        public UIApplication(ApplicationServices.Application application)
        {
            Application = application;
            UIDocument.UIApplicationOf = d => d.Application == application ? this : null;
        }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }

        /// <summary>Makes a loaded document the active one (as the host does when a model is opened).</summary>
        public UIDocument Activate(Document doc)
        {
            var previous = ActiveUIDocument?.Document.ActiveView;
            ActiveUIDocument = new UIDocument(doc);
            ViewActivated?.Invoke(this, new Events.ViewActivatedEventArgs(doc, doc.ActiveView, previous));
            return ActiveUIDocument;
        }

        /// <summary>A view of a document became the active one (a model opened or switched to).</summary>
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;

        public UIDocument OpenAndActivateDocument(string path) => OpenAndActivateDocument(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), new OpenOptions(), false);

        public UIDocument OpenAndActivateDocument(ModelPath path, OpenOptions options, bool detachAndPrompt) =>
            Activate(Application.OpenDocumentFile(path, options));

        internal void Enqueue(Action a) { lock (idleQueue) idleQueue.Add(a); }

        /// <summary>The host's idle time: runs the external events raised since the last call.</summary>
        public void Idle()
        {
            List<Action> run;
            lock (idleQueue) { run = new List<Action>(idleQueue); idleQueue.Clear(); }
            foreach (var a in run) a();
        }
    }

    public class UIDocument
    {
        public UIDocument(Document doc) { Document = doc; Selection = new Selection.Selection(); }
        public UIApplication Application => UIApplicationOf(Document);
        internal static System.Func<Document, UIApplication> UIApplicationOf = d => null;
        public Document Document { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public Selection.Selection Selection { get; }
        /// <summary>
        /// Returns at most the active view in this stub, unlike Revit, which returns every open
        /// view of the document.
        /// </summary>
        public IList<UIView> GetOpenUIViews() => Document.ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(Document.ActiveView) };
        /// <summary>
        /// Does nothing in this stub, unlike Revit, which redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
        public void ShowElements(ICollection<ElementId> ids) { }
    }

    public class UIView
    {
        readonly View view;
        internal UIView(View view) { this.view = view; }
        public ElementId ViewId => view.Id;
        /// <summary>
        /// Does nothing in this stub, unlike Revit, which zooms the view to show all of its
        /// contents.
        /// </summary>
        public void ZoomToFit() { }
        /// <summary>
        /// This stub stores the rectangle as the view's crop box, so that GetZoomCorners reads it
        /// back; Revit changes only the zoom and leaves the crop box alone.
        /// </summary>
        public void ZoomAndCenterRectangle(XYZ corner1, XYZ corner2) { view.CropBox = new BoundingBoxXYZ { Min = corner1, Max = corner2 }; }
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { view.CropBox.Min, view.CropBox.Max };
        /// <summary>
        /// Does nothing in this stub, unlike Revit, which closes the view's window.
        /// </summary>
        public void Close() { }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>A request to run a handler in the host's API context; it runs at the next UIApplication.Idle().</summary>
    public class ExternalEvent : IDisposable
    {
        internal static UIApplication Host;
        readonly IExternalEventHandler handler;
        bool pending;

        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public bool IsPending => pending;

        public ExternalEventRequest Raise()
        {
            if (pending) return ExternalEventRequest.Pending;
            if (Host == null) return ExternalEventRequest.Denied;
            pending = true;
            Host.Enqueue(() => { pending = false; handler.Execute(Host); });
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }
    }

    /// <summary>The host while an external application starts: ribbon and events.</summary>
    public class UIControlledApplication
    {
        public UIControlledApplication(UIApplication session) { ExternalEvent.Host = session; Session = session; }
        internal UIApplication Session { get; }
        public Dictionary<string, RibbonPanel> Panels { get; } = new Dictionary<string, RibbonPanel>();
        public List<string> Tabs { get; } = new List<string>();
        public ApplicationServices.ControlledApplication ControlledApplication => new ApplicationServices.ControlledApplication(Session.Application);

        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated { add { Session.ViewActivated += value; } remove { Session.ViewActivated -= value; } }

        /// <summary>
        /// A tab name that already exists is ignored in this stub, unlike Revit, which throws.
        /// </summary>
        public void CreateRibbonTab(string name) { if (!Tabs.Contains(name)) Tabs.Add(name); }
        public RibbonPanel CreateRibbonPanel(string tab, string name) => Panels[tab + "/" + name] = new RibbonPanel(name);
        public RibbonPanel CreateRibbonPanel(string name) => Panels[name] = new RibbonPanel(name);
    }

    public class RibbonPanel
    {
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<PushButtonData> Items { get; } = new List<PushButtonData>();
        public RibbonItem AddItem(PushButtonData data) { Items.Add(data); return new PushButton(data); }
    }

    public class RibbonItem
    {
        public string Name { get; protected set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData d) { Name = d.Name; }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using Autodesk.Revit.DB;

    public class Selection
    {
        ICollection<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(ids);
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = new List<ElementId>(elementIds);
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        readonly Application app;
        internal ControlledApplication(Application app) { this.app = app; }
        public string VersionName => app.VersionName;
        public string VersionNumber => app.VersionNumber;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Document document, View current, View previous) { Document = document; CurrentActiveView = current; PreviousActiveView = previous; }
        public Document Document { get; }
        public View CurrentActiveView { get; }
        public View PreviousActiveView { get; }
    }
}
