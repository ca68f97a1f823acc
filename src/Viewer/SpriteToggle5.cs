using UnityEngine;
using UnityEngine.UI;

/// <summary>A uGUI toggle drawn by swapping the image's sprite: one sprite for on, one for off.</summary>
public class SpriteToggle5 : ui5.Toggle5
{
    [SerializeField] Image image;
    [SerializeField] Sprite onSprite;
    [SerializeField] Sprite offSprite;

    protected override void RefreshView()
    {
        base.RefreshView();
        if (image != null)
        {
            image.sprite = IsOn ? onSprite : offSprite;
        }
    }
}
