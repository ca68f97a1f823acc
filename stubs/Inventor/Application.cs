// Stand-in for Autodesk Inventor's application objects (Autodesk.Inventor.Interop): the add-in site, the
// application with its documents, events, ribbons and command definitions, as plain in-memory objects
// (no rendering). Only the members the Inventor add-in (028) calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    public enum EventTimingEnum { kBefore = 18689, kAfter = 18690, kAbort = 18691 }
    public enum HandlingCodeEnum { kEventNotHandled = 27905, kEventHandled = 27906, kEventCanceled = 27907 }
    public enum CommandTypesEnum { kShapeEditCmdType = 1, kQueryOnlyCmdType = 2, kFilePropertyEditCmdType = 4, kUpdateWithReferencesCmdType = 8, kNonShapeEditCmdType = 16, kEditMaskCmdType = 64 }
    public enum ButtonDisplayEnum { kNoTextWithIcon = 33281, kAlwaysDisplayText = 33282, kDisplayTextInLearningMode = 33283 }
    public enum IOMechanismEnum { kUnspecifiedIOMechanism = 13056, kFileBrowseIOMechanism = 13059 }
    public enum PrintRangeEnum { kPrintAllSheets = 14082, kPrintCurrentSheet = 14081, kPrintSheetRange = 14083 }

    public delegate void UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler(NameValueMap Context);
    public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);
    public delegate void ApplicationEventsSink_OnActivateDocumentEventHandler(Document DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void ApplicationEventsSink_OnCloseDocumentEventHandler(Document DocumentObject, string FullDocumentName, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    /// <summary>What Inventor loads an add-in through.</summary>
    public interface ApplicationAddInServer
    {
        void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime);
        void Deactivate();
        void ExecuteCommand(int CommandID);
        object Automation { get; }
    }

    public class ApplicationAddInSite
    {
        public ApplicationAddInSite(Application application) { Application = application; }
        public Application Application { get; }
    }

    public class SoftwareVersion
    {
        /// <summary>
        /// This is a fixed text, where Inventor reports the release that is installed.
        /// </summary>
        public string DisplayName { get; set; } = "2024 (Stand-in)";
    }

    /// <summary>The running Inventor: open documents, the active one and its view, events and the user interface.</summary>
    public class Application
    {
        public SoftwareVersion SoftwareVersion { get; } = new SoftwareVersion();
        public Documents Documents { get; }
        public ApplicationEvents ApplicationEvents { get; } = new ApplicationEvents();
        public UserInterfaceManager UserInterfaceManager { get; } = new UserInterfaceManager();
        public CommandManager CommandManager { get; } = new CommandManager();
        public ApplicationAddIns ApplicationAddIns { get; } = new ApplicationAddIns();
        public TransientObjects TransientObjects { get; } = new TransientObjects();
        public TransientGeometry TransientGeometry { get; } = new TransientGeometry();
        public Document ActiveDocument { get; private set; }
        /// <summary>
        /// This is the first view of the active document, whereas Inventor gives the view window
        /// that is active.
        /// </summary>
        public View ActiveView => ActiveDocument?.Views.Cast<View>().FirstOrDefault();

        public Application() { Documents = new Documents(this); }

        /// <summary>Makes a document the active one, raising the activation events as Inventor does.</summary>
        public void Activate(Document doc)
        {
            if (!Documents.Contains(doc))
                Documents.Add(doc);
            ApplicationEvents.RaiseActivate(doc, EventTimingEnum.kBefore);
            ActiveDocument = doc;
            ApplicationEvents.RaiseActivate(doc, EventTimingEnum.kAfter);
        }

        internal void Closed(Document doc)
        {
            ApplicationEvents.RaiseClose(doc, EventTimingEnum.kBefore);
            Documents.Remove(doc);
            if (ActiveDocument == doc)
                ActiveDocument = Documents.LastOrDefault();
            ApplicationEvents.RaiseClose(doc, EventTimingEnum.kAfter);
        }
    }

    public class ApplicationEvents
    {
        public event ApplicationEventsSink_OnActivateDocumentEventHandler OnActivateDocument;
        public event ApplicationEventsSink_OnCloseDocumentEventHandler OnCloseDocument;

        internal void RaiseActivate(Document doc, EventTimingEnum timing)
        {
            HandlingCodeEnum code;
            OnActivateDocument?.Invoke(doc, timing, new NameValueMap(), out code);
        }

        internal void RaiseClose(Document doc, EventTimingEnum timing)
        {
            HandlingCodeEnum code;
            OnCloseDocument?.Invoke(doc, doc.FullDocumentName, timing, new NameValueMap(), out code);
        }
    }

    /// <summary>The open documents; Open finds a document by its file among those a test made.</summary>
    public class Documents : List<Document>
    {
        readonly Application app;
        public static readonly List<Document> OnDisk = new List<Document>();
        internal Documents(Application app) { this.app = app; }

        /// <summary>
        /// Only documents already in this list or in OnDisk can be opened, matched on FullFileName
        /// ignoring case. Nothing is read from disk and OpenVisible is ignored. Any other name
        /// throws COMException, where Inventor loads the file.
        /// </summary>
        public Document Open(string FullDocumentName, bool OpenVisible = true)
        {
            var doc = this.FirstOrDefault(d => string.Equals(d.FullFileName, FullDocumentName, StringComparison.OrdinalIgnoreCase))
                      ?? OnDisk.FirstOrDefault(d => string.Equals(d.FullFileName, FullDocumentName, StringComparison.OrdinalIgnoreCase));
            if (doc == null)
                throw new System.Runtime.InteropServices.COMException("Cannot open " + FullDocumentName);
            doc.Application = app;
            if (!Contains(doc))
                Add(doc);
            return doc;
        }
    }

    public class NameValueMap
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public int Count => values.Count;
        public void set_Value(string Name, object Value) { values[Name] = Value; }
        public object get_Value(string Name) { return values.TryGetValue(Name, out var v) ? v : null; }
    }

    /// <summary>
    /// The body is empty here, while Inventor's object creates points, vectors, matrices and other
    /// transient geometry.
    /// </summary>
    public class TransientGeometry { }

    public class TransientObjects
    {
        public TranslationContext CreateTranslationContext() => new TranslationContext();
        public NameValueMap CreateNameValueMap() => new NameValueMap();
        public DataMedium CreateDataMedium() => new DataMedium();
    }

    public class TranslationContext { public IOMechanismEnum Type { get; set; } }
    public class DataMedium { public string FileName { get; set; } }

    public class ApplicationAddIn { public string ClassIdString { get; set; } }

    /// <summary>A translator add-in (the PDF one writes a drawing's sheets); the stand-in installs none.</summary>
    public abstract class TranslatorAddIn : ApplicationAddIn
    {
        public abstract bool get_HasSaveCopyAsOptions(object SourceObject, TranslationContext Context, NameValueMap Options);
        public abstract void SaveCopyAs(object SourceObject, TranslationContext Context, NameValueMap Options, DataMedium TargetData);
    }

    public class ApplicationAddIns : List<ApplicationAddIn>
    {
        public ApplicationAddIn get_ItemById(string ClassIdString) => this.FirstOrDefault(a => a.ClassIdString == ClassIdString);
    }

    // ---- user interface: ribbons, panels, buttons

    public class UserInterfaceManager
    {
        public UserInterfaceEvents UserInterfaceEvents { get; } = new UserInterfaceEvents();
        public Ribbons Ribbons { get; } = new Ribbons();

        /// <summary>Inventor rebuilding its ribbons (on a reset of the user interface).</summary>
        public void ResetRibbonInterface() { UserInterfaceEvents.Raise(); }
    }

    public class UserInterfaceEvents
    {
        public event UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler OnResetRibbonInterface;
        internal void Raise() { OnResetRibbonInterface?.Invoke(new NameValueMap()); }
    }

    public class Ribbons
    {
        readonly Dictionary<string, Ribbon> ribbons = new Dictionary<string, Ribbon>();
        /// <summary>
        /// Any name gives a ribbon, created empty on first use, whereas Inventor has only its own
        /// named ribbons.
        /// </summary>
        public Ribbon this[string name] => ribbons.TryGetValue(name, out var r) ? r : ribbons[name] = new Ribbon();
    }

    public class Ribbon { public RibbonTabs RibbonTabs { get; } = new RibbonTabs(); }

    public class RibbonTabs
    {
        readonly Dictionary<string, RibbonTab> tabs = new Dictionary<string, RibbonTab>();
        /// <summary>
        /// In the same way, any id gives a tab, created empty, whereas in Inventor a tab must exist
        /// or be added first.
        /// </summary>
        public RibbonTab this[string id] => tabs.TryGetValue(id, out var t) ? t : tabs[id] = new RibbonTab();
    }

    public class RibbonTab { public RibbonPanels RibbonPanels { get; } = new RibbonPanels(); }

    public class RibbonPanels : List<RibbonPanel>
    {
        public RibbonPanel Add(string DisplayName, string InternalName, string ClientId)
        {
            var p = new RibbonPanel { DisplayName = DisplayName, InternalName = InternalName, ClientId = ClientId };
            Add(p);
            return p;
        }
    }

    public class RibbonPanel
    {
        public string DisplayName, InternalName, ClientId;
        public CommandControls CommandControls { get; } = new CommandControls();
    }

    public class CommandControl { public ButtonDefinition ControlDefinition; public bool UseLargeIcon, ShowText; }

    public class CommandControls : List<CommandControl>
    {
        public CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true)
        {
            var c = new CommandControl { ControlDefinition = ButtonDefinition, UseLargeIcon = UseLargeIcon, ShowText = ShowText };
            Add(c);
            return c;
        }
    }

    public class CommandManager { public ControlDefinitions ControlDefinitions { get; } = new ControlDefinitions(); }

    public class ControlDefinitions : List<ButtonDefinition>
    {
        public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, object ClientId,
            string DescriptionText, string ToolTipText, object StandardIcon, object LargeIcon, ButtonDisplayEnum ButtonDisplay)
        {
            if (this.Any(b => b.InternalName == InternalName))
                throw new ArgumentException("A control definition named " + InternalName + " exists");
            // Classification, StandardIcon, LargeIcon and ButtonDisplay are dropped, and a
            // ClientId that is not a string becomes null. Inventor keeps the icons and display
            // settings with the definition.
            var b = new ButtonDefinition { DisplayName = DisplayName, InternalName = InternalName, ClientId = ClientId as string, DescriptionText = DescriptionText, ToolTipText = ToolTipText };
            Add(b);
            return b;
        }
    }

    public class ButtonDefinition
    {
        public string DisplayName, InternalName, ClientId, DescriptionText, ToolTipText;
        public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;

        /// <summary>The user clicking the button.</summary>
        public void Execute() { OnExecute?.Invoke(new NameValueMap()); }
    }
}
