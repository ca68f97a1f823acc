namespace vim
{
    public partial class SMarker
    {
        public partial class ZENROVEXLink
        {
            /// <summary>The document service the link points into (provider).</summary>
            public string Provider { get { return provider; } }
        }

        /// <summary>Field bits as masks of SMarkerOperation.uploading_fields (a long).</summary>
        public static class FieldMask
        {
            public const long CorrespondingProcore = (long)Field.Procore;
        }
    }
}
