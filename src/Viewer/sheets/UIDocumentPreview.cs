/*
 * Shows a sheet's thumbnail in a raw image. Refresh clears the previous picture, stores the sheet
 * in shown, turns on the progress object and asks revision control for the thumbnail-resolution
 * content. The callback then loads the file at the returned path into a new texture. Because shown
 * is compared inside the callback, a late answer for a sheet that is no longer displayed is
 * dropped.
 */
using amazon.lib;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The small picture of a project document (its preview), fetched when shown; Clear empties it.</summary>
public class UIDocumentPreview : MonoBehaviour
{
    [SerializeField] RawImage image;
    [SerializeField] GameObject progress;

    ralveto.Project.IDocument shown;

    public ralveto.Project.IDocument Document { get { return shown; } }

    public void Refresh(ralveto.Project.Sheet doc)
    {
        // The same sheet again, including null twice, keeps the current picture and any pending
        // request.
        if (doc == shown)
            return;
        Clear();
        shown = doc;
        if (doc == null || doc.Body == null)
            return;
        SetProgress(true);
        amazon.lib.RevisionControl.Prj4_RequestContent(doc.Body, ralveto.Project.ContentSubtype.ThumbnailResolution, (ResultInfo res, string path) =>
        {
            // A later Refresh or Clear has replaced shown, so this answer is stale; the newer call
            // already owns the progress object.
            if (shown != doc)
                return;
            SetProgress(false);
            if (res.res != Result.SUCCESS || string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                return;
            var tex = new Texture2D(2, 2);
            if (tex.LoadImage(System.IO.File.ReadAllBytes(path)) && image != null)
                image.texture = tex;
        });
    }

    public void Clear()
    {
        shown = null;
        SetProgress(false);
        if (image != null)
        {
            // The old thumbnail texture is destroyed before it is dropped, so each Refresh does
            // not leave it behind.
            if (image.texture != null)
                aux.TextureHelper.DestroyTexture(image.texture);
            image.texture = null;
        }
    }

    void SetProgress(bool visible)
    {
        if (progress != null)
            progress.SetActive(visible);
    }
}
