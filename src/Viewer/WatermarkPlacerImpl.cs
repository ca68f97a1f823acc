using UnityEngine;

/// <summary>
/// Place watermark on any camera in OnPostRender method
/// </summary>
public class WatermarkPlacerImpl : MonoBehaviour 
{
    /// <summary>
    /// Watermark texture
    /// </summary>
    public Texture2D watermark;

    /// <summary>
    /// Place watermark material
    /// </summary>
    public Material material;

    /// <summary>
    /// Place watermark state
    /// </summary>
    public bool placeWatermark;

    /// <summary>
    /// Is watermark inited
    /// </summary>
    private bool inited;

    /// <summary>
    /// Ignored before a successful Init, so drawing can't be switched on without a texture and
    /// material.
    /// </summary>
    public void PlaceWatermark(bool state)
    {
        if (!inited)
        {
            return;
        }

        placeWatermark = state;
    }

    /// <summary>
    /// On a null argument it returns false and keeps any earlier texture, material and inited flag.
    /// </summary>
    public bool Init(Texture2D watermark, Material material)
    {
        if(watermark == null)
        {
            return false;
        }

        if(material == null)
        {
            return false;
        }

        this.material = material;
        this.watermark = watermark;

        inited = true;

        return true;
    }

    /// <summary>
    /// Unity calls this only when the component sits on a Camera, after that camera renders.
    /// </summary>
    private void OnPostRender()
    {
        if (NeedToPlaceWatermark())
        {
            WatermarkPlacerHelper.PlaceWaterMark(watermark, material);
        }
    }

    private bool NeedToPlaceWatermark()
    {
        // A destroyed texture or material also tests false, so drawing stops without a new Init.
        return placeWatermark && watermark && material;
    }
}
