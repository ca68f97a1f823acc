/*
 * Shows a rendered document sheet inside a panel and hides its image element until the shared
 * document view reports it has rendered, so a stale picture never flashes when the panel reopens.
 * Zoom requests are forwarded to the base class around the viewport centre, and each new viewport
 * texture replaces and resizes the image.
 */
using UnityEngine;
using iGUI;
using System.Collections;
using aux;
using system;
using ui.common;

public partial class PDVFSheetView : PDVFSheetViewBase
{
    [SerializeField]
    public iGUIPanel panel;

    [SerializeField]
    private Element img;

    public override bool Visible
    {
        get { return panel.enabled; }
        set
        {
            panel.enabled = value;
            if (value)
            {
                // Each time the panel is shown, the image is hidden again until the next render
                // completes.
                StartCoroutine(HideImageUntilRendered());
            }
        }
    }

    IEnumerator HideImageUntilRendered()
    {
        img.enabled = false;
        yield return docView.WaitForRendered();
        // The panel may have been hidden while waiting; re-enabling the image then would show it
        // on a closed panel.
        if (panel.enabled)
        {
            img.enabled = true;
        }
    }

    void Awake()
    {
        Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;
    }

    void Start()
    {
    }

    protected override Rect GetJustifiedImgRect()
    {
        return img.getAbsoluteRectNonScaled();
    }

    public override void ZoomIn()
    {
        if (docView != null)
        {
            Zoom(docView.Viewport.center, zoomKf);
        }
    }

    public override void ZoomOut()
    {
        if (docView != null)
        {
            // The reciprocal undoes one ZoomIn step: with zoomKf 2, ZoomIn scales by 2 and ZoomOut
            // by 0.5.
            Zoom(docView.Viewport.center, 1 / zoomKf);
        }
    }

    public override void OnViewportChanged(Texture2D newTexture)
    {
        img.Image = newTexture;
        // The image is placed at the origin at the texture's own pixel size, with no scaling.
        img.setPositionAndSize(new Rect(0, 0, img.Image.width, img.Image.height));
    }

    protected override Texture Texture
    {
        get { return img.Image; }
    }

}
