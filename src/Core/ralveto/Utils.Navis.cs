using System;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>A count in few characters for the log: 950, 12.3K, 4.5M.</summary>
        public static string ShortNum(long n)
        {
            if (Math.Abs(n) < 1000)
                return n.ToString();
            if (Math.Abs(n) < 1000000)
                return (n / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "K";
            return (n / 1000000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M";
        }

        public static partial class GlobalConfig
        {
            /// <summary>How deep the Navisworks export follows the item tree: the "NavisMaxHierarchyDepth" value of the Service key when set, else the caller's default.</summary>
            public static int GetNavisMaxHierarchyDepth(int defaultDepth)
            {
                object value = DorviLin.Router.ReadSetting("NavisMaxHierarchyDepth");
                return value is int ? (int)value : defaultDepth;
            }
        }
    }
}
