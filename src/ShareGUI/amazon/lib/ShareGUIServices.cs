using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace amazon.lib
{
    /// <summary>
    /// Usage statistics of the ShareGUI's jobs (exports, clash syncs, night schedules). No analytics
    /// service is rebuilt here: each event is written to the session log with its time and values.
    /// </summary>
    public static class Statistic
    {
        public enum ActionType { clash_sync, clash_import }

        public static void Add(vim.StatActionType type, float time = 0, Dictionary<string, string> properties = null)
        {
            DorviLin.SLog.Write("statistic: {0} {1} {2}", type, time,
                properties == null ? "" : string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)));
        }

        public static void AddStat(ActionType type)
        {
            DorviLin.SLog.Write("statistic: {0}", type);
        }
    }

    /// <summary>Starting the suite's programs from the ShareGUI.</summary>
    public static class WinServices
    {
        /// <summary>The viewer's program: the Location value of HKCU (else HKLM) Software\Daltalia LLC\Evvirel4\Viewer.</summary>
        public static string ViewerLocation()
        {
            const string key = @"Software\Daltalia LLC\Evvirel4\Viewer";
            string location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, key, "Location");
            return string.IsNullOrEmpty(location) ? ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, key, "Location") : location;
        }

        /// <summary>Starts path with args, trying up to tries times; the error when it cannot.</summary>
        public static ResultInfo CreateProcess(string path, string args, int tries)
        {
            if (string.IsNullOrEmpty(path))
                return new ResultInfo(Result.NotFound, "program location not set");
            Exception last = null;
            for (int i = 0; i < Math.Max(1, tries); ++i)
            {
                try
                {
                    Process.Start(path, args);
                    return ResultInfo.Ok;
                }
                catch (Exception e)
                {
                    last = e;
                }
            }
            return new ResultInfo(Result.Failed, path + ": " + last.Message, last);
        }
    }
}
