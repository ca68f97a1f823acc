/*
 * Reacts when the feature state changes to TUTORIAL_SCREEN. If the tutorial is set to show on
 * startup, it shows the navigation tutorial. Otherwise it opens the scene with the issue tracker
 * at the end of the frame.
 */
using System.Collections;
using application.logic;
using aux;
using settings;
using UnityEngine;

namespace ui.screens
{
    public sealed class TutorialsManager : MonoBehaviour
    {
        private void Awake()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        private common.Screen CurrentTutorial => Singleton<NavigationTutorialScreen>.Instance;

        private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            if (to != ScreensEnum.TUTORIAL_SCREEN)
                return;

            if(!Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup)
            {
                StartCoroutine(ChaangeState());
                return;
            }
            CurrentTutorial.Minimized = false;
        }

        /// <summary>
        /// Waits until the end of the frame instead of opening the scene inside the state-change
        /// handler.
        /// </summary>
        private IEnumerator ChaangeState()
        {
            yield return new WaitForEndOfFrame();
            Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
        }
    }
}
