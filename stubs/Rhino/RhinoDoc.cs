// Stand-in for the Rhino application and its document (Rhino.RhinoDoc, RhinoApp, the document's tables of
// objects, layers, materials, block definitions, lights and views). A document is in memory: a test builds
// it with the tables' Add methods; nothing is read from or written to a .3dm file, nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Inches = 8, Feet = 9, Miles = 10, Yards = 19 }

    public class DocumentOpenEventArgs : EventArgs
    {
        public string FileName { get; internal set; }
        public RhinoDoc Document { get; internal set; }
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }

        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        /// <summary>The document's file; empty until it is saved or opened.</summary>
        public string Path { get; private set; } = string.Empty;
        public string Name => string.IsNullOrEmpty(Path) ? string.Empty : System.IO.Path.GetFileName(Path);
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; } = new MaterialTable();
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public LightTable Lights { get; }
        public ViewTable Views { get; }

        RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable();
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Lights = new LightTable(this);
            Views = new ViewTable(this);
        }

        /// <summary>A new document without a window; it becomes the active one.</summary>
        public static RhinoDoc CreateHeadless(string modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            ActiveDoc = doc;
            return doc;
        }

        /// <summary>Opens a document saved in this session (SaveAs); the open is announced first.</summary>
        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            wasAlreadyOpen = ActiveDoc != null && string.Equals(ActiveDoc.Path, filePath, StringComparison.OrdinalIgnoreCase);
            RhinoDoc doc;
            if (!saved.TryGetValue(System.IO.Path.GetFullPath(filePath), out doc))
                return null;
            BeginOpenDocument?.Invoke(null, new DocumentOpenEventArgs { FileName = filePath, Document = doc });
            ActiveDoc = doc;
            return doc;
        }

        static readonly Dictionary<string, RhinoDoc> saved = new Dictionary<string, RhinoDoc>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Names the document's file (an empty file stands on disk for it) and keeps the document for Open.</summary>
        public bool SaveAs(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
            File.WriteAllBytes(Path, new byte[0]);
            saved[Path] = this;
            return true;
        }

        /// <summary>Looks for a file by name beside the document, then in the working directory; null when not found.</summary>
        public string FindFile(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return null;
            foreach (var dir in new[] { string.IsNullOrEmpty(Path) ? null : System.IO.Path.GetDirectoryName(Path), Environment.CurrentDirectory })
                if (dir != null && File.Exists(System.IO.Path.Combine(dir, filename)))
                    return System.IO.Path.Combine(dir, filename);
            return null;
        }

        internal static void OnSelection(RhinoObject obj, bool selected)
        {
            var args = new RhinoObjectSelectionEventArgs { RhinoObjects = new[] { obj }, Selected = selected };
            if (selected) SelectObjects?.Invoke(obj.Document, args);
            else DeselectObjects?.Invoke(obj.Document, args);
        }

        internal static void OnDeselectAll(RhinoDoc doc)
        {
            DeselectAllObjects?.Invoke(doc, new RhinoDeselectAllObjectsEventArgs { Document = doc });
        }
    }

    /// <summary>The application: loading plug-ins, its command line and exit.</summary>
    public static class RhinoApp
    {
        static readonly List<PlugIn> plugIns = new List<PlugIn>();
        static readonly List<Command> commands = new List<Command>();

        /// <summary>The assembly's types that load (WPF panels do not, where WPF is missing).</summary>
        static Type[] Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        internal static PlugIn Load(Assembly assembly)
        {
            var type = Types(assembly).Single(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            string error = null;
            if (plugIn.Load(ref error) != LoadReturnCode.Success)
                throw new InvalidOperationException("plug-in did not load: " + error);
            plugIns.Add(plugIn);
            foreach (var t in Types(assembly).Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
                commands.Add((Command)Activator.CreateInstance(t));
            return plugIn;
        }

        /// <summary>Runs a command typed on the command line (its English name, optionally with a leading '_').</summary>
        public static bool RunScript(string script, bool echo)
        {
            string name = script.Trim().TrimStart('_', '-');
            var command = commands.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command == null)
                return false;
            return command.Run(RhinoDoc.ActiveDoc) == Result.Success;
        }

        /// <summary>Closes the application: every loaded plug-in shuts down.</summary>
        public static void Exit()
        {
            foreach (var p in plugIns)
                p.Shutdown();
            plugIns.Clear();
            commands.Clear();
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void Shutdown() => OnShutdown();

        /// <summary>Loads the plug-in assembly at path (as the plug-in manager does): its PlugIn's OnLoad runs, its commands are registered.</summary>
        public static bool LoadPlugIn(string path, out Guid plugInId)
        {
            var assembly = Assembly.LoadFrom(path);
            var plugIn = RhinoApp.Load(assembly);
            plugInId = plugIn.GetType().GUID;
            return true;
        }
    }
}
