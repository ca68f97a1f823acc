/*
 * Lets the user pick a navigation mode. Clicks are saved to the settings service, and mode changes
 * from anywhere are reflected back into the radio group. The next button turns off
 * ShowNavigationModeOn3D and runs the onFinish callback.
 */
using System;
using application.logic;
using aux;
using settings;
using UnityEngine;
using EventType = UnityEngine.EventType;

namespace ui.screens
{
    public class SelectNavigationModeScreen : common.Screen
    {
        [SerializeField]
        private common.Area nextButton;

        [SerializeField]
        private common.RadioGroup navigationModeRadioGroup;

        [SerializeField]
        private common.Area navigationTutorialLinkElement;

        private string NavigationTutorialUrl => "https://evvirel.com/support/tutorials";

        public Action onFinish;

        protected override void Awake()
        {
            base.Awake();
            // onFinish runs at most once per assignment, because it is cleared after the call.
            nextButton.clickCallback += () =>
            {
                Singleton<SettingsService>.Instance.CurrentSettings.ShowNavigationModeOn3D = false;
                onFinish?.Invoke();
                onFinish = null;
            };
            navigationModeRadioGroup.OnItemWasClicked += (id) => { Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = (NavigationModeEnum)id; };
            navigationTutorialLinkElement.clickCallback += () => Application.OpenURL(NavigationTutorialUrl);
            Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += (from, to) => Refresh();
            OriginalStateChanged += (minimized) => { if (!minimized) Refresh(); };
        }

        /// <summary>
        /// Ignores message and modal boxes. Otherwise the screen is visible only when the target
        /// state is SELECT_NAVIGATION_MODE_SCREEN, and it uses the middle animation only when
        /// coming from the scene screen.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;
            AnimationType = from == ScreensEnum.SCENE_SCREEN ? AnimationEnum.OnMiddle : AnimationEnum.NoAnimation;
            Minimized = to != ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN;
        }

        private void Refresh()
        {
            navigationModeRadioGroup.SelectedItemId = (int)Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode;
        }
    }
}
