/*
 * A document preview that shows a texture, or is cleared into a loading state.
 */
using UnityEngine;

public interface IUIDocumentPreview
{
	void RefreshTexture(Texture2D texture);
	void ClearTextureAndShowLoadingState();
}
