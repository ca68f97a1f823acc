/*
 * Shows a vector sheet in uGUI: each new viewport texture from the document view goes into a
 * RawImage sized to it, and that image's rectangle is the one the base lays the sheet out by.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

/// <summary>
/// The uGUI vector sheet view: the document view renders into the texture of a RawImage.
/// </summary>
public class PDVFSheetView5 : PDVFSheetViewBase
{
    [SerializeField] public GameObject container;
    [SerializeField] public RawImage img;

    bool initialized;

    public override bool Visible
    {
        // activeSelf ignores parents, so this stays true while a parent is hidden.
        get { return container != null && container.activeSelf; }
        set { if (container != null) container.SetActive(value); }
    }

    void Awake()
    {
        Init();
    }

    /// <summary>Closes the document on quit; safe to call more than once.</summary>
    public void Init()
    {
        // The guard keeps OnQuit from getting the handler twice when Init runs after Awake.
        if (initialized)
            return;
        initialized = true;
        Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;
    }

    protected override Rect GetJustifiedImgRect()
    {
        var rt = img.rectTransform;
        // rect.position is the offset from the pivot, so (500,300) plus (-200,-100) gives
        // (300,200), the lower-left corner.
        var r = rt.rect;
        return new Rect((Vector2)rt.position + r.position, r.size);
    }

    public override void ZoomIn()
    {
        if (docView != null)
            Zoom(docView.Viewport.center, zoomKf);
    }

    public override void ZoomOut()
    {
        // With a factor of 2, this zooms to 0.5 about the viewport's center.
        if (docView != null)
            Zoom(docView.Viewport.center, 1 / zoomKf);
    }

    public override void OnViewportChanged(Texture2D newTexture)
    {
        img.texture = newTexture;
        img.rectTransform.sizeDelta = new Vector2(newTexture.width, newTexture.height);
    }

    protected override Texture Texture
    {
        get { return img.texture; }
    }
}
