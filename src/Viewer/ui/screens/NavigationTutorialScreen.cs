/*
 * Plays the navigation tutorial video and keeps its controls in sync with the settings service.
 * The chosen navigation mode picks the video and preview addresses, and the show-on-startup toggle
 * mirrors a setting. The play/pause button follows the movie element's events. Hiding the screen
 * stops the movie and showing it refreshes it.
 */
using application.logic;
using aux;
using settings;
using UnityEngine;

namespace ui.screens
{
    public class NavigationTutorialScreen : TutorialScreen
    {
        [SerializeField]
        private common.Element titleElement;

        [SerializeField]
        private common.ToggleButton showOnStartupButton;

        [SerializeField]
        private common.Area getStartedButton;

        [SerializeField]
        private common.MovieElement movieCanvas;

        [SerializeField]
        private common.ToggleButton playPauseElement;

        [SerializeField]
        private common.Area centerContainer;

        [SerializeField]
        private common.Area navigationModePanel;

        [SerializeField]
        private common.RadioGroup navigationModeRadioGroup;

        /// <summary>
        /// Format templates filled with the help version, the movie name and a file extension.
        /// </summary>
        private const string videoTutorialUrl = "https://s3.amazonaws.com/vimstatic/help/Tutorials/{0}/{1}.tutorial{2}";
        private const string tutorialPreviewUrl = "https://s3.amazonaws.com/vimstatic/help/Tutorials/{0}/{1}.tutorial.preview{2}";

        /// <summary>
        /// Builds the movie name from the lowercased mode name and appends .touch on touchable
        /// platforms, which also get .mp4 video instead of .ogg. The preview is always .jpg. For
        /// example, a mode named Abc on a touch platform gives navigation.abc.touch and the movie
        /// extension .mp4.
        /// </summary>
        private void ChangeVideoUrl(NavigationModeEnum mode)
        {
            var forTouch = TouchInput.TouchablePlatform ? ".touch" : string.Empty;
            var movie = $"navigation.{mode.ToString().ToLower()}{forTouch}";
            string movieExtension = TouchInput.TouchablePlatform ? ".mp4" : ".ogg";
            string previewImageExtension = ".jpg";
            movieCanvas.PreviewUrl = string.Format(tutorialPreviewUrl, aux.UserText.helpVersion, movie, previewImageExtension);
            movieCanvas.MovieUrl = string.Format(videoTutorialUrl, aux.UserText.helpVersion, movie, movieExtension);
        }

        protected override void Start()
        {
            base.Start();
            titleElement.Title = TouchInput.TouchablePlatform ? UserText.NavigationTutorialForTabletsTitle : UserText.NavigationTutorialTitle;
            Singleton<SettingsService>.Instance.CurrentSettings.OnChangedTutorialShowOnStartup += OnChangedTutorialShowOnStartupHandler;
            // Called once directly so the toggle shows the current value before any change event
            // arrives.
            OnChangedTutorialShowOnStartupHandler(Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup);
            getStartedButton.clickCallback += () => { Singleton<SceneScreen>.Instance.OpenWithIssueTracker(); Singleton<IssueTrackerScreen>.Instance.FireSelectedIssueChanged(); };
            showOnStartupButton.clickCallback += () => { Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup = !Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup; };
            // State 1 marks the button as playing and 0 as not playing. A stop also disables the
            // button until the next play.
            movieCanvas.OnMoviewChanged += () =>
                   {
                       playPauseElement.CurrentState = 0;
                   };

            movieCanvas.OnPlayed += () =>
                   {
                       playPauseElement.CurrentState = 1;
                       playPauseElement.enabled = true;
                   };

            movieCanvas.OnStopped += () =>
                   {
                       playPauseElement.CurrentState = 0;
                       playPauseElement.enabled = false;
                   };

            movieCanvas.OnPaused += () =>
                   {
                       playPauseElement.CurrentState = 0;
                   };
            playPauseElement.clickCallback += movieCanvas.Play;
            
            // Selecting a radio item writes the mode setting. Its change event then updates the
            // radio group and the video through OnNavigationModeChangedHandler.
            navigationModeRadioGroup.OnSelectedItemWasChanged += (id) => { Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = (NavigationModeEnum)id; };
            Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += OnNavigationModeChangedHandler;
            // Initial sync, with None passed as the previous mode.
            OnNavigationModeChangedHandler(NavigationModeEnum.None, Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode);
            // On touch platforms the mode panel and the play/pause button are hidden, and the
            // center container moves up by the panel's height.
            if (TouchInput.TouchablePlatform)
            {
                navigationModePanel.setEnabled(false);
                playPauseElement.setEnabled(false);
                centerContainer.margin.top -= (int)navigationModePanel.rect.height;
            }
        }

        private void OnNavigationModeChangedHandler(NavigationModeEnum from, NavigationModeEnum to)
        {
            navigationModeRadioGroup.SelectedItemId = (int)to;
            ChangeVideoUrl(to);
        }

        /// <summary>
        /// Called on each show or hide through the hook in TutorialScreen.
        /// </summary>
        protected override void OnVisibleHasBeenChanged(bool minimized)
        {
            if (minimized)
                movieCanvas.Stop();
            else
                movieCanvas.Refresh();
        }

        private void OnChangedTutorialShowOnStartupHandler(bool value)
        {
            showOnStartupButton.CurrentState = value ? 1 : 0;
        }
    }
}
