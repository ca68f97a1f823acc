using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>The working folder (local projects, caches, the service's lock file).</summary>
        public static string WindowsWorkingFolder()
        {
            return GlobalConfig.WorkingFolder;
        }

        public static void SetWindowsWorkingFolder(string folder)
        {
            GlobalConfig.WorkingFolder = folder;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetGetUniversalName(string localPath, int infoLevel, IntPtr buffer, ref int size);

        /// <summary>
        /// Answers, from a worker thread or on the main thread, the network (UNC) form of a path on
        /// a mapped drive; any other path, or where drives are not mapped (no Windows network
        /// provider), comes back as given.
        /// </summary>
        public static void RequestGetUNCPath(string path, Action<string> answer, bool answerOnMainThread)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string unc = path;
                try
                {
                    int size = 1024;
                    IntPtr buffer = Marshal.AllocHGlobal(size);
                    try
                    {
                        // UNIVERSAL_NAME_INFO_LEVEL: the buffer starts with a pointer to the UNC string.
                        if (WNetGetUniversalName(path, 1, buffer, ref size) == 0)
                            unc = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer));
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                }
                if (answerOnMainThread)
                    vim.MainThreadActions.Add(() => answer(unc));
                else
                    answer(unc);
            });
        }

        /// <summary>
        /// The log file of a program's session: every line of amazon.lib.Log, and of Trace through
        /// the given listener, goes to "name_date_time_pid.log" in the Logs folder of the working
        /// folder (or in the folder given).
        /// </summary>
        public static partial class LogHelper
        {
            static readonly object sync = new object();
            static StreamWriter writer;
            static string file;
            static TraceListener traceListener;

            /// <summary>The log file of this process; null before InitializeLog.</summary>
            public static string LogFilePath { get { return file; } }

            public static void InitializeLog(string name, string folder = null, TraceListener listener = null)
            {
                CloseLog();
                folder = folder ?? Path.Combine(GlobalConfig.WorkingFolder, "Logs");
                Directory.CreateDirectory(folder);
                lock (sync)
                {
                    file = Path.Combine(folder, string.Format("{0}_{1:yyyyMMdd_HHmmss}_{2}.log", name, DateTime.Now, Process.GetCurrentProcess().Id));
                    writer = new StreamWriter(file, true) { AutoFlush = true };
                    // The lines written before the log was opened come first.
                    foreach (var line in amazon.lib.Log.GetLog())
                        writer.WriteLine(line);
                }
                amazon.lib.Log.writeLogEvent += write;
                traceListener = listener;
                if (listener != null)
                    Trace.Listeners.Add(listener);
            }

            static void write(string line)
            {
                lock (sync)
                {
                    if (writer != null)
                        writer.WriteLine(line);
                }
            }

            public static void CloseLog()
            {
                amazon.lib.Log.writeLogEvent -= write;
                if (traceListener != null)
                    Trace.Listeners.Remove(traceListener);
                traceListener = null;
                lock (sync)
                {
                    if (writer != null)
                        writer.Dispose();
                    writer = null;
                }
            }

            /// <summary>The log files of this session (none before InitializeLog).</summary>
            public static void RequestLogFiles(Action<List<string>> answer)
            {
                var files = new List<string>();
                lock (sync)
                {
                    if (file != null)
                        files.Add(file);
                }
                answer(files);
            }
        }

        public static partial class GlobalConfig
        {
            /// <summary>
            /// Seconds an app waits for the local service: the "TimeoutLoadingService" value of the
            /// Service key when set, else the caller's default.
            /// </summary>
            public static int GetTimeoutLoadingService(int defaultTimeoutSec)
            {
                object value = DorviLin.Router.ReadSetting("TimeoutLoadingService");
                return value is int ? (int)value : defaultTimeoutSec;
            }
        }
    }
}
