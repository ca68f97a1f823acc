namespace loader
{
    /// <summary>The result of loading a document service's file: the local file (FileLoadResult) or why it failed.</summary>
    public interface IZenrovexFileResult : IHasDataOrZenrovexResult<FileLoadResult?>
    {
    }
}
