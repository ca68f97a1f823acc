/*
 * Two contracts for marker chat attachments: a single element, and a container that adds file,
 * image and linked-file elements. An element exposes its comment and UI objects, refreshes its
 * status, and matches an attachment id, always assigning the out y.
 */
using UnityEngine;
using static vim.Marker;
using Marker = vim.Marker;

public interface IMarkerAttachmentElement : IGotBackground
{
    Comment commentData { get; }
    iGUI.iGUIElement mContainer { get; }
    GameObject gObject { get; }
    void RefreshStatus();
    bool IsThis(IAttachId attachIdToSelect, out float y);
}

public interface IMarkerAttachmentsElement
{
    void AddFileElement(AttachmentComment attach);
    void AddImageElement(Marker marker, AttachmentComment attach);
    void AddZenrovexFileElement(DiffComment diffCmnt, vim.Marker.ZENROVEXLink zenrovexLink);
}
