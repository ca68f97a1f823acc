/*
 * Finds a track by uuid among the loaded project's tracks, fills the title from the last part of
 * its path and the duration from its body, and loads the preview asynchronously. Setting the id
 * then switches the feature state, and ProcessStateChanging keeps the screen unminimized only
 * while that state is TRACK_FULLVIEW_SCREEN.
 */
using System.Linq;
using application.logic;
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.screens
{
    /// <summary>
    /// The full view of a recorded video track from the tracks gallery: setting VisualizedModelId (the
    /// track's uuid) opens the screen on that track of the loaded project with its title, duration and
    /// preview; Close (or leaving the state) minimizes it.
    /// </summary>
    public sealed class VideoTrackFullViewScreen : ui.common.Screen
    {
        public static VideoTrackFullViewScreen Instance { get { return aux.Singleton<VideoTrackFullViewScreen>.Instance; } }

        [SerializeField] private Element titleElement = null;
        [SerializeField] private Element durationElement = null;
        [SerializeField] private iGUIImage previewElement = null;
        [SerializeField] private Element closeElement = null;

        private string visualizedModelId;

        protected override void Awake()
        {
            base.Awake();
            if (closeElement != null)
                closeElement.clickCallback += Close;
        }

        public string VisualizedModelId
        {
            get { return visualizedModelId; }
            set
            {
                visualizedModelId = value;
                // Show runs before the state check, so the content is refreshed even when the full
                // view is already the current state and another track is opened from it.
                Show(FindTrack(value));
                if (FeaturesController.Instance.CurrentState != ScreensEnum.TRACK_FULLVIEW_SCREEN)
                    FeaturesController.Instance.CurrentState = ScreensEnum.TRACK_FULLVIEW_SCREEN;
            }
        }

        private static ralveto.Project.Track FindTrack(string uuid)
        {
            var project = LoadedProject.Instance;
            if (project == null || string.IsNullOrEmpty(uuid))
                return null;
            var tracks = project.GetTracks();
            // A missing project, an empty uuid or no match gives null, and Show then blanks every
            // field.
            return tracks != null ? tracks.FirstOrDefault(t => t != null && t.UUID == uuid) : null;
        }

        private void Show(ralveto.Project.Track track)
        {
            if (titleElement != null)
                titleElement.Title = track != null && track.path != null && track.path.Count > 0 ? track.path[track.path.Count - 1] : string.Empty;
            // DurationMS is in milliseconds; 0.001 turns it into seconds and the int cast drops
            // the fraction, e.g. 83500 ms gives 83 s, shown as 00:01:23.
            if (durationElement != null)
                durationElement.Title = track != null && track.body != null
                    ? System.TimeSpan.FromSeconds((int)(0.001 * track.body.DurationMS)).ToString() : string.Empty;
            if (previewElement == null)
                return;
            // Clearing first keeps the previous track's picture from showing while the new one
            // loads.
            previewElement.image = null;
            if (track == null)
                return;
            // The id captured here is compared in the callback, so a preview that arrives after
            // another track was opened is dropped.
            string id = visualizedModelId;
            aux.ProjectHelper.CreateImage(track.Body, false, texture =>
            {
                if (id == visualizedModelId)
                    previewElement.image = texture;
            });
        }

        private void Close()
        {
            // Reverts only when this screen is the current state, so Close has no effect while
            // another state is on top.
            if (FeaturesController.Instance.CurrentState == ScreensEnum.TRACK_FULLVIEW_SCREEN)
                FeaturesController.Instance.RevertState();
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message and modal boxes are overlays, so returning keeps the current Minimized value
            // while they are shown.
            if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
                return;
            Minimized = to != ScreensEnum.TRACK_FULLVIEW_SCREEN;
        }
    }
}
