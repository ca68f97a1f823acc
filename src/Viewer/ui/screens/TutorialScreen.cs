/*
 * Base for tutorial screens. It forwards each show or hide to OnVisibleHasBeenChanged, and hides
 * the screen with the middle animation when the feature state leaves TUTORIAL_SCREEN.
 */
using application.logic;
using aux;
using settings;
using UnityEngine;

namespace ui.screens
{
    public abstract class TutorialScreen : common.Screen
    {
        protected abstract void OnVisibleHasBeenChanged(bool minimized);

        protected override void Start()
        {
            base.Start();
            OriginalStateChanged += OnVisibleHasBeenChanged;
        }

        protected override bool HideInOriginalState => true;
  
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;
            AnimationType = from == ScreensEnum.TUTORIAL_SCREEN ? common.Screen.AnimationEnum.OnMiddle : common.Screen.AnimationEnum.NoAnimation;
            if (from == ScreensEnum.TUTORIAL_SCREEN)
                Minimized = true;
        }
    }
}
