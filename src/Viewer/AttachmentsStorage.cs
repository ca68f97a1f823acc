using System;
using System.Collections.Generic;
using vim;
using UnityEngine;

/// <summary>
/// Which issue each attachment belongs to: the issue manager refreshes an issue's entries when its
/// comments change and drops them when it is deleted; the gallery and the attachment viewer look the
/// issue up from the attachment. Entries are keyed by the attachment comment's GUID.
/// </summary>
public sealed class AttachmentsStorage : MonoBehaviour
{
    private readonly Dictionary<Guid, Marker> markerByAttachment = new Dictionary<Guid, Marker>();
    private readonly Dictionary<Guid, List<Guid>> attachmentsByMarker = new Dictionary<Guid, List<Guid>>();

    public static AttachmentsStorage Instance { get { return aux.Singleton<AttachmentsStorage>.Instance; } }

    /// <summary>Takes the current attachments (those it no longer has are dropped).</summary>
    public void RefreshAttaches(Marker marker)
    {
        if (marker == null)
            return;
        DeleteMarker(marker);
        var ids = new List<Guid>();
        if (marker.Comments != null)
            foreach (var comment in marker.Comments)
                if (comment is Marker.AttachmentComment)
                {
                    markerByAttachment[comment.GUID] = marker;
                    ids.Add(comment.GUID);
                }
        attachmentsByMarker[marker.GUID] = ids;
    }

    public void DeleteMarker(Marker marker)
    {
        if (marker == null)
            return;
        List<Guid> ids;
        if (!attachmentsByMarker.TryGetValue(marker.GUID, out ids))
            return;
        foreach (var id in ids)
        {
            Marker owner;
            if (markerByAttachment.TryGetValue(id, out owner) && owner.GUID == marker.GUID)
                markerByAttachment.Remove(id);
        }
        attachmentsByMarker.Remove(marker.GUID);
    }

    /// <summary>The issue holding the attachment; null when it is not known.</summary>
    public Marker GetMarker(Marker.AttachmentComment attachment)
    {
        Marker marker;
        return attachment != null && markerByAttachment.TryGetValue(attachment.GUID, out marker) ? marker : null;
    }

    public void Clear()
    {
        markerByAttachment.Clear();
        attachmentsByMarker.Clear();
    }
}
