/*
 * Receives a new texture when the viewport changes.
 */
using UnityEngine;

public interface IVectorTexureView
{
    void OnViewportChanged(Texture2D newTexture);
}
