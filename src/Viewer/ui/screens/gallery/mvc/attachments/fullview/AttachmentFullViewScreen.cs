/*
 * Full-screen viewer that pages through the image attachments of one marker. An
 * AttachmentViewContext holds the list and the current index, and changes to either refresh the
 * title, counter and back/next buttons. Showing an attachment first activates a LoadingMode, and
 * when its texture arrives it is replaced by an ImageMode or a View360Mode, depending on whether
 * the attachment is 360. Only one mode is active at a time, and SetMode deactivates the previous
 * one. Gestures are switched on through a flag set that tracks two conditions: the screen being
 * visible and the image being loaded.
 */
namespace ui.screens.gallery.mvc.attachments.fullview
{
    using application.logic;
    using aux;
    using iGUI;
    using System;
    using System.Collections.Generic;
    using ui.common;
    using UnityEngine;
    using vim;
    using ui.screens.gallery.mvc.attachments.fullview.modes;
    using view360;

    public sealed class AttachmentFullViewScreen : ui.common.Screen
    {
        [SerializeField]
        Area backButton;
        [SerializeField]
        Area nextButton;
        [SerializeField]
        Element titleElement;
        [SerializeField]
        Element numberElement;
        [SerializeField]
        Area export;
        [SerializeField]
        Element toMarker;
        [SerializeField]
        Element progressFullView;

        /// <summary>
        /// Indices into gestureEnableFlags; COUNT is the number of flags and sizes the set.
        /// </summary>
        enum eGestureEnableFlags : int
        {
            SelfVisible = 0,
            ImgLoaded = 1,
            COUNT
        };

        FlagsAllTrue gestureEnableFlags;

        /// <summary>
        /// Where TryReturnToMarker sends the user; it is mapped to Markers2 modes by ToMarkersMode.
        /// </summary>
        public enum eGoBackToChatModes : int
        {
            IssueTrackerMarkup,
            StampsMarkup2D,
            Stamps3D,
        }

        /// <summary>
        /// Controls shared by all modes: the gesture system, the GUI blocker handler and the three
        /// zoom buttons.
        /// </summary>
        [Serializable]
        public class CommonView
        {
            [SerializeField]
            public GestureSystem gestureSystem;
            [SerializeField]
            public GUIGesturesHandler guiBlockers;
            [SerializeField]
            public Element zoomIn;
            [SerializeField]
            public Element fitToScreen;
            [SerializeField]
            public Element zoomOut;
        }

        [Serializable]
        public class ImageView
        {
            [SerializeField]
            public iGUIContainer container;
            [SerializeField]
            public iGUIImage imageComponent;
            [SerializeField]
            public ImageGestureHandler gestures;
        }

        [Serializable]
        public class View360View
        {
            [SerializeField]
            public iGUIContainer container;
            [SerializeField]
            public iGUIImage imageComponent;
            [SerializeField]
            public View360GestureHandler gestures;
            [SerializeField]
            public View360GyroControl gyroControl;
            [SerializeField]
            public ToggleButton gyroToggleBtn;
        }

        [SerializeField]
        private CommonView commonView;
        [SerializeField]
        private ImageView imageView;
        [SerializeField]
        private View360View view360View;

        AttachmentViewContext context;

        IMode currentMode;
        eGoBackToChatModes goBackMode;

        public AttachmentFullViewScreen()
        {
        }

        /// <summary>
        /// The context is cleared and reloaded before the state switch, so the models are already
        /// in place when the screen opens. If no marker owns the attachment, the context stays
        /// empty and the screen state is not changed.
        /// </summary>
        public void OpenAttachmentAndSetGoToMarkerState(vim.Marker.AttachmentComment attach, eGoBackToChatModes goBack = eGoBackToChatModes.IssueTrackerMarkup)
        {
            this.goBackMode = goBack;

            this.context.Clear();
            Marker marker = AttachmentsStorage.Instance.GetMarker(attach);
            var attachId = attach.GUID.ToString();

            if (marker != null)
            {
                this.context.Load(marker, attachId);
                FeaturesController.Instance.CurrentState = ScreensEnum.ATTACHMENT_FULL_VIEW;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            this.context = new AttachmentViewContext();

            // Both flags start false, so gestures remain off until the screen is shown and an
            // image has loaded.
            this.gestureEnableFlags = new FlagsAllTrue((int) eGestureEnableFlags.COUNT);
            this.gestureEnableFlags.Set((int) eGestureEnableFlags.SelfVisible, false, false);
            this.gestureEnableFlags.Set((int) eGestureEnableFlags.ImgLoaded, false, false);
            // Each change of the combined flag state switches the shared gesture system on or off.
            this.gestureEnableFlags.OnChanged += (state) =>
            {
                this.commonView.gestureSystem.SetActive(state, true);
            };

            this.ClearMode();

            this.view360View.gyroToggleBtn.setEnabled(false);

            AnimationFinished += OnAnimationFinished;
        }

        protected override void Start()
        {
            base.Start();

            // Export, back and next all check for a deleted marker first and then leave the viewer
            // instead of acting.
            this.export.clickCallback += () =>
            {
                if (this.context.IsMarkerDeleted)
                {
                    this.ShowDeletedWarningThenQuit();
                    return;
                }

                AttachmentModel model = this.context.Model;
                model?.Export();
            };

            this.backButton.clickCallback += () =>
            {
                if (this.context.IsMarkerDeleted)
                {
                    this.ShowDeletedWarningThenQuit();
                    return;
                }

                this.context.TrySwitchToPrevAttachment();
            };

            this.nextButton.clickCallback += () =>
            {
                if (this.context.IsMarkerDeleted)
                {
                    this.ShowDeletedWarningThenQuit();
                    return;
                }

                this.context.TrySwitchToNextAttachment();
            };

            // Count changes, such as new attachments arriving, only update the navigation, while
            // index changes reload the shown image.
            this.context.AttachmentCount.OnChanged += (count) => { this.RefreshNavigation(); };
            this.context.CurrentIndex.OnChanged += (index) => { this.Refresh(); };

            this.toMarker.clickCallback += this.TryReturnToMarker;
        }

        /// <summary>
        /// Fires when the screen animation ends: when restored, the current attachment is reloaded;
        /// when minimized, the active mode is released.
        /// </summary>
        private void OnAnimationFinished(bool minimized)
        {
            if (!minimized)
            {
                this.Refresh();
            }
            else
            {
                ClearMode();
            }
        }

        static Markers2.eGoBackToChatModes ToMarkersMode(eGoBackToChatModes mode)
        {
            // StampsMarkup2D maps to Stamps2D, Stamps3D to Stamps3D, and anything else to
            // IssueTracker.
            return mode == eGoBackToChatModes.Stamps3D ? Markers2.eGoBackToChatModes.Stamps3D
                : mode == eGoBackToChatModes.StampsMarkup2D ? Markers2.eGoBackToChatModes.Stamps2D
                : Markers2.eGoBackToChatModes.IssueTracker;
        }

        void TryReturnToMarker()
        {
            // Without a current marker or model there is nothing to select, so the deleted-marker
            // route is taken.
            if (this.context.Marker == null || this.context.Model == null)
            {
                Markers2.Instance.ToDeletedMarkerFromGallery(ToMarkersMode(goBackMode));
            }
            else
            {
                Markers2.Instance.ToMarkerFromGallery(this.context.Marker.GUID, new VimAttachmentId(this.context.Marker.GUID, this.context.Model.Attachment.GUID), ToMarkersMode(goBackMode));
            }

            // Resets to the default so the next opening without an explicit mode returns to the
            // issue tracker.
            goBackMode = eGoBackToChatModes.IssueTrackerMarkup;
        }

        void ShowDeletedWarningThenQuit()
        {
            MessageBoxWindow.Instance.ShowInformation(
                    (b) => { TryReturnToMarker(); },
                    UserText.AttachmentWillCloseCauseIssueWasDeleted);
        }

        /// <summary>
        /// Disables gestures and export until the new texture arrives; OnImageLoaded turns them
        /// back on.
        /// </summary>
        void Refresh()
        {
            this.gestureEnableFlags.Set((int) eGestureEnableFlags.ImgLoaded, false, false);
            this.export.Blocked = true;

            AttachmentModel model = this.context.Model;
            if (model != null)
            {
                this.titleElement.Title = model.Attachment.Filename;
                this.RefreshNavigation();
                this.progressFullView.setEnabled(true);

                // LoadingMode requests the picture; the callback goes through this screen so that
                // the next mode is chosen here.
                this.SetMode(new LoadingMode(model, (texture) => { this.OnImageLoaded(texture); }));
            }
            else
            {
                this.titleElement.Title = UserText.YouDontSelectAnyAttachment;
                this.BlockNavigation();
            }
        }

        void OnImageLoaded(UnityEngine.Texture texture)
        {
            this.export.Blocked = false;
            this.progressFullView.setEnabled(false);
            this.gestureEnableFlags.Set((int)eGestureEnableFlags.ImgLoaded, true, false);

            AttachmentModel model = this.context.Model;
            // The model is read again from the context, and its Is360 flag decides between the
            // panorama view and the flat image view.
            if (model.Is360)
            {
                this.SetMode(new View360Mode(this.view360View, this.commonView, texture));
            }
            else
            {
                this.SetMode(new ImageMode(this.imageView, this.commonView, texture));
            }
        }

        void RefreshNavigation()
        {
            int index = this.context.CurrentIndex.Value;
            if (index >= 0)
            {
                this.backButton.Passive = index == 0;
                // Example: with 5 attachments, index 4 makes next passive and the counter shows 5
                // of 5, while index 0 makes back passive and shows 1 of 5.
                this.nextButton.Passive = index >= (this.context.AttachmentCount.Value - 1);
                this.numberElement.Title = string.Format(UserText.NumberOf, index + 1, this.context.AttachmentCount.Value);
            }
            else
            {
                // A negative index means the attachment was not found in the list, so all
                // navigation is shut off.
                this.BlockNavigation();
            }
        }

        void BlockNavigation()
        {
            this.backButton.Passive = true;
            this.nextButton.Passive = true;
            this.numberElement.Title = string.Format(UserText.NumberOf, 0, 0);
        }

        /// <summary>
        /// The old mode is deactivated before the new one activates, so its buttons and textures
        /// are released first.
        /// </summary>
        void SetMode(IMode mode)
        {
            if (this.currentMode != null)
            {
                this.currentMode.Deactivate();
            }

            this.currentMode = mode;
            mode.Activate();
        }

        void ClearMode()
        {
            if (this.currentMode != null)
            {
                this.currentMode.Deactivate();
            }

            this.currentMode = null;

            GUIGesturesHandler guiBlockers = this.commonView.guiBlockers;
            // With no mode, only the GUI blocker handler stays registered in the gesture system.
            this.commonView.gestureSystem.Refresh(new List<IGestureHandler>
            {
                guiBlockers
            });
        }

        override protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Overlays such as message boxes, modal boxes and the export progress screen leave the
            // viewer as it is, with its mode and subscriptions intact.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            {
                return;
            }

            if (to == ScreensEnum.PROGRESS_SCREEN)
            {
                return;
            }

            this.Minimized = to != ScreensEnum.ATTACHMENT_FULL_VIEW;
            this.gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, !this.Minimized, false);

            // Marker events are heard only while the screen is visible.
            this.context.SetEventSubscriptionState(!this.Minimized);

            if (this.Minimized)
            {
                this.ClearMode();
            }
        }
    }
}
