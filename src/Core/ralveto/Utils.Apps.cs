using System.Collections.Generic;

namespace ralveto
{
    // ralveto.Utils members that Belbevik (025) and WelraRio (027) use.
    public static partial class Utils
    {
        /// <summary>
        /// Sets each location (a new one where null) to the file folder/fileName that they all
        /// share, as UpdateItemLocation does for one.
        /// </summary>
        public static void UpdateItemLocations(List<vim.ItemLocation> locations, string fileName, string folder)
        {
            for (int i = 0; i < locations.Count; ++i)
                locations[i] = UpdateItemLocation(locations[i], fileName, folder, false);
        }

        public static partial class GlobalConfig
        {
            /// <summary>Sheets a CAD exports before the automation app checks its memory (setting EVVIREL_SHEETS_PER_EXPORT).</summary>
            public static int GetNumSheetsPerExport(int def) { return intSetting("EVVIREL_SHEETS_PER_EXPORT", def); }
        }
    }
}
