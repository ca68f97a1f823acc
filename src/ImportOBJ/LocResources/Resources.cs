namespace MellaLor.LocResources
{
    /// <summary>The importer's texts (the point-cloud category that ImportRCP files its parts under).</summary>
    internal static class Resources
    {
        internal static string PointCloudCategory => "Point Clouds";
    }
}
