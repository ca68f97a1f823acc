using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A picture chosen from a file (a project thumbnail, a watermark): the picture, a button that lets
/// the user pick a file and one that removes it. ThumbnailFilePath is the chosen file; a user's pick
/// or removal raises OnThumbnailFilePathWasChanged, setting the path in code does not.
/// </summary>
public class PictureThumbnail : MonoBehaviour
{
    [SerializeField] protected RawImage loadedSmallImg;
    [SerializeField] protected Texture defaultImage;
    [SerializeField] Button selectButton;
    [SerializeField] Button removeButton;

    string thumbnailFilePath = string.Empty;
    bool initialized;

    public event Action<string> OnThumbnailFilePathWasChanged;

    public string ThumbnailFilePath
    {
        get { return thumbnailFilePath; }
        set
        {
            thumbnailFilePath = value ?? string.Empty;
            Refresh();
        }
    }

    public void Initialize()
    {
        if (initialized)
        {
            return;
        }
        initialized = true;
        if (selectButton != null)
        {
            selectButton.onClick.AddListener(HandleSelectClick);
        }
        if (removeButton != null)
        {
            removeButton.onClick.AddListener(HandleRemoveClick);
        }
        Refresh();
    }

    public virtual void ResetModel()
    {
        thumbnailFilePath = string.Empty;
        RefreshImage(string.Empty);
    }

    public void Refresh()
    {
        RefreshImage(thumbnailFilePath);
        if (removeButton != null)
        {
            removeButton.gameObject.SetActive(!string.IsNullOrEmpty(thumbnailFilePath));
        }
    }

    /// <summary>Shows the default picture; subclasses load the file's picture.</summary>
    protected virtual void RefreshImage(string previewUrl)
    {
        ReplaceTexture(loadedSmallImg, null);
    }

    /// <summary>Shows texture (the default picture when null), destroying the picture it replaces unless it is the default.</summary>
    protected void ReplaceTexture(RawImage target, Texture2D texture)
    {
        if (target == null)
        {
            if (texture != null)
            {
                TextureHelper.DestroyTexture(texture);
            }
            return;
        }
        var old = target.texture as Texture2D;
        target.texture = texture != null ? (Texture)texture : defaultImage;
        if (old != null && old != defaultImage && old != texture)
        {
            TextureHelper.DestroyTexture(old);
        }
    }

    protected void ShowWarningAboutAttachmentSizeLimitation()
    {
        TextureOperations.ShowAttachmentTooLargeMsg();
    }

    void HandleSelectClick()
    {
        Singleton<AttachPictureWindow>.Instance.BeginInvoke((ok, path) =>
        {
            if (ok && !string.IsNullOrEmpty(path))
            {
                SetByUser(path);
            }
        }, AttachPictureWindow.FilterMode.PICTURE);
    }

    void HandleRemoveClick()
    {
        SetByUser(string.Empty);
    }

    void SetByUser(string path)
    {
        if (thumbnailFilePath == path)
        {
            return;
        }
        ThumbnailFilePath = path;
        OnThumbnailFilePathWasChanged?.Invoke(thumbnailFilePath);
    }
}
