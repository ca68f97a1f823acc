/// <summary>Identifies one attachment of an issue: it recognises its issue and its comment (a file, or a linked document).</summary>
public interface IAttachId
{
    bool isThisIssue(vim.Marker data);
    bool isThisMsg(vim.Marker.BaseAttachmentComment vimAttachmentFile);
    bool isThisMsg(vim.Marker.DiffComment diffCmnt, vim.Marker.ZENROVEXLink zenrovexLink);
}
