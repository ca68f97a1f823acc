/*
 * Supplies the issue sort key, one of nine SortingType values, and whether sorting is ascending.
 */
namespace issue.sorting
{
    public enum SortingType
    {
        CreationDate,
        Status,
        Deadline,
        Assignee,
        Priority,
        LastCommentDate,
        LastUpdateDate,
        Unread,
        Title
    }

    public interface ISortingOptionsProvider
    {
        SortingType GetSortingType();

        bool GetAscending();
    }
}
