/*
 * Two IAttachId implementations identify a chat attachment by the GUID of its issue plus a second
 * key. VimAttachmentId uses a plain attachment GUID, and ZenrovexAttachmentId uses a diff comment
 * GUID together with a link. Both answer isThisIssue the same way. Each answers only the isThisMsg
 * overload for its own kind and returns false for the other, so a caller can test any message
 * against either id without knowing which kind it holds.
 */
using UnityEngine;
using vim;

public struct VimAttachmentId : IAttachId
{
    private System.Guid issueGuid;
    private System.Guid attachGuid;

    public VimAttachmentId(System.Guid issueGuid, System.Guid attachGuid)
    {
        this.issueGuid = issueGuid;
        this.attachGuid = attachGuid;
    }   

    bool IAttachId.isThisIssue(vim.Marker data)
    {
        return data != null && data.GUID == issueGuid;
    }

    bool IAttachId.isThisMsg(vim.Marker.BaseAttachmentComment vimAttachmentFile)
    {
        return vimAttachmentFile != null && vimAttachmentFile.GUID == attachGuid;
    }


    bool IAttachId.isThisMsg(vim.Marker.DiffComment diffCmnt, vim.Marker.ZENROVEXLink zenrovexLink)
    {
        return false;
    }
}

public struct ZenrovexAttachmentId : IAttachId
{
    private System.Guid issueGuid;
    private System.Guid diffGuid;
    private vim.Marker.ZENROVEXLink zenrovexLink;

    public ZenrovexAttachmentId(System.Guid issueGuid,System.Guid diffGuid, vim.Marker.ZENROVEXLink zenrovexLink)
    {
        this.issueGuid = issueGuid;
        this.diffGuid = diffGuid;
        this.zenrovexLink = zenrovexLink;
    }

    bool IAttachId.isThisIssue(vim.Marker data)
    {
        return data != null && data.GUID == issueGuid;
    }

    bool IAttachId.isThisMsg(vim.Marker.BaseAttachmentComment vimAttachmentFile)
    {
        return false;
    }

    bool IAttachId.isThisMsg(vim.Marker.DiffComment diffCmnt, vim.Marker.ZENROVEXLink zenrovexLink)
    {
        // A match needs all four conditions. The link is compared through ZENROVEXLink.IsEquals
        // rather than by reference.
        return diffCmnt != null
            && zenrovexLink != null
            && diffCmnt.GUID == diffGuid
            && ralveto.Project.ZENROVEXLink.IsEquals(this.zenrovexLink, zenrovexLink);
    }
}
