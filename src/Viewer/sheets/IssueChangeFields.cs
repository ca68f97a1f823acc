/// <summary>
/// The bits of an issue change (Markers2.IssueChange.fields) the sheet pins read: the status (a bit of
/// the issue's data) and the issue's states in the viewer, on bits the issue's data does not use.
/// </summary>
public static class IssueChangeFields
{
    public const vim.Marker.Field Status = vim.Marker.Field.Status;
    /// <summary>The issue passed or left the filters.</summary>
    public const vim.Marker.Field Filtered = (vim.Marker.Field)(1 << 30);
    /// <summary>The issue was selected or unselected in the main issue list.</summary>
    public const vim.Marker.Field SelectedInMainList = (vim.Marker.Field)(1 << 31);
}
