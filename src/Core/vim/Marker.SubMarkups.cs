namespace vim
{
    public partial class SMarker
    {
        public partial class Snapshot
        {
            /// <summary>
            /// The marks drawn over an issue's snapshot, as flags in sub_markups_type (0: none; the
            /// proto leaves the other numbers to each client). The Vectorworks bridge (013) sets them.
            /// </summary>
            public static class SubMarkupsType
            {
                public const int None = 0;
                public const int Arrow = 1;
                public const int Text = 2;
            }
        }
    }
}
