using System;
using System.IO;
using System.Linq;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>This machine's hardware, for logs and statistics; a host may put its own in (the viewer does).</summary>
        public static Func<SystemInfo> GetHardwareInfo = () =>
        {
            var si = SystemInfo.Current();
            si.system_memory = totalMemoryMB();
            return si;
        };

        static long totalMemoryMB()
        {
            try
            {
                if (File.Exists("/proc/meminfo"))
                {
                    var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                    return long.Parse(new string(line.Where(char.IsDigit).ToArray())) / 1024;
                }
                return (long)(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / (1024 * 1024));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>A file in the log folder named by format: {0} the time, {1} the name.</summary>
        public static string MakeLogPath(string name = "export_state", string format = "{1}_{0}.log")
        {
            string folder = Path.Combine(GlobalConfig.WorkingFolder, "Logs");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, string.Format(format, DateTime.Now.ToString("yyyyMMdd_HHmmss"), name));
        }

        public static partial class GlobalConfig
        {
            /// <summary>
            /// Whether a failed export keeps its branch for inspection: the "KeepBranchOnFail" value
            /// (non-zero) of HKCU\Software\Daltalia LLC\Evvirel4; off when missing.
            /// </summary>
            public static bool IsKeepBranchOnFail()
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Daltalia LLC\Evvirel4"))
                {
                    var value = key == null ? null : key.GetValue("KeepBranchOnFail");
                    return value != null && Convert.ToInt32(value) != 0;
                }
            }
        }
    }
}
