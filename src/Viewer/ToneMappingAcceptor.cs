/*
 * Image effect that copies each rendered frame through the material of the ToneMapping given to
 * Init. It does a plain copy while no donor or material is set.
 */
using UnityEngine;

public class ToneMappingAcceptor : MonoBehaviour
{
    private ToneMapping donor;

    /// <summary>
    /// Read on every frame, so a material swapped on the donor takes effect right away.
    /// </summary>
    protected Material materialApply => donor != null ? donor.materialApply : null;

    public void Init(ToneMapping donor)
    {
        this.donor = donor;
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (materialApply != null)
        {
            Graphics.Blit(source, destination, materialApply);
        }
        else
        {
            Graphics.Blit(source, destination);
        }
    }
}
