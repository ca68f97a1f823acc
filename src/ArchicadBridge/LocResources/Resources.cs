namespace LocResources
{
    /// <summary>The bridge's texts (the progress line while the sheet thumbnails are made).</summary>
    internal static class Resources
    {
        internal static string WaitingForThumbnails => "Waiting for thumbnails";
    }
}
