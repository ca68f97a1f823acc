using System;
using UnityEngine;

/// <summary>
/// Watermark place on attached camera
/// </summary>
public class Watermark : MonoBehaviour
{
    /// <summary>
    /// Place watermark on any Camera
    /// </summary>
    public WatermarkPlacerImpl watermarkPlacer;
    /// <summary>
    /// This material use in place watermark
    /// </summary>
    public Material watermarkMaterial;

    /// <summary>
    /// Only clears the flag, and does nothing until the placer has been initialised.
    /// </summary>
    public void RemoveWatermark()
    {
        watermarkPlacer.PlaceWatermark(false);
    }

    /// <summary>
    /// Call this method to place watermark
    /// </summary>
    public void PlaceWatermark(Texture2D texture)
    {
        // Fails on a null placer, material or texture, or when the placer rejects them. The
        // earlier watermark state is then kept.
        if (!Init(texture))
        {
            DebugConsole.LogError(String.Format("Could not init watermark"));
            return;
        }

        watermarkPlacer.PlaceWatermark(true);
    }

    private bool Init(Texture2D watermarkTexture)
    {
        return watermarkPlacer != null && watermarkMaterial != null && watermarkTexture != null &&
            watermarkPlacer.Init(watermarkTexture, watermarkMaterial);
    }
}
