using System;
using System.Collections.Generic;
using System.Text;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace amazon.lib
{
    /// <summary>
    /// The shared log of every program: lines are kept in memory (for bug reports, FullLog), written to the
    /// console unless muted, and handed to the writeLogEvent listeners. Errors are also kept apart until cleared.
    /// </summary>
    public static class Log
    {
        static readonly object sync = new object();
        static readonly List<string> lines = new List<string>();
        static readonly List<string> errors = new List<string>();
        static readonly Stack<int> indents = new Stack<int>();
        static string indent = "";
        static readonly Dictionary<string, int> onceCounts = new Dictionary<string, int>();
        static long countedSize;

        /// <summary>Line index from which the next bug report takes the log.</summary>
        public static int LineMarker;
        public static bool MuteConsoleWrite;
        public static event Action<string> writeLogEvent;

        public static int LogLineCount { get { lock (sync) return lines.Count; } }
        public static bool HasErrors { get { lock (sync) return errors.Count > 0; } }

        public static void Write(string text)
        {
            string line;
            lock (sync)
            {
                line = indent + text;
                lines.Add(line);
            }
            if (!MuteConsoleWrite) Console.WriteLine(line);
            var ev = writeLogEvent;
            if (ev != null) ev(line);
        }

        public static void Write(string format, params object[] args)
        {
            Write(args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>Writes only when the flag is set in the configuration.</summary>
        public static void Write(GlobalConfig.LogFlag flag, string format, params object[] args)
        {
            if (GlobalConfig.HasLogFlags(flag)) Write(format, args);
        }

        public static void WriteError(string caption, Exception ex = null)
        {
            string text = ex == null ? caption : caption + " : " + ex;
            lock (sync) errors.Add(text);
            Write("Error: " + text);
        }

        public static void Exception(Exception ex)
        {
            WriteError("Exception", ex);
        }

        /// <summary>Keeps the line just written with the errors (HasErrors, bug reports).</summary>
        public static void OffHighPriority()
        {
            lock (sync)
                if (lines.Count > 0) errors.Add(lines[lines.Count - 1]);
        }

        public static void Warning(string text)
        {
            Write("Warning: " + text);
        }

        /// <summary>Writes a format the first time it comes; true when it was written.</summary>
        public static bool WriteOnce(string format, params object[] args)
        {
            return WriteOnce(1, format, args);
        }

        /// <summary>Writes a format its first maxCount times; later repeats are only counted (FlushRepeats).</summary>
        public static bool WriteOnce(int maxCount, string format, params object[] args)
        {
            if (countOnce(format) > maxCount) return false;
            Write(format, args);
            return true;
        }

        public static void WarningOnce(int maxCount, string text)
        {
            if (countOnce(text) <= maxCount) Warning(text);
        }

        static int countOnce(string key)
        {
            lock (sync)
            {
                int n;
                onceCounts.TryGetValue(key, out n);
                onceCounts[key] = ++n;
                return n;
            }
        }

        /// <summary>Writes how many times a WriteOnce format came in all, and starts its count again.</summary>
        public static void FlushRepeats(string format)
        {
            int n;
            lock (sync)
            {
                if (!onceCounts.TryGetValue(format, out n)) return;
                onceCounts.Remove(format);
            }
            if (n > 1) Write("'{0}' repeated {1} times", format, n);
        }

        public static void PushIndent(int n)
        {
            lock (sync)
            {
                indents.Push(n);
                indent += new string(' ', n);
            }
        }

        public static void PopIndent()
        {
            lock (sync)
            {
                if (indents.Count == 0) return;
                indent = indent.Substring(indents.Pop());
            }
        }

        /// <summary>Indents the log lines written until it is disposed.</summary>
        public class ScopedIndent : IDisposable
        {
            public ScopedIndent() { PushIndent(2); }
            public void Dispose() { PopIndent(); }
        }

        public static List<string> GetLog()
        {
            lock (sync) return new List<string>(lines);
        }

        public static string FullLog(int from = 0)
        {
            var sb = new StringBuilder();
            FullLog(sb, from);
            return sb.ToString();
        }

        public static void FullLog(StringBuilder sb, int from)
        {
            lock (sync)
            {
                for (int i = Math.Max(0, from); i < lines.Count; ++i) sb.AppendLine(lines[i]);
            }
        }

        public static void GetErrorsString(StringBuilder sb)
        {
            lock (sync)
            {
                foreach (var e in errors) sb.AppendLine(e);
            }
        }

        public static void ClearErrors()
        {
            lock (sync) errors.Clear();
        }

        public static void Flush()
        {
            if (!MuteConsoleWrite) Console.Out.Flush();
        }

        /// <summary>Starts the sum of the sizes that appendSizeString formats (WriteTotalSize writes it).</summary>
        public static void StartCounting()
        {
            System.Threading.Interlocked.Exchange(ref countedSize, 0);
        }

        public static void WriteTotalSize()
        {
            Write("total size: " + sizeString(System.Threading.Interlocked.Read(ref countedSize)));
        }

        /// <summary>Formats a byte size (B, KB, MB, GB), appends it to sb when given, and counts it.</summary>
        public static string appendSizeString(StringBuilder sb, long size)
        {
            System.Threading.Interlocked.Add(ref countedSize, size);
            string s = sizeString(size);
            if (sb != null) sb.Append(s);
            return s;
        }

        internal static string sizeString(long size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = size;
            int u = 0;
            while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; ++u; }
            return u == 0 ? size + " B" : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + units[u];
        }
    }

    public static class SizeExtensions
    {
        /// <summary>The size in B, KB, MB, GB; with withBytes, also the exact byte count.</summary>
        public static string ToSizeString(this long size, bool withBytes = true)
        {
            string s = Log.sizeString(size);
            return withBytes && size >= 1024 ? s + " (" + size + " bytes)" : s;
        }
    }
}
