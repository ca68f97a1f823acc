namespace amazon.lib
{
    public static partial class Utils
    {
        /// <summary>The product version as the web API is told it ("4.0.62440": version and build).</summary>
        public static string ProductVerWeb { get { return ralveto.Utils.ProductVer + "." + Evvirel.Revision.revisionN; } }

        /// <summary>A byte count in megabytes ("12.5 MB").</summary>
        public static string ToMBString(this long size)
        {
            return (size / (1024.0 * 1024.0)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>User-Agent of the client's web requests.</summary>
        public static string UserAgent { get { return "Evvirel/" + ProductVerWeb + " (" + System.Environment.OSVersion + ")"; } }
    }
}
