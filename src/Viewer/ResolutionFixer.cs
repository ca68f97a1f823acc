/*
 * On desktop platforms, polls the window state every 0.333 s through Worker. In windowed modes it
 * enforces a minimum size scaled by UI DPI, and in full-screen-window mode it matches the monitor
 * resolution. Each change runs as a DelayedResolutionChanger coroutine, whose handle in
 * resolutionChangerRoutine blocks new changes and size checks until it finishes. A repeated target
 * is retried only a limited number of times. When a check finds that the size or mode has changed,
 * it saves the state to PlayerPrefs and raises a ResolutionChange event.
 */
using UnityEngine;
using System.Collections;

public class ResolutionFixer : MonoBehaviour
{
    private const int unscaledMinWidth = 1024;
    private const int unscaledMinHeight = 768;

    public int MinWidth
    {
        // For example, a uiDPIScale of 1.5 gives 1024 * 1.5 = 1536; the fraction is truncated.
        get { return (int)(unscaledMinWidth * RetinaSupport.uiDPIScale); }
    }

    public int MinHeight
    {
        get { return (int) (unscaledMinHeight * RetinaSupport.uiDPIScale);}
    }

    private const string WidthInWindowedModeKey = "MainWindow.Size.Width";
    private const string HeightInWindowedModeKey = "MainWindow.Size.Height";
    private const string LastMainWindowScreenModeKey = "MainWindow.Size.ScreenMode";
    private const int totalNumberOfAttempt = 3;

    /// <summary>
    /// Counts repeated requests for the same target in ChangeResolution. It is reset to 1 by a new
    /// target, by OnEnable and by CheckIfSizeWasChanged.
    /// </summary>
    private int currentAttemptIndex = 1;

    /// <summary>
    /// The last target passed to ChangeResolution; ChangeWindowSize also uses its mode to decide
    /// whether the window was last windowed.
    /// </summary>
    private WindowState previousAttemptWindowState;

    /// <summary>
    /// The remembered windowed size, restored when leaving a non-windowed mode.
    /// </summary>
    private WindowState sizeInWindowedMode;
    private Resolution screenResolution;
    private Coroutine resolutionChangerRoutine;

    private void Start()
    {
        FullScreenMode defaultScreenMode = FullScreenMode.Windowed;

        // With VR forced, the unscaled 1024x768 windowed size is used; otherwise the sizes saved
        // by SaveWindowSizeAndState are used, falling back to the current screen size.
        sizeInWindowedMode.width = VRManager.VRForced? unscaledMinWidth: PlayerPrefs.GetInt(WidthInWindowedModeKey, Screen.width);
        sizeInWindowedMode.height = VRManager.VRForced ? unscaledMinHeight : PlayerPrefs.GetInt(HeightInWindowedModeKey, Screen.height);
        sizeInWindowedMode.screenMode = VRManager.VRForced? FullScreenMode.Windowed: defaultScreenMode;

        // WindowState is a struct, so both fields receive independent copies.
        previousWindowState = sizeInWindowedMode;
        previousAttemptWindowState = sizeInWindowedMode;

        IEnumerator coroutine = DelayedResolutionChanger(sizeInWindowedMode.width, sizeInWindowedMode.height, defaultScreenMode, false);
        // Storing the handle makes ChangeResolution and CheckIfSizeWasChanged wait until this
        // first change completes.
        resolutionChangerRoutine = StartCoroutine(coroutine);
    }

    private void OnEnable()
    {
        // On mobile platforms no Worker is started, so nothing is enforced there.
        if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return;
        }


        currentAttemptIndex = 1;
        // This is the target size for ActivateFullScreen until a windowed resize re-reads it.
        screenResolution = Screen.currentResolution;

        StartCoroutine(Worker());
    }

    private IEnumerator Loger()
    {
        while (IsActive)
        {
            yield return new WaitForSeconds(1);
            Debug.LogFormat("____________ window state: {0}x{1}, {2}", Screen.width, Screen.height, aux.PlatformHelper.WindowStateMode);
        }
    }

    private void OnDisable()
    {
        // Worker's loop checks this flag and ends on its next pass.
        IsActive = false;
    }

    public bool IsActive { get; private set; }

    private IEnumerator Worker()
    {
        IsActive = true;

        yield return new WaitForEndOfFrame();

        while (IsActive)
        {
            if (aux.PlatformHelper.WindowStateMode == FullScreenMode.FullScreenWindow)
            {
                // A false result means no change was started, either because the size already fits
                // or because the change was refused; only then is the current state compared for a
                // user-made change.
                if (!ActivateFullScreen())
                {
                    CheckIfSizeWasChanged();
                }
            }
            else
            {
                if (!ChangeWindowSize(aux.PlatformHelper.WindowStateMode))
                {
                    CheckIfSizeWasChanged();
                }
            }
            
            yield return new WaitForSeconds(0.333f);
        }
    }

    private bool ChangeResolution(int w, int h, FullScreenMode screenMode)
    {
        // Only one change may run at a time.
        if (resolutionChangerRoutine != null)
        {
            return false;
        }

        // A new target resets the count to 1 and runs. Repeating the same target raises the count
        // to 2 and then 3, and the call after that is refused. So a target runs at most three
        // times in a row until something resets the count.
        if (currentAttemptIndex >= totalNumberOfAttempt)
        {
            return false;
        }

        // This is decided from the previous attempt, before it is overwritten below.
        bool makeFakeCall = previousAttemptWindowState.screenMode == FullScreenMode.Windowed;

        if (previousAttemptWindowState.width != w || previousAttemptWindowState.height != h || previousAttemptWindowState.screenMode != screenMode)
        {
            previousAttemptWindowState.width = w;
            previousAttemptWindowState.height = h;
            previousAttemptWindowState.screenMode = screenMode;

            currentAttemptIndex = 1;
        }
        else
        {
            ++currentAttemptIndex;
        }

        IEnumerator coroutine = DelayedResolutionChanger(w, h, screenMode, makeFakeCall);
        resolutionChangerRoutine = StartCoroutine(coroutine);

        return true;
    }

    private IEnumerator DelayedResolutionChanger(int w, int h, FullScreenMode screenMode, bool makeFakeCall)
    {
        if (makeFakeCall)
        {
            // When leaving a windowed attempt, the window is first switched to full-screen-window
            // at the target size, one frame before the real call.
            Screen.SetResolution(w, h, FullScreenMode.FullScreenWindow);
            yield return null;
        }

        // On the Windows player, a maximized window is not requested through SetResolution; the
        // MaximizeWindow call below handles it instead.
        if (Application.platform != RuntimePlatform.WindowsPlayer || screenMode != FullScreenMode.MaximizedWindow)
        {
            Screen.SetResolution(w, h, screenMode);
        }

        yield return null;
        
        if (!VRManager.VRForced && ( screenMode == FullScreenMode.MaximizedWindow))
        {
            aux.PlatformHelper.MaximizeWindow();
        }

        yield return null;

        // Clearing the handle after the last frame wait re-enables changes and size checks.
        resolutionChangerRoutine = null;
    }

    private bool ChangeWindowSize(FullScreenMode screenMode)
    {
        bool isSizeOk = Screen.width >= MinWidth && Screen.height >= MinHeight;
        // A window that is already windowed and large enough is left alone.
        if (previousAttemptWindowState.screenMode == FullScreenMode.Windowed && isSizeOk)
        {
            return false;
        }

        // When coming from a non-windowed attempt, the remembered windowed size is restored;
        // otherwise the current size is kept and only raised to the minimum.
        int w = previousAttemptWindowState.screenMode != FullScreenMode.Windowed ? sizeInWindowedMode.width: Screen.width;
        int h = previousAttemptWindowState.screenMode != FullScreenMode.Windowed ? sizeInWindowedMode.height : Screen.height;

        if (!Application.isEditor)
        {
            // For example, with MinWidth 1536 and a 1200-wide window, w becomes 1536. The editor
            // is exempt from this clamp.
            w = Mathf.Max(MinWidth, w);
            h = Mathf.Max(MinHeight, h);
        }

        return ChangeResolution(w, h, screenMode);
    }

    private bool ActivateFullScreen()
    {
        // With VR forced, the target equals the current size, so the check below always returns
        // false and no change is made.
        int w = VRManager.VRForced ? Screen.width : screenResolution.width;
        int h = VRManager.VRForced ? Screen.height : screenResolution.height;
        if (Screen.width == w && Screen.height == h)
        {
            return false;
        }
                    
        return ChangeResolution( w, h , FullScreenMode.FullScreenWindow);
    }

    private WindowState previousWindowState;

    private void CheckIfSizeWasChanged()
    {
        if (resolutionChangerRoutine != null)
        {
            return;
        }

        // The comparison is with the last observed state, not with the last attempted one.
        if(previousWindowState.width == Screen.width && previousWindowState.height == Screen.height && previousWindowState.screenMode == aux.PlatformHelper.WindowStateMode)
        {
            return;
        }

        // The old state is copied so the condition below and the log can still see it.
        WindowState tmp = previousWindowState;
        previousWindowState.width = Screen.width;
        previousWindowState.height = Screen.height;
        previousWindowState.screenMode = aux.PlatformHelper.WindowStateMode;

        // still in windowed mode so window size may be changed by user
        if (aux.PlatformHelper.WindowStateMode == FullScreenMode.Windowed && tmp.screenMode == FullScreenMode.Windowed)
        {
            sizeInWindowedMode = previousWindowState;
            // The monitor resolution is re-read as well, so a later full-screen switch targets the
            // current display.
            screenResolution = Screen.currentResolution;
        }

        Debug.LogFormat("____________ window size was changed: {0} => {1}", tmp, previousWindowState);

        currentAttemptIndex = 1; // its user action, so reset current attempt index
        // The next ChangeWindowSize call then treats the user's state as the last attempt.
        previousAttemptWindowState = previousWindowState;

        SaveWindowSizeAndState();

        // The event is raised synchronously, after the state has been saved.
        Events.CallSync(new ResolutionChange());
    }

    private struct WindowState
    {
        public int width;
        public int height;
        public FullScreenMode screenMode;

        public override string ToString()
        {
            return string.Format("size: {0}x{1}, mode: {2}", width, height, screenMode);
        }
    }

    private void SaveWindowSizeAndState()
    {
        // The mode is always saved, but the size only in windowed mode, so full-screen dimensions
        // never overwrite the saved windowed size.
        PlayerPrefs.SetInt(LastMainWindowScreenModeKey, (int)aux.PlatformHelper.WindowStateMode);
        if (aux.PlatformHelper.WindowStateMode == FullScreenMode.Windowed)
        {
            PlayerPrefs.SetInt(WidthInWindowedModeKey, Screen.width);
            PlayerPrefs.SetInt(HeightInWindowedModeKey, Screen.height);
        }
    }
}
