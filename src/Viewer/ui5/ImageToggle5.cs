/*
 * Shows the toggle's on/off state by putting onSprite or offSprite into an Image, chosen by the
 * inherited _state flag.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>A toggle drawn as an Image showing the off or on sprite.</summary>
    public class ImageToggle5 : Toggle5
    {
        [SerializeField] protected Image image;
        [SerializeField] protected Sprite offSprite;
        [SerializeField] protected Sprite onSprite;

        protected override void Awake()
        {
            base.Awake();
            // Falls back to an Image on the same object when none is assigned in the inspector.
            if (image == null)
                image = GetComponent<Image>();
            RefreshView();
        }

        protected override void RefreshView()
        {
            if (image == null)
                image = GetComponent<Image>();
            // With no Image found at all, nothing is drawn.
            if (image == null)
                return;
            var sprite = _state ? onSprite : offSprite;
            // When the sprite for the current state is unset, the Image keeps whatever sprite it
            // already shows.
            if (sprite != null)
                image.sprite = sprite;
        }
    }
}
