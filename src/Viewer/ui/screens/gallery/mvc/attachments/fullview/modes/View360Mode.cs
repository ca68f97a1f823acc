/*
 * Panorama mode of the full viewer: it processes the loaded texture into a source at most 4096 by
 * 4096 and has View360Controller render it into a render texture sized to the container, which the
 * image component displays. Gyroscope control can be toggled when supported. A screen resolution
 * change rebuilds the render texture at the new size. Deactivate stops drawing, releases both
 * textures, resets the camera and unhooks all callbacks and events.
 */
namespace ui.screens.gallery.mvc.attachments.fullview.modes
{
    using System.Collections.Generic;
    using aux;
    using iGUI;
    using RTL;
    using ui.common;
    using UnityEngine;
    using view360;
    using static ui.screens.gallery.mvc.attachments.fullview.AttachmentFullViewScreen;

    public sealed class View360Mode : IMode
    {
        View360View view;
        CommonView commonView;
        Texture sourceTexture;
        RenderTexture current360RenderTexture;

        public View360Mode(View360View view, CommonView commonView, Texture texture)
        {
            this.view = view;
            this.commonView = commonView;

            this.sourceTexture = View360TextureProcessor.Instance.ProcessTexture(texture, 4096, 4096);
            // When processing produced a new texture, the original is no longer needed and is
            // released at once.
            if (!ReferenceEquals(this.sourceTexture, texture))
            {
                texture.UnUse();
            }

            this.commonView.gestureSystem.Refresh(new List<IGestureHandler>
            {
                this.view.gestures,
                this.commonView.guiBlockers
            });

            commonView.zoomIn.clickCallback += ZoomIn;
            this.commonView.zoomOut.clickCallback += ZoomOut;
            this.view.gyroToggleBtn.clickCallback += HandleGyroToggle;

            // Unsubscribed in Deactivate; a mode left active would keep receiving resolution
            // events.
            Events.Subscribe<ResolutionChange>(OnResolutionChanged);
        }

        public void Activate()
        {
            // Fit-to-screen has no meaning in the panorama view, so it is disabled here; ImageMode
            // enables it again.
            commonView.fitToScreen.setEnabled(false);
            view.container.setEnabled(true);
            view.gestures.enabled = true;
            this.view.gyroToggleBtn.setEnabled(GyroscopeController.IsGyroscopeSupported);

            Refresh();
        }

        public void Deactivate()
        {
            view.container.setEnabled(false);
            view.gestures.enabled = false;
            this.view.gyroControl.SetActive(false);
            // Switches gyro control off and resets the toggle to its off state, so the next 360
            // view starts without gyro.
            this.view.gyroToggleBtn.CurrentState = 0;
            this.view.gyroToggleBtn.setEnabled(false);

            ReleaseSourceTexture();
            ReleaseRenderTexture();
            View360Controller.Instance.ResetCamera();

            Events.Unsubscribe<ResolutionChange>(OnResolutionChanged);

            this.view.gyroToggleBtn.clickCallback -= HandleGyroToggle;
            commonView.zoomIn.clickCallback -= ZoomIn;
            this.commonView.zoomOut.clickCallback -= ZoomOut;

            view = null;
            commonView = null;
        }

        /// <summary>
        /// If UnUse returns false, the texture is destroyed here by its concrete type: render
        /// textures go back to TextureHelper, 2D textures are destroyed by TextureHelper, and
        /// anything else through Object.Destroy.
        /// </summary>
        void ReleaseSourceTexture()
        {
            if (!this.sourceTexture.UnUse())
            {
                RenderTexture renderTexture = this.sourceTexture as RenderTexture;
                if (renderTexture != null)
                {
                    TextureHelper.ReleaseRenderTexture(renderTexture);
                }
                else
                {
                    Texture2D texture2D = this.sourceTexture as Texture2D;
                    if (texture2D != null)
                    {
                        TextureHelper.DestroyTexture(texture2D);
                    }
                    else
                    {
                        Object.Destroy(this.sourceTexture);
                    }
                }
            }
        }

        void ReleaseRenderTexture()
        {
            if (this.current360RenderTexture != null)
            {
                // Drawing stops before the render texture is released, so the controller never
                // writes into a freed target.
                View360Controller.Instance.StopDrawing();
                TextureHelper.ReleaseRenderTexture(this.current360RenderTexture);

                this.current360RenderTexture = null;
            }
        }

        void OnResolutionChanged(ResolutionChange e)
        {
            // Releasing first makes Refresh allocate a new target and restart drawing at the new
            // size.
            ReleaseRenderTexture();
            Refresh();
        }

        void Refresh()
        {
            // Fractional container sizes are truncated, e.g. 1280.6 by 720.4 gives a 1280 by 720
            // render texture.
            int renderTextureWidth = (int)this.view.container.rect.width;
            int renderTextureHeigth = (int)this.view.container.rect.height;

            // An existing render texture is reused only when its size already matches the
            // container.
            if (this.current360RenderTexture == null
                || this.current360RenderTexture.width != renderTextureWidth
                || this.current360RenderTexture.height != renderTextureHeigth)
            {
                this.current360RenderTexture = TextureHelper.GetRenderTexture(
                        "view360Mode",
                        false,
                        renderTextureWidth,
                        renderTextureHeigth);
            }

            View360Controller.Instance.StartDrawing(this.sourceTexture, this.current360RenderTexture);

            this.view.imageComponent.setWidth(renderTextureWidth);
            this.view.imageComponent.setHeight(renderTextureHeigth);
            this.view.imageComponent.image = this.current360RenderTexture;
        }

        void HandleGyroToggle()
        {
            this.view.gyroControl.SetActive(!this.view.gyroControl.IsActive);
            // Toggle state 1 marks gyro control as active and 0 as inactive, following the
            // control's actual state after the switch.
            this.view.gyroToggleBtn.CurrentState = this.view.gyroControl.IsActive ? 1 : 0;
        }

        void ZoomIn()
        {
            if (commonView.gestureSystem.IsActive)
            {
                view.gestures.ZoomInHandler();
            }
        }

        void ZoomOut()
        {
            if (this.commonView.gestureSystem.IsActive)
            {
                view.gestures.ZoomOutHandler();
            }
        }
    }
}
