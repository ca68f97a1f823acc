namespace vim
{
    /// <summary>
    /// The result a CAD app or importer answers its export with (ExportArgs.res); the host reads it as
    /// an amazon.lib.Result, so the values are that enum's.
    /// </summary>
    public enum CadMergeResult
    {
        OK = amazon.lib.Result.Ok,
        OPERATION_CANCELED = amazon.lib.Result.Canceled,
    }
}
