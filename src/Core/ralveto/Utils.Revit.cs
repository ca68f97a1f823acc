using System;

namespace ralveto
{
    public static partial class Utils
    {
        public static partial class GlobalConfig
        {
            /// <summary>The Revit export compares each closed mesh with the meshes already written and shares the same one (off unless set).</summary>
            public static bool RevitCheckInstances;

            public static bool IsRevitCheckInstances() { return RevitCheckInstances; }
        }
    }
}
