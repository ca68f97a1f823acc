namespace amazon.lib
{
    /// <summary>
    /// What a revision description ("*" + JSON) of a project before v4 tells: the revisions of its
    /// parts (-1: the part is not in it), the camera and sizes.
    /// </summary>
    public struct RevisionDesc
    {
        public string projectVersion;
        public int vimedRevision;
        public int viewerRevision;
        public int skyRevision;
        public int watermarkRevision;
        public int settingsRevision;
        public string camPos;
        public long vimedCRC;
        public long size;
    }

    /// <summary>
    /// The revision description of a v4 project: the product that committed it and the scene
    /// statistics of its CAD models.
    /// </summary>
    public struct RevisionDesc4
    {
        public string productVersion;
        public vim.SceneStats sceneStats;
    }

    /// <summary>Usage reports of an open cloud project (projectUploadStatistic "event_id").</summary>
    public enum StatisticProjectEvent
    {
        Open = 1,
        Continue = 2,
    }
}
