/*
 * Flat-image mode of the full viewer: it shows a loaded texture at its native size inside the
 * image container and links the shared zoom and fit buttons to the image gesture handler. The
 * constructor registers the image gestures and button callbacks, Activate displays the texture and
 * fits it, and Deactivate releases the texture and unhooks everything.
 */
namespace ui.screens.gallery.mvc.attachments.fullview.modes
{
    using aux;
    using system;
    using ui.common;
    using UnityEngine;

    public sealed class ImageMode : IMode
    {
        AttachmentFullViewScreen.ImageView view;
        AttachmentFullViewScreen.CommonView commonView;

        Texture texture;

        public ImageMode(AttachmentFullViewScreen.ImageView view, AttachmentFullViewScreen.CommonView commonView, Texture texture)
        {
            this.view = view;
            this.commonView = commonView;

            this.texture = texture;

            // The image gestures are listed ahead of the GUI blockers, replacing whatever handler
            // set the previous mode left.
            this.commonView.gestureSystem.Refresh(new System.Collections.Generic.List<IGestureHandler>
            {
                this.view.gestures,
                this.commonView.guiBlockers
            });

            this.commonView.zoomIn.clickCallback += ZoomIn;
            this.commonView.fitToScreen.clickCallback += FitToScreen;
            this.commonView.zoomOut.clickCallback += ZoomOut;
        }

        public void Activate()
        {
            this.commonView.fitToScreen.setEnabled(true);
            this.view.container.setEnabled(true);

            this.view.imageComponent.setWidth(this.texture.width);
            this.view.imageComponent.setHeight(this.texture.height);
            this.view.imageComponent.image = this.texture;

            // Fitting runs after the size and image are set, so the fit uses the actual texture
            // dimensions.
            this.view.gestures.FitHandler();
        }

        public void Deactivate()
        {
            // Hands the displayed texture back to the texture cache before the references are
            // cleared.
            TextureCache.UnuseTexture(this.view.imageComponent);
            this.view.container.setEnabled(false);

            this.commonView.zoomIn.clickCallback -= ZoomIn;
            this.commonView.fitToScreen.clickCallback -= FitToScreen;
            this.commonView.zoomOut.clickCallback -= ZoomOut;

            // After this the instance cannot be reused, and a later button click would find null
            // fields, which is why the callbacks are removed first.
            this.view = null;
            this.commonView = null;
            this.texture = null;
        }

        void FitToScreen()
        {
            // Button clicks are ignored while gestures are disabled, that is, while the screen is
            // hidden or still loading.
            if (this.commonView.gestureSystem.IsActive)
            {
                this.view.gestures.FitHandler();
            }
        }

        void ZoomOut()
        {
            if (this.commonView.gestureSystem.IsActive)
            {
                this.view.gestures.ZoomOutHandler();
            }
        }

        void ZoomIn()
        {
            if (this.commonView.gestureSystem.IsActive)
            {
                this.view.gestures.ZoomInHandler();
            }
        }
    }
}
