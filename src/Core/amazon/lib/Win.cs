namespace amazon.lib
{
    /// <summary>
    /// Start-up of the library in a desktop program: the storage of project content is
    /// ClientS3Sharp (S3 service, or the folder store of a local-storage project), and "file://"
    /// links of the folder store are read through it; the issue list and the project's files
    /// (views, screenshots, sheets, tracks) of a cloud project sync through the web API.
    /// </summary>
    public static class Win
    {
        public static void Configure()
        {
            WebStorage.ClientFactory.External = WebStorage.ClientS3Sharp.New;
            RevisionControl.ReadLocalObjectExternal = WebStorage.ClientS3Sharp.ReadLocalObject;
            vim.Marker.api.SetWebAPI(new RevisionControl.MarkersWeb());
            vim.MiscFilesAPI.Instance.SetWebAPI(new RevisionControl.MiscFilesWeb());
        }
    }
}
