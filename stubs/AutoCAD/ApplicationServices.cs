// Stand-in for the AutoCAD application (Autodesk.AutoCAD.ApplicationServices, EditorInput, GraphicsSystem,
// Interop): the open documents and the active one, system variables, the editor with its pick set and
// current view, and the host's command line (Editor.Command runs NETLOAD and the commands loaded add-ins
// register with [CommandMethod]). Nothing is displayed; preview images are blank.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        /// <summary>
        /// Only these two variables exist in this stub, so GetSystemVariable throws for any other
        /// name, where AutoCAD returns the value of any of its system variables.
        /// </summary>
        static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "BACKGROUNDPLOT", (short)2 },
            { "DBMOD", (short)0 },
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Publishing.Publisher Publisher { get; } = new Publishing.Publisher();

        public static object GetSystemVariable(string name)
        {
            object v;
            lock (variables)
                if (variables.TryGetValue(name, out v)) return v;
            throw new ArgumentException("eInvalidInput: unknown system variable " + name);
        }

        /// <summary>
        /// This stub accepts any name, adds names it does not know, and lets read-only variables
        /// such as DBMOD be overwritten. AutoCAD rejects unknown names and writes to read-only
        /// variables.
        /// </summary>
        public static void SetSystemVariable(string name, object value)
        {
            lock (variables)
            {
                object old;
                // A variable keeps its type: the host converts what it is given.
                variables[name] = variables.TryGetValue(name, out old) && old != null ? Convert.ChangeType(value, old.GetType()) : value;
            }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get { return Core.Application.DocumentManager; } }
        public static Publishing.Publisher Publisher { get { return Core.Application.Publisher; } }
        public static object GetSystemVariable(string name) { return Core.Application.GetSystemVariable(name); }
        public static void SetSystemVariable(string name, object value) { Core.Application.SetSystemVariable(name, value); }
        public static InfoCenter InfoCenter { get; } = new InfoCenter();

        /// <summary>The application's COM object (AcadApplication), which callers reach late-bound.</summary>
        public static object AcadApplication { get; } = new Interop.AcadApplication();
    }

    public class InfoCenter
    {
        /// <summary>Subscription client information; none here.</summary>
        public string SubAwareClientInfo { get { return ""; } }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public Document Document { get; }
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollection : IEnumerable
    {
        readonly List<Document> documents = new List<Document>();
        Document active;
        int untitled;

        /// <summary>Raised when a document becomes the active one.</summary>
        public event DocumentCollectionEventHandler DocumentActivated;
        /// <summary>Raised before a document closes.</summary>
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        public Document MdiActiveDocument
        {
            get { return active; }
            set
            {
                if (value != null && !documents.Contains(value)) throw new ArgumentException("eInvalidInput: not an open document");
                Activate(value);
            }
        }

        void Activate(Document doc)
        {
            if (active == doc) return;
            active = doc;
            if (doc != null && DocumentActivated != null) DocumentActivated(this, new DocumentCollectionEventArgs(doc));
        }

        public int Count { get { return documents.Count; } }

        /// <summary>A new drawing (from the template; none here), made the active document.</summary>
        public Document Add(string templateFileName)
        {
            var doc = new Document(new Database(true, false), "Drawing" + (++untitled) + ".dwg", false);
            documents.Add(doc);
            Activate(doc);
            return doc;
        }

        /// <summary>Opens a drawing saved in this session (Database.SaveAs) and makes it active.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            string full = Path.GetFullPath(fileName);
            var open = documents.FirstOrDefault(d => string.Equals(d.Name, full, StringComparison.OrdinalIgnoreCase));
            if (open == null)
            {
                open = new Document(Database.Load(full), full, forReadOnly);
                documents.Add(open);
            }
            Activate(open);
            return open;
        }

        internal void Close(Document doc)
        {
            if (DocumentToBeDestroyed != null) DocumentToBeDestroyed(this, new DocumentCollectionEventArgs(doc));
            documents.Remove(doc);
            if (active == doc) Activate(documents.LastOrDefault());
        }

        public IEnumerator GetEnumerator() { return documents.ToList().GetEnumerator(); }
    }

    public class Document
    {
        public string Name { get; private set; }
        public Database Database { get; }
        public Editor Editor { get; }
        public bool IsReadOnly { get; }
        public string CommandInProgress { get; internal set; } = "";
        public GraphicsSystem.Manager GraphicsManager { get; } = new GraphicsSystem.Manager();

        internal Document(Database db, string name, bool readOnly)
        {
            Database = db; Name = name; IsReadOnly = readOnly;
            Editor = new Editor(this);
        }

        public void CloseAndDiscard() { Application.DocumentManager.Close(this); }

        public void CloseAndSave(string fileName)
        {
            Database.SaveAs(fileName, DwgVersion.Current);
            Name = Path.GetFullPath(fileName);
            Application.DocumentManager.Close(this);
        }

        /// <summary>Queues input for the command line; runs it when it names a command ("\x3" cancels).</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // This stub strips the cancel characters and runs the command at once, on the calling
            // thread, and ignores the three flags. AutoCAD queues the string and runs it only
            // after the current command ends and the application is idle.
            string cmd = command.Replace("\x3", "").Trim();
            if (cmd.Length > 0) Editor.Command(cmd);
        }

        public DocumentLock LockDocument() { return new DocumentLock(); }

        /// <summary>The drawing's preview picture (blank: nothing is rendered here).</summary>
        public System.Drawing.Bitmap CapturePreviewImage(uint width, uint height)
        {
            var bmp = new System.Drawing.Bitmap((int)width, (int)height);
            using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.White);
            return bmp;
        }
    }

    /// <summary>
    /// LockDocument takes no lock in this stub and disposing releases nothing. AutoCAD's
    /// DocumentLock keeps the document locked until it is disposed.
    /// </summary>
    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.GraphicsSystem
{
    public class Manager
    {
        /// <summary>
        /// The display size is fixed at 1280 by 800 in this stub whatever the screen is, while
        /// AutoCAD reports the real display size.
        /// </summary>
        public System.Drawing.Size DeviceIndependentDisplaySize { get; } = new System.Drawing.Size(1280, 800);
    }
}

namespace Autodesk.AutoCAD.Interop
{
    /// <summary>The application's COM object: only the printer configuration search path is read.</summary>
    public class AcadApplication
    {
        public Common.AcadPreferences Preferences { get; } = new Common.AcadPreferences();
    }
}

namespace Autodesk.AutoCAD.Interop.Common
{
    public class AcadPreferences
    {
        public AcadPreferencesFiles Files { get; } = new AcadPreferencesFiles();
    }

    public class AcadPreferencesFiles
    {
        public string PrinterConfigPath { get; set; } = "";
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count { get { return ids.Length; } }
        public ObjectId[] GetObjectIds() { return (ObjectId[])ids.Clone(); }
    }

    public class PromptSelectionResult
    {
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
    }

    public class Editor
    {
        readonly ApplicationServices.Document document;
        ObjectId[] pickSet = new ObjectId[0];
        ViewTableRecord view = new ViewTableRecord { Target = Geometry.Point3d.Origin, ViewDirection = Geometry.Vector3d.ZAxis, Height = 10, Width = 10 };

        internal Editor(ApplicationServices.Document document) { this.document = document; }

        public ApplicationServices.Document Document { get { return document; } }
        public ObjectId CurrentViewportObjectId { get { return document.Database.CurrentViewportTableRecordId; } }

        /// <summary>The objects selected before the command (the pick-first set).</summary>
        public PromptSelectionResult SelectImplied()
        {
            return pickSet.Length > 0 ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(pickSet)) : new PromptSelectionResult(PromptStatus.Error, null);
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) { pickSet = selectedObjects ?? new ObjectId[0]; }

        public ViewTableRecord GetCurrentView()
        {
            return new ViewTableRecord { Target = view.Target, ViewDirection = view.ViewDirection, CenterPoint = view.CenterPoint, Height = view.Height, Width = view.Width, ViewTwist = view.ViewTwist };
        }

        public void SetCurrentView(ViewTableRecord value) { view = value; }

        /// <summary>
        /// This stub writes the text to the console, where AutoCAD prints it on its command line.
        /// </summary>
        public void WriteMessage(string message) { Console.Write(message); }

        // ------------------------------------------------------------ the command line

        static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<Type, object> commandObjects = new Dictionary<Type, object>();
        static readonly List<Assembly> loaded = new List<Assembly>();
        static readonly List<IExtensionApplication> applications = new List<IExtensionApplication>();

        /// <summary>
        /// Runs a command as typed on the command line: "NETLOAD", path loads an add-in (its commands
        /// are registered and its extension application initialised); any other name runs that command.
        /// </summary>
        public void Command(params object[] parameter)
        {
            string name = Convert.ToString(parameter[0]);
            if (string.Equals(name, "NETLOAD", StringComparison.OrdinalIgnoreCase))
            {
                NetLoad(Convert.ToString(parameter[1]));
                return;
            }
            // Only NETLOAD and the commands of add-ins loaded through it run in this stub. A
            // built-in AutoCAD command name, which AutoCAD would run, throws ArgumentException
            // here.
            MethodInfo method;
            lock (commands)
                if (!commands.TryGetValue(name, out method))
                    throw new ArgumentException("Unknown command \"" + name + "\"");
            var flags = method.GetCustomAttributes<CommandMethodAttribute>().First(a => string.Equals(a.GlobalName, name, StringComparison.OrdinalIgnoreCase)).Flags;
            // Without UsePickSet the selection made before the command is cleared when it starts.
            if ((flags & CommandFlags.UsePickSet) == 0)
                pickSet = new ObjectId[0];
            object target = null;
            if (!method.IsStatic)
                lock (commandObjects)
                    if (!commandObjects.TryGetValue(method.DeclaringType, out target))
                        commandObjects[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
            document.CommandInProgress = name.ToUpperInvariant();
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { document.CommandInProgress = ""; }
        }

        static void NetLoad(string path)
        {
            string full = Path.GetFullPath(path);
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && string.Equals(a.Location, full, StringComparison.OrdinalIgnoreCase))
                      ?? Assembly.LoadFrom(full);
            lock (loaded)
            {
                if (loaded.Contains(asm)) return;
                loaded.Add(asm);
            }
            var classes = asm.GetCustomAttributes<CommandClassAttribute>().Select(a => a.Type).ToArray();
            foreach (var type in classes.Length > 0 ? classes : asm.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                    foreach (var cmd in m.GetCustomAttributes<CommandMethodAttribute>())
                        lock (commands) commands[cmd.GlobalName] = m;
            var appType = asm.GetCustomAttribute<ExtensionApplicationAttribute>()?.Type
                          ?? asm.GetTypes().FirstOrDefault(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
            if (appType != null)
            {
                var app = (IExtensionApplication)Activator.CreateInstance(appType);
                lock (applications) applications.Add(app);
                app.Initialize();
            }
        }
    }
}
