// Stand-in for Bentley.MstnPlatformNET: the MicroStation session (the open design file and its active model, the
// key-in line that loads add-ins and runs their key-ins), the AddIn base class, the COM application
// (InteropServices.Utilities.ComApp) and printing to PDF. Nothing is drawn: a printed sheet is a PDF page of the
// form's size with the sheet's name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;

namespace Bentley.MstnPlatformNET
{
    public delegate void ModelRefActivatedHandler(DgnModelRef newModelRef, DgnModelRef oldModelRef);

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public string MdlTaskID { get; set; }
    }

    /// <summary>The class of an add-in that MicroStation loads (mdl load): made with its descriptor, then run.</summary>
    public abstract class AddIn
    {
        protected AddIn(IntPtr mdlDesc) { MdlDesc = mdlDesc; }
        public IntPtr MdlDesc { get; }
        protected abstract int Run(string[] commandLine);
        internal int RunAddIn(string[] commandLine) => Run(commandLine);
    }

    public class Session
    {
        static Session instance;
        /// <summary>Made on first use (after the native callbacks below exist, which it registers).</summary>
        public static Session Instance => instance ?? (instance = new Session());

        /// <summary>The design files of the session (in memory), by path.</summary>
        public readonly Dictionary<string, DgnFile> Files = new Dictionary<string, DgnFile>(StringComparer.OrdinalIgnoreCase);
        public readonly List<AddIn> AddIns = new List<AddIn>();
        readonly Dictionary<string, MethodInfo> keyins = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        DgnFile activeFile;
        DgnModel activeModel;

        /// <summary>Raised when a model becomes the active one (a design file opened, a model activated).</summary>
        public event ModelRefActivatedHandler ModelRefActivated;

        public DgnModel GetActiveDgnModel() => activeModel;
        public DgnFile GetActiveDgnFile() => activeFile;

        /// <summary>Opens a design file of the session (its last active model, else its first) as the active one.</summary>
        public DgnFile OpenDesignFile(string fileName, string modelName = null)
        {
            DgnFile file;
            if (!Files.TryGetValue(fileName, out file))
                throw new FileNotFoundException("no such design file", fileName);
            if (activeFile != null)
                activeFile.IsOpen = false;
            activeFile = file;
            file.IsOpen = true;
            var model = modelName != null ? file.Models.First(m => m.Name == modelName)
                : file.Models.FirstOrDefault(m => m.Id == file.LastActiveModelId) ?? file.Models.First();
            ActivateModel(model);
            return file;
        }

        public void NewDesignFile(string fileName) { OpenDesignFile(fileName); }

        public void ActivateModel(DgnModel model)
        {
            var old = activeModel;
            activeModel = model;
            ModelRefActivated?.Invoke(model, old);
        }

        internal void CloseDesignFile(DgnFile file)
        {
            file.IsOpen = false;
            if (activeFile == file)
            {
                activeFile = null;
                activeModel = null;
            }
        }

        /// <summary>
        /// The key-in line: "mdl load PATH [args]" loads an add-in assembly (makes its AddIn class and runs it,
        /// registers the key-ins of its commands.xml); "update view ..." redraws (nothing here); an add-in's
        /// key-in runs its handler with the rest of the line; "model active NAME" activates a model of the open file,
        /// "rd=PATH" opens a design file of the session.
        /// </summary>
        public void Keyin(string line)
        {
            line = line.Trim();
            if (line.StartsWith("mdl load ", StringComparison.OrdinalIgnoreCase))
            {
                var words = line.Substring(9).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                LoadAddIn(words[0], words.Skip(1).ToArray());
                return;
            }
            if (line.StartsWith("update view", StringComparison.OrdinalIgnoreCase))
                return;
            if (line.StartsWith("model active ", StringComparison.OrdinalIgnoreCase))
            {
                string name = line.Substring(13).Trim();
                ActivateModel(activeFile.Models.First(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)));
                return;
            }
            if (line.StartsWith("rd=", StringComparison.OrdinalIgnoreCase))
            {
                OpenDesignFile(line.Substring(3).Trim());
                return;
            }
            foreach (var k in keyins.OrderByDescending(k => k.Key.Length))
                if (line.Equals(k.Key, StringComparison.OrdinalIgnoreCase) || line.StartsWith(k.Key + " ", StringComparison.OrdinalIgnoreCase))
                {
                    k.Value.Invoke(null, new object[] { line.Substring(k.Key.Length).Trim() });
                    return;
                }
            throw new ArgumentException("Unknown key-in: " + line);
        }

        void LoadAddIn(string path, string[] args)
        {
            var assembly = File.Exists(path) ? Assembly.LoadFrom(path) : Assembly.Load(path);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }   // e.g. its WPF windows under Mono
            var type = types.First(t => typeof(AddIn).IsAssignableFrom(t) && t.GetCustomAttribute<AddInAttribute>() != null);
            var addIn = (AddIn)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { IntPtr.Zero }, null);
            AddIns.Add(addIn);
            var table = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("commands.xml", StringComparison.OrdinalIgnoreCase));
            if (table != null)
                using (var s = assembly.GetManifestResourceStream(table))
                    foreach (var h in XDocument.Load(s).Descendants().Where(e => e.Name.LocalName == "KeyinHandler"))
                    {
                        string function = (string)h.Attribute("Function");
                        int dot = function.LastIndexOf('.');
                        keyins[(string)h.Attribute("Keyin")] = assembly.GetType(function.Substring(0, dot), true)
                            .GetMethod(function.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    }
            addIn.RunAddIn(args);
        }

        // The native view calls (native/mstn.c) ask the session: the camera of a view of the active view group.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void GetCameraFn(IntPtr result, int view);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void SetCameraFn(double px, double py, double pz, double tx, double ty, double tz, double ux, double uy, double uz, double angle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr ClipByInfoFn(IntPtr id, IntPtr vinfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr ClipByViewFn(IntPtr id, int view);
        [DllImport("stdmdlbltin.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void mstn_set_host(GetCameraFn g, SetCameraFn s, ClipByInfoFn ci, ClipByViewFn cv);
        static readonly GetCameraFn getCamera = (result, view) =>
        {
            var camera = new double[10];
            Instance.View(view)?.ReadCamera(camera);
            Marshal.Copy(camera, 0, result, 10);
        };
        static readonly SetCameraFn setCamera = (px, py, pz, tx, ty, tz, ux, uy, uz, angle) =>
        {
            var v = Instance.View(-1);
            if (v == null)
                return;
            v.Eye = new DPoint3d(px, py, pz);
            v.Target = new DPoint3d(tx, ty, tz);
            v.Up = new DVector3d(ux, uy, uz);
            v.Angle = angle;
        };
        static readonly ClipByInfoFn clipByInfo = (id, vinfo) =>
        {
            var v = ViewInformation.FromNative(vinfo);
            Marshal.WriteInt64(id, v == null ? 0 : (long)v.ClipElementId);
            return IntPtr.Zero;
        };
        static readonly ClipByViewFn clipByView = (id, view) =>
        {
            var v = Instance.View(view);
            Marshal.WriteInt64(id, v == null ? 0 : (long)v.ClipElementId);
            return IntPtr.Zero;
        };

        Session()
        {
            try { mstn_set_host(getCamera, setCamera, clipByInfo, clipByView); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>Saves a view as a picture (save image): nothing is drawn here, so it is a blank PNG of the size asked.</summary>
        public bool SaveViewImage(int view, string fileName, int width, int height)
        {
            if (View(view) == null)
                return false;
            using (var bmp = new System.Drawing.Bitmap(width, height))
                bmp.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
            return true;
        }

        /// <summary>A view of the active view group by number; -1: the first open one (the selected view).</summary>
        public ViewInformation View(int number)
        {
            var group = activeFile?.GetViewGroups().GetActive();
            if (group == null)
                return null;
            if (number < 0)
                group.FindFirstOpenView(out number);
            return group.GetViewInformation(number);
        }
    }
}

namespace Bentley.MstnPlatformNET.InteropServices
{
    /// <summary>MicroStation's COM application object as the add-in reaches it.</summary>
    public static class Utilities
    {
        public static ComApplication ComApp { get; } = new ComApplication();
    }

    public class ComApplication
    {
        public string Version => "10.17.00.00 (stand-in)";

        public ComDesignFile ActiveDesignFile => Session.Instance.GetActiveDgnFile() == null ? null : new ComDesignFile(Session.Instance.GetActiveDgnFile());

        /// <summary>Opens a design file of the session as the active one (the V7 action does not apply: none is V7).</summary>
        public ComDesignFile OpenDesignFile(string designFileName, bool readOnly, Enum v7Action)
        {
            return new ComDesignFile(Session.Instance.OpenDesignFile(designFileName));
        }
    }

    public class ComDesignFile
    {
        readonly DgnFile file;
        internal ComDesignFile(DgnFile file) { this.file = file; }
        public ComModelReferences Models => new ComModelReferences(file);
        public void Close() { Session.Instance.CloseDesignFile(file); }
    }

    public class ComModelReferences
    {
        readonly DgnFile file;
        internal ComModelReferences(DgnFile file) { this.file = file; }
        public ComModelReference this[object indexOrName] =>
            new ComModelReference(indexOrName is string name ? file.Models.First(m => m.Name == name) : file.Models[Convert.ToInt32(indexOrName) - 1]);
    }

    public class ComModelReference
    {
        readonly DgnModel model;
        internal ComModelReference(DgnModel model) { this.model = model; }
        public void Activate() { Session.Instance.ActivateModel(model); }
    }
}

namespace Bentley.MstnPlatformNET.Print
{
    public enum Units { English = 0, Metric = 1 }

    public interface IPrinterForm
    {
        string Name { get; }
        DPoint2d GetTotalSize(Units units);
        void SetTotalSize(DPoint2d size, Units units);
        void SetPrintableSize(DPoint2d size, Units units);
    }

    public interface IPrinter
    {
        IEnumerable<IPrinterForm> Forms { get; }
        /// <summary>Prints the model on the form into the file.</summary>
        void Print(DgnModel model, IPrinterForm form, string fileName);
    }

    /// <summary>The printer drivers (.pltcfg): here each one prints PDF on the ISO A sheets.</summary>
    public static class PrinterDriver
    {
        public static IPrinter Load(string pltcfg) => new PdfPrinter();

        class Form : IPrinterForm
        {
            DPoint2d total, printable;   // millimetres
            public string Name { get; set; }
            public Form(string name, double w, double h) { Name = name; total = printable = new DPoint2d(w, h); }
            static double Factor(Units u) => u == Units.Metric ? 1 : 1 / 25.4;
            public DPoint2d GetTotalSize(Units units) => new DPoint2d(total.X * Factor(units), total.Y * Factor(units));
            public void SetTotalSize(DPoint2d size, Units units) { total = new DPoint2d(size.X / Factor(units), size.Y / Factor(units)); }
            public void SetPrintableSize(DPoint2d size, Units units) { printable = new DPoint2d(size.X / Factor(units), size.Y / Factor(units)); }
        }

        class PdfPrinter : IPrinter
        {
            readonly List<IPrinterForm> forms = new List<IPrinterForm>
            {
                new Form("ISO A4", 210, 297), new Form("ISO A3", 297, 420), new Form("ISO A2", 420, 594),
                new Form("ISO A1", 594, 841), new Form("ISO A0", 841, 1189),
            };
            public IEnumerable<IPrinterForm> Forms => forms;

            /// <summary>A one-page PDF of the form's size (points), titled with the model's name.</summary>
            public void Print(DgnModel model, IPrinterForm form, string fileName)
            {
                var size = form.GetTotalSize(Units.Metric);
                string w = (size.X * 72 / 25.4).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                string h = (size.Y * 72 / 25.4).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                string title = model.Name.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                var objects = new[]
                {
                    "<< /Type /Catalog /Pages 2 0 R >>",
                    "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + w + " " + h + "] >>",
                    "<< /Title (" + title + ") /Producer (MicroStation stand-in) >>",
                };
                using (var s = new MemoryStream())
                {
                    var writer = new StreamWriter(s, System.Text.Encoding.ASCII) { NewLine = "\n" };
                    writer.Write("%PDF-1.4\n");
                    var offsets = new List<long>();
                    for (int i = 0; i < objects.Length; i++)
                    {
                        writer.Flush();
                        offsets.Add(s.Position);
                        writer.Write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                    }
                    writer.Flush();
                    long xref = s.Position;
                    writer.Write("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
                    foreach (var o in offsets)
                        writer.Write(o.ToString("0000000000") + " 00000 n \n");
                    writer.Write("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R /Info 4 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                    writer.Flush();
                    File.WriteAllBytes(fileName, s.ToArray());
                }
            }
        }
    }
}
