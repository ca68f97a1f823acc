/// <summary>
/// The revision history of a document-management file (zenrovex): its files and items hand out a
/// holder of their revisions (IZenrovex.TryCreateRevisionsHolder, IZenrovexFile/IViewerItem.CreateNewRevisionsHolder).
/// </summary>
public static class RevisionStory
{
    /// <summary>Holds the revisions of one file; the services' files make their own.</summary>
    public interface IRevisionsHolder
    {
    }
}
