using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using amazon.lib;

namespace ralveto
{
    /// <summary>Shared helpers of the library: settings, timing logs, files and paths.</summary>
    public static partial class Utils
    {
        /// <summary>Settings every part reads: the working folder that holds the local projects, log flags, modes.</summary>
        public static partial class GlobalConfig
        {
            [Flags]
            public enum LogFlag
            {
                None = 0,
                MyCondition = 1 << 0,
                Content = 1 << 1,
                transform = 1 << 2,
                fileMode = 1 << 3,
                VIMEXP_ASYNC_WRITE = 1 << 4,
                ShowProgress = 1 << 5,
                RPCNoExport = 1 << 6,
                PROGRESS = 1 << 7,
                NoNWDProperties = 1 << 8,
                NO_DB_QUERY = 1 << 9,
                KeepInputScenesStructure = 1 << 10,
                FullNwHierarchy = 1 << 11,
                BatIdNoEvvirelIdCheck = 1 << 12,
            }

            public static LogFlag LogFlags;
            public static bool HasLogFlags(LogFlag flags) { return (LogFlags & flags) == flags && flags != LogFlag.None; }
            public static void ResetLogFlags() { LogFlags = LogFlag.None; }

            public static bool IsDoNotDisturbMode;
            public static bool IsBinaryConsolidated;

            static string workingFolder;
            /// <summary>Folder of the local projects; WindowsWorkingFolder until a program sets it.</summary>
            public static string WorkingFolder
            {
                get { return workingFolder ?? (workingFolder = WindowsWorkingFolder()); }
                set { workingFolder = value; }
            }
            public static string GetWorkingFolder() { return WorkingFolder; }

            public static string WindowsWorkingFolder()
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Evvirel");
            }
        }

        /// <summary>
        /// Logs how long a block took when disposed (with ExtInfo appended), optionally logs its start and
        /// indents the lines logged inside it, then calls onEnd.
        /// </summary>
        public class LogStopwatch : IDisposable
        {
            readonly string name;
            readonly Action onEnd;
            readonly bool indent;
            readonly Stopwatch sw = Stopwatch.StartNew();
            public string ExtInfo;
            /// <summary>Set when the block ended with an exception; the end line says so.</summary>
            public bool ExceptionWasThrown;

            public LogStopwatch(string name = null, Action onEnd = null, bool logStart = false, bool indent = false)
            {
                this.name = name;
                this.onEnd = onEnd;
                this.indent = indent;
                if (logStart) Log.Write("{0} ...", name);
                if (indent) Log.PushIndent(2);
            }

            public static LogStopwatch New(string name, Action onEnd = null, bool logStart = false, bool indent = false)
            {
                return new LogStopwatch(name, onEnd, logStart, indent);
            }

            public long ElapsedMilliseconds { get { return sw.ElapsedMilliseconds; } }

            public void Dispose()
            {
                sw.Stop();
                if (indent) Log.PopIndent();
                if (name != null)
                    Log.Write("{0} : {1}{2}{3}", name, MillisecToString(sw.ElapsedMilliseconds), ExceptionWasThrown ? " (exception)" : "", string.IsNullOrEmpty(ExtInfo) ? "" : ", " + ExtInfo);
                if (onEnd != null) onEnd();
            }
        }

        /// <summary>Seconds to add to the local clock to get the servers' time.</summary>
        public static double LocalClockOffset;

        public static readonly Encoding EncodingUTF8 = new UTF8Encoding(false);

        public static string ProductVer
        {
            get { return typeof(Utils).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>Distance (in feet) beyond which scene content counts as far away from the origin.</summary>
        const double maxFarSceneDist = 100000;
        static double unitScale = 1;
        public static void SetUnitScale(double scale) { unitScale = scale; }
        public static double maxFarSceneDistSq { get { return maxFarSceneDist * maxFarSceneDist; } }
        /// <summary>The far distance in the scene's units (SetUnitScale), squared.</summary>
        public static double maxFarSceneDistScaledSquared { get { return maxFarSceneDistSq * unitScale * unitScale; } }

        public static string MillisecToString(long ms)
        {
            if (ms < 1000) return ms + " ms";
            var t = TimeSpan.FromMilliseconds(ms);
            return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss\.fff");
        }

        public static ResultInfo parseException(Exception ex, string where)
        {
            return ResultInfo.FromException(ex, where);
        }

        /// <summary>Creates the folder that a file path lies in.</summary>
        public static void EnsureDirectory(string filePath)
        {
            string dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        public static string ChangeExtension(string path, string ext)
        {
            return Path.ChangeExtension(path, ext);
        }

        /// <summary>A path with either slash written with the system's separator.</summary>
        public static string PathNormalise(string path)
        {
            return path == null ? null : path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        static readonly char[] invalidFileNameChars = "<>:\"/\\|?*".ToCharArray();

        /// <summary>The name with every character that no file system allows in a file name replaced by '_'.</summary>
        public static string GetValidFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var sb = new StringBuilder(name);
            for (int i = 0; i < sb.Length; ++i)
                if (sb[i] < ' ' || Array.IndexOf(invalidFileNameChars, sb[i]) >= 0) sb[i] = '_';
            return sb.ToString();
        }

        /// <summary>Path of 'path' relative to the folder 'fromFolder'.</summary>
        public static string MakeRelativePath(string fromFolder, string path)
        {
            string folder = Path.GetFullPath(PathNormalise(fromFolder));
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString())) folder += Path.DirectorySeparatorChar;
            var from = new Uri(folder);
            var to = new Uri(Path.GetFullPath(PathNormalise(path)));
            return PathNormalise(Uri.UnescapeDataString(from.MakeRelativeUri(to).ToString()));
        }

        /// <summary>MakeRelativePath, or the path itself when it cannot be made relative.</summary>
        public static string SafeMakeRelativePath(string fromFolder, string path)
        {
            try
            {
                return MakeRelativePath(fromFolder, path);
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("SafeMakeRelativePath('{0}', '{1}')", fromFolder, path), ex);
                return path;
            }
        }

        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteError("TryDeleteFile '" + path + "'", ex);
                return false;
            }
        }

        public static bool TryMove(string from, string to, string logBase)
        {
            return TryMove(from, to, false, logBase);
        }

        /// <summary>Moves a file (replacing 'to' when overwrite), logging the paths relative to logBase on failure.</summary>
        public static bool TryMove(string from, string to, bool overwrite, string logBase)
        {
            try
            {
                EnsureDirectory(to);
                if (overwrite && File.Exists(to)) File.Delete(to);
                File.Move(from, to);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("TryMove '{0}' -> '{1}'", SafeMakeRelativePath(logBase, from), SafeMakeRelativePath(logBase, to)), ex);
                return false;
            }
        }

        public const Microsoft.Win32.RegistryHive HKEY_CURRENT_USER = Microsoft.Win32.RegistryHive.CurrentUser;
        public const Microsoft.Win32.RegistryHive HKEY_LOCAL_MACHINE = Microsoft.Win32.RegistryHive.LocalMachine;

        /// <summary>A string value of the registry (64-bit view unless view64 is false), or null when absent.</summary>
        public static string RegGetString(Microsoft.Win32.RegistryHive hive, string path, string name, bool view64 = true)
        {
            try
            {
                using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view64 ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32))
                using (var key = root.OpenSubKey(path))
                {
                    object v = key == null ? null : key.GetValue(name);
                    return v == null ? null : v.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("RegGetString '{0}\\{1}'", path, name), ex);
                return null;
            }
        }

        /// <summary>Point-cloud files the importer takes (ReCap projects).</summary>
        public static class PointCloud
        {
            static readonly string[] extensions = { ".rcp" };

            public static bool IsPointCloudExt(string pathOrExt)
            {
                string ext = string.IsNullOrEmpty(pathOrExt) ? "" : Path.GetExtension(pathOrExt);
                if (ext == "") ext = pathOrExt;
                return Array.Exists(extensions, e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
            }

            public static string GetTypes() { return string.Join(", ", Array.ConvertAll(extensions, e => "*" + e)); }
            public static string GetFilterString() { return string.Join(";", Array.ConvertAll(extensions, e => "*" + e)); }
        }

        /// <summary>
        /// Moves a point (Navisworks axes, Z up) between the project's local system and the world: towards
        /// the world it is rotated about Z by the location's Angle and shifted by (EastWest, NorthSouth,
        /// Elevation); fromWorld undoes the shift first, then the rotation.
        /// </summary>
        public static void ConvertLocationToWorld(vim.SProjectLocation location, ref vim.Vector3d point, bool fromWorld)
        {
            if (location == null || point == null) return;
            if (fromWorld)
                point = ConvertDirectionToWorld(location, new vim.Vector3d(point.x - location.EastWest, point.y - location.NorthSouth, point.z - location.Elevation), true);
            else
            {
                var r = ConvertDirectionToWorld(location, point, false);
                point = new vim.Vector3d(r.x + location.EastWest, r.y + location.NorthSouth, r.z + location.Elevation);
            }
        }

        /// <summary>Rotates a direction about Z by the location's Angle (by -Angle when fromWorld).</summary>
        public static vim.Vector3d ConvertDirectionToWorld(vim.SProjectLocation location, vim.Vector3d dir, bool fromWorld)
        {
            if (location == null || dir == null) return dir;
            double a = fromWorld ? -location.Angle : location.Angle, c = Math.Cos(a), s = Math.Sin(a);
            return new vim.Vector3d(dir.x * c - dir.y * s, dir.x * s + dir.y * c, dir.z);
        }

        /// <summary>Copies a folder's files (and sub-folders when recursive), reporting the share of files copied.</summary>
        public static ResultInfo DirectoryCopy(string src, string dst, bool recursive, ProgressAsyncInterface progress = null)
        {
            try
            {
                var dir = new DirectoryInfo(src);
                if (!dir.Exists) return new ResultInfo(Result.NotFound, "DirectoryCopy: no folder '" + src + "'");
                var files = dir.GetFiles("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                string root = dir.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(dst);
                for (int i = 0; i < files.Length; ++i)
                {
                    if (progress != null && progress.isCancelRequest()) return new ResultInfo(Result.Canceled);
                    string to = Path.Combine(dst, files[i].FullName.Substring(root.Length));
                    EnsureDirectory(to);
                    files[i].CopyTo(to, true);
                    if (progress != null) progress.set((i + 1f) / files.Length);
                }
                return ResultInfo.Ok;
            }
            catch (Exception ex)
            {
                return ResultInfo.FromException(ex, "DirectoryCopy");
            }
        }
    }
}
