/*
 * Thumbnail that loads a project picture from a local file, crops and scales it to 213×166 pixels,
 * and remembers the last loaded path so that the same file is not decoded again. Missing files and
 * empty paths go to the base image handling and clear that memory.
 */
using System.IO;
using amazon.lib;
using UnityEngine;

[System.Serializable]
public sealed class ProjectThumbnail : PictureThumbnail
{
	private string lastLoadedThumbnailPath;

	public override void ResetModel()
	{
		base.ResetModel();
		// Clearing the cached path makes the next RefreshImage load the file again, even for the
		// same path.
		this.lastLoadedThumbnailPath = string.Empty;
	}

	private Texture2D GetPreview(string previewUrl)
	{
		try
		{
			byte[] bytes = System.IO.File.ReadAllBytes(previewUrl);

			// Files over the upload size limit show a warning and give no texture.
			if (bytes.Length > amazon.lib.Web.MAX_UPLOAD_SIZE)
			{
				this.ShowWarningAboutAttachmentSizeLimitation();
				return null;
			}

			Texture2D srcPic = aux.TextureHelper.CreateFromBytes(bytes, "ProjectThumbnail GetPreview", false, false, false, FilterMode.Bilinear, TextureWrapMode.Repeat);

			Texture2D result = aux.TextureOperations.CropAndResize(srcPic, 213, 166);

			// The source texture is destroyed only when cropping produced a separate texture, so
			// the returned one stays alive.
			if (result != srcPic)
			{
				aux.TextureHelper.DestroyTexture(srcPic);
			}

			// The path is recorded only after a successful load, so failed loads are tried again
			// next time.
			this.lastLoadedThumbnailPath = previewUrl;

			return result;
		}
		catch (System.Exception exc)
		{
			Debug.LogException(exc);
		}

		return null;
	} // GetPreview

	
	protected override void RefreshImage(string previewUrl)
	{
		if (!string.IsNullOrEmpty(previewUrl) && System.IO.File.Exists(previewUrl))
		{
			// The same existing file as the last successful load skips decoding and keeps the
			// current texture.
			if (previewUrl == this.lastLoadedThumbnailPath)
			{
				return;
			}

			Texture2D preview = this.GetPreview(previewUrl);
			this.ReplaceTexture(this.loadedSmallImg, preview);
		}
		else
		{
			lastLoadedThumbnailPath = string.Empty;
			base.RefreshImage(previewUrl);
		}
	}
} // ProjectThumbnail
