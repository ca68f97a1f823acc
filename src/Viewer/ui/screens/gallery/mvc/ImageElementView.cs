/*
 * Adds a preview picture to the gallery tile, hiding the image element whenever the texture is
 * null.
 */
using iGUI;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
    /// <summary>A gallery tile with a preview picture.</summary>
    public class ImageElementView : GalleryElementView
    {
        [SerializeField] protected iGUIImage previewElement;

        public Texture Preview
        {
            set
            {
                if (previewElement == null)
                    return;
                previewElement.image = value;
                previewElement.setEnabled(value != null);
            }
        }

        /// <summary>
        /// Also clears the preview, so a reused tile never shows the previous element's picture.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            Preview = null;
        }
    }
}
