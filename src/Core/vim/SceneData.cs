namespace vim
{
    /// <summary>Version of the .vimed scene archives that this reader knows (files up to it are read).</summary>
    public enum VimedInfo
    {
        Version = 0x2b,
    }

    /// <summary>A stored section of a .vimed archive (read and written by StorageDefSerializer).</summary>
    public class StorageDef
    {
        public enum Format
        {
            RAW = 0,
            Binary = 1,
        }

        public int blob_index { get; set; }
        public long offset { get; set; }
        public long lenght { get; set; }
        public Format format { get; set; }
    }

    /// <summary>A blob file of a scene (read and written by BlobDefSerializer).</summary>
    public class BlobDef
    {
        public enum Format
        {
            RAW = 0,
            Zip = 1,
            SCENEDEF_VIEWER_BLOB_NOZIP = 2,
            SCENEDEF_VIEWER_BLOB_LZMA = 3,
        }

        public string path { get; set; }
        public Format format { get; set; }
        public ulong hash { get; set; }
    }

    /// <summary>Geographic site of the project (read and written by SiteLocationSerializer).</summary>
    public class SiteLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
        public string PlaceName { get; set; }
    }

    /// <summary>Survey point of the project: offsets, rotation and elevation (read and written by SProjectLocationSerializer).</summary>
    public class SProjectLocation
    {
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Angle { get; set; }
        public double Elevation { get; set; }
    }
}
