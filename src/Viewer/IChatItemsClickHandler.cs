using static vim.Marker;

/// <summary>
/// Handles clicks on chat items. The overload is chosen by the comment type clicked.
/// </summary>
internal interface IChatItemsClickHandler
{
    void HandleClick(MarkupsComment markupCmnt);
    void HandleClick(AttachmentComment data);
    /// <summary>
    /// A diff comment comes with the ZENROVEXLink of the file it refers to.
    /// </summary>
    void HandleClick(DiffComment diff, ZENROVEXLink link);
}
