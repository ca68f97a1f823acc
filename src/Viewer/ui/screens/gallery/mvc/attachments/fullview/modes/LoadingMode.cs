/*
 * Placeholder mode that starts the attachment picture request and passes the resulting texture to
 * a callback. If it has been deactivated before the picture arrives, the texture is released
 * instead of being delivered.
 */
namespace ui.screens.gallery.mvc.attachments.fullview.modes
{
    using System;
    using aux;
    using system;
    using UnityEngine;
    using vim;
    using ui.screens.gallery.mvc;

    public class LoadingMode : IMode
    {
        AttachmentModel attachment;
        Action<Texture> callback;

        public LoadingMode(AttachmentModel attachment, Action<Texture> callback)
        {
            this.attachment = attachment;
            this.callback = callback;
        }

        public void Activate()
        {
            // 360 images use bilinear filtering for smooth panning, while flat images use point
            // filtering.
            attachment.RequestImage(false, attachment.Is360 ? FilterMode.Bilinear : FilterMode.Point, OnImageLoaded);
        }

        void OnImageLoaded(Texture texture)
        {
            if (this.callback == null)
            {
                // Deactivate cleared the callback, so no one will take ownership of this late
                // texture.
                texture.UnUse();
            }
            else
            {
                this.callback(texture);
            }
        }

        public void Deactivate()
        {
            this.attachment = null;
            this.callback = null;
        }
    }
}
