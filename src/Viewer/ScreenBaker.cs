/*
 * Takes screenshots with the viewer's overlays hidden. Each entry point calls
 * ToggleViewOnScreenshot(false), starts an asynchronous bake, and in the completion callback
 * restores the overlays before handing the texture to onFinish. In forced VR mode the whole screen
 * is baked through MarkerScreenshot's coroutine with the iGUI root disabled, whatever rect was
 * requested.
 */
using System;
using aux;
using iGUI;
using UnityEngine;

public class ScreenBaker : MonoBehaviour
{
    public void CreateGUIScreenShot(Action<Texture2D> onFinish)
    {
        var screenshot = TextureHelper.CreateEmpty("CreateGUIScreenShot", Screen.width, Screen.height, TextureFormat.RGB24);

        Action onBakeFinish = () =>
        {
            ToggleViewOnScreenshot(true);
            if (onFinish != null) onFinish(screenshot);
        };

        var guiRect2Bake = new Rect(0, 0, Screen.width, Screen.height);

        ToggleViewOnScreenshot(false);
        StartCoroutine(MarkerScreenshot.BakeRect(screenshot, guiRect2Bake, onBakeFinish));
    }

    public void CreateScreenShot(Action<Texture2D> onFinish) { CreateScreenShot(new Rect(), onFinish); }

    public void CreateScreenShot(Rect guiRect2Bake, Action<Texture2D> onFinish)
    {
        ToggleViewOnScreenshot(false);

        var onBakeFinish = new Action<Texture2D>(screenshot =>
        {
            ToggleViewOnScreenshot(true);
            if (onFinish != null) onFinish(screenshot);
        });
        
        if (VRManager.VRForced)
        {
            var guiRect = new Rect(0, 0, Screen.width, Screen.height);
            var screenshot = TextureHelper.CreateEmpty("CreateScreenShot VR", Screen.width, Screen.height, TextureFormat.RGB24);

            iGUIRoot.instance.setEnabled(false);

            Action onBakeFinishVR = () =>
            {
                onBakeFinish(screenshot);
                Singleton<VRGUI>.Instance.ShowGuiIfItsHidden(false);
            };

            Singleton<MarkerScreenshot>.Instance.StartCoroutine(MarkerScreenshot.BakeRect(screenshot, guiRect, onBakeFinishVR));

            return;
        }
        
        MarkerScreenshot.Take(onBakeFinish, guiRect2Bake);
    }


    /// <summary>
    /// false hides the igloo crosshair, the VR UI and controllers, and the markers; true brings
    /// them back. The main bottom toolbar is only hidden here and is not re-shown by this method,
    /// while the top toolbar's forced hiding is lifted.
    /// </summary>
    void ToggleViewOnScreenshot(bool finishedScreenshot)
    {
        var iglooControllerBridge = Singleton<ViewerIglooControllerBridge>.Instance;
        if (iglooControllerBridge.iglooModeIsActive)
        {
            iglooControllerBridge.ToggleCrosshair(finishedScreenshot);
        }

        if (VRManager.VRForced)
        {
            Singleton<VRManager>.Instance.uiHolder.SetActive(finishedScreenshot);
            Singleton<VRManager>.Instance.ToggleControllersOnScreenshot(finishedScreenshot);
        }
        
        Singleton<Markers2>.Instance.ToogleMarkersForScreenShot(!finishedScreenshot);

        if (!finishedScreenshot) Singleton<MainBottomToolbar>.Instance.Visible = false;

        Singleton<SuperTopToolbar>.Instance.forceHideOnScreenShot = !finishedScreenshot;
    }
}
