/*
 * Highlights a preview by enabling the iGUIImage on the same object, and falls back to the base
 * highlight state when Awake found no image.
 */
using UnityEngine;
using ui.common;
using iGUI;

namespace ui.moview.capture
{
    [RequireComponent(typeof(iGUIImage))]
    public class PreviewHighlighter : IHighlighter
    {
        private iGUIImage image;

        void Awake()
        {
            image = GetComponent<iGUIImage>();
        }

        /// <summary>
        /// When an image exists, the highlight state is read straight from the image's enabled
        /// flag.
        /// </summary>
        public override bool Hightlighted
        {
            get
            {
                if (image != null)
                {
                    return image.enabled;
                }
                else
                {
                    return base.Hightlighted;
                }
            }
            // Returns early when the state is unchanged, so setEnabled runs only on a real change.
            protected set
            {
                if (Hightlighted == value)
                {
                    return;
                }

                if (image != null)
                {
                    image.setEnabled(value);
                }
                else
                {
                    base.Hightlighted = value;
                }
            }
        }

        public override void HighLight()
        {
            if (Hightlighted)
                return;
            Hightlighted = true;
        }

        /// <summary>
        /// Clears the highlight, which turns the image off when there is one.
        /// </summary>
        public override void Restore()
        {
            Hightlighted = false;
        }
    }
}
