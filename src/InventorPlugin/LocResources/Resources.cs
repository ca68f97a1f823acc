namespace LocResources
{
    /// <summary>The plug-in's localised strings (its Resources.resx is not in the first commit): the one it shows.</summary>
    internal static class Resources
    {
        internal static string WaitingForThumbnails => "Waiting for thumbnails";
    }
}
