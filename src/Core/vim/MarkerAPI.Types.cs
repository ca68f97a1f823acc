namespace vim
{
    /// <summary>The step the background download of a marker's files is at.</summary>
    public enum BackgroundState { Start, Snapshot, ZENROVEXLink, Comment, Attachment, AttachmentSmall }

    /// <summary>A marker whose local state changed when the scene was reloaded, and the fields that did.</summary>
    public class MarkerChanged
    {
        public Marker marker;
        public Marker.Field filds;
    }

    /// <summary>What a BCF import did: topics created, updated and rejected.</summary>
    public class ImportStats
    {
        public int Created;
        public int Updated;
        public int Rejected;
    }

    /// <summary>Finds the point an imported issue looks at (on the model), for its camera target.</summary>
    public delegate bool FindTarget(Marker marker, out Vector3 target);
}
