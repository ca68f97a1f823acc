/*
 * Turns on XR only when a force flag for Oculus or Vive is on the command line; each flag is read
 * once and cached in static fields. Awake enables XR, input and the VR UI, and subscribes to GUI
 * visibility events. Start sets the navigation mode, render scale and statistics, then starts
 * TryActivateVR, which retries loading the device. At runtime it chooses the raycast source from
 * VR GUI visibility and controller presence, and moves rendering of the VRControllers layer
 * between cameras. Its static helpers map 2D screen positions through the VR UI transform so
 * rectangle tests work in VR.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using System;
using UnityEngine.XR;
using UnityEngine.EventSystems;
using aux;
using settings;
using vim;
public class VRManager : MonoBehaviour
{
    public static VRManager Instance { get { return aux.Singleton<VRManager>.Instance; } }
    public static string oculusFlag = "-force-oculus";
    public static string viveFlag = "-force-htcvive";

    /// <summary>
    /// Numbering starts at 1; the values are only compared for equality.
    /// </summary>
    enum RaycastMode
    {
        VRGUI_CURSOR = 1,
        CENTER_SCREEN_RETICLE,
        VIVE_CONTROLLER,
        OCULUS_TOUCH_CONTROLLER
    }
    static bool thisRemoved = false;

    [SerializeField]
    private Canvas reticleCanvas;
    [SerializeField]
    private ViveControllersInput viveControllersInput;
    [SerializeField]
    private OculusControllersInput oculusControllersInput;
    [SerializeField]
    private ViewerVRGUI vrGUI;
    [SerializeField]
    Camera vriGUICamera;
    [SerializeField]
    Camera overlayControllersCamera;
    [SerializeField]
    Camera vrUI5Camera;
    public GameObject uiHolder;
    [SerializeField]
    OVRInputModule _OVRInputModule;
    private RaycastMode currentRaycastMode = RaycastMode.VRGUI_CURSOR;

    public bool forceOculusInEditor = false;
    public bool forceViveInEditor = false;

    /// <summary>
    /// Compared with XRSettings.loadedDeviceName and passed to LoadDeviceByName.
    /// </summary>
    const string oculusString = "Oculus";
    const string viveString = "OpenVR";

    void Awake()
    {
        // Starts with the overlay camera, which ChangeVRControllserCamera then compares against
        // and moves the controller layer from.
        currentVRControllserCamera = overlayControllersCamera;

        // Without a force flag, the OVR input module and XR stay disabled and none of the VR event
        // hooks are added.
        _OVRInputModule.enabled = VRForced;
        _OVRInputModule.useOnlyOVRInput = true;

        XRSettings.enabled = VRForced;
        if (VRForced)
        {
            uiHolder.SetActive(true);
            Singleton<RoomsInScene5>.Instance.gameObject.SetActive(true);
            vrGUI.OnVRGUIVisibilityChanged += OnVRGUIVisibilityChanged;
            // These GUI, issue tracker and tooltip events all recompute the right pad function.
            Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += (v) => { UpdateControllersRightPadFunction(); };
            Singleton<VRGUI>.Instance.OnVRGUIVisibilityChanged += (v) => { UpdateControllersRightPadFunction(); };
            ToolTip.Instance.ObjectInfoStateChanged += (v) => { UpdateControllersRightPadFunction(); };
        }
    }

    // Use this for initialization
    void Start()
    {
        if (VRForced)
        {
            SetGameNavMode();
        }

        if (SteamVRActive)
        {
            Debug.LogWarning("HTCVive Active");
        }

        if (OculusVRActive)
        {
            Debug.LogWarning("Oculus Active");
        }

        if (VRForced)
        {
            SetRenderScalyByQuality();
            Singleton<SettingsService>.Instance.CurrentSettings.OverallQualityChanged += (QualityLevel obj) =>
            {
                SetRenderScalyByQuality();
            };
        }

        if (VRForced)
        {
            if (OculusVRForced)
                Statistics.AddStat(StatActionType.UseVROculus);
            else if (SteamVRForced)
                Statistics.AddStat(StatActionType.UseVRSteam);
        }

        if(VRForced)
            StartCoroutine(TryActivateVR());
        

        overlayControllersCamera.gameObject.SetActive(VRForced);
        vrUI5Camera.gameObject.SetActive(VRForced);
        vriGUICamera.gameObject.SetActive(VRForced);

    }

    /// <summary>
    /// Vive takes precedence when both flags are passed. Returns null without a flag, so callers
    /// must check, as UpdateControllersRightPadFunction does.
    /// </summary>
    public BaseVRControllersInput Controllers
    {
        get
        {
            if (SteamVRForced)
                return viveControllersInput;
            if (OculusVRForced)
                return oculusControllersInput;
            return null;
        }
    }

    public static bool VRForced 
    {
        get 
        {
            return OculusVRForced || SteamVRForced;
        }
    }

    static bool _steamVRSet = false;
    static bool _steamVRForcePassed = false;
    
    /// <summary>
    /// The command line is scanned on first access only; later reads return the cached result.
    /// </summary>
    public static bool SteamVRForced
    {
        get 
        {
            if(!_steamVRSet)
            {
                _steamVRForcePassed = TypeHelper.HasCommandLineArg(viveFlag);
                _steamVRSet = true;
            }
            return _steamVRForcePassed;
        }
    }

     static bool _oculusSet = false;
    static bool _oculusForcePassed = false;
    public static bool OculusVRForced
    {
        get
        {
            if (!_oculusSet)
            {
                _oculusForcePassed = TypeHelper.HasCommandLineArg(oculusFlag);
                _oculusSet = true;
            }
            return _oculusForcePassed;
        }
    }

    static bool VRActive
    {
        get
        {
            return SteamVRActive || OculusVRActive;
        }
    }

    /// <summary>
    /// "Active" means XR is enabled with that device loaded, while "Forced" only means the flag was
    /// passed. TryActivateVR loops while the two differ.
    /// </summary>
    public static bool SteamVRActive
    {
        get
        {
            return XRSettings.enabled && XRSettings.loadedDeviceName == viveString;
        }
    }
    
    public static bool OculusVRActive
    {
        get
        {
            return XRSettings.enabled && XRSettings.loadedDeviceName == oculusString;
        }
    }

    /// <summary>
    /// Clears the XR device and hides the VR UI holder and RoomsInScene5.
    /// </summary>
    void DisableVR()
    {
        XRSettings.enabled = false;
        XRSettings.LoadDeviceByName(string.Empty);
        uiHolder.SetActive(false);
        Singleton<RoomsInScene5>.Instance.gameObject.SetActive(false);
    }

    private void SetGameNavMode()
    {
        // WalkThrough is kept; any other navigation mode is switched to Game.
        if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode != settings.NavigationModeEnum.WalkThrough)
        {
            Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = settings.NavigationModeEnum.Game;
        }
    }

    /// <summary>
    /// Picks the ray by mode. The cursor mode casts from the camera through the cursor's world
    /// position, controller modes use the controller's ray, and reticle mode uses the camera's
    /// forward direction. Without a 3D camera it returns a default Ray.
    /// </summary>
    public Ray RayCast()
    {
        var cam = UnityHelpers.Camera3d;
        if (cam == null) return new Ray();

        if (currentRaycastMode == RaycastMode.VRGUI_CURSOR)
        {
            Vector3 cursorPos3D = vrGUI.GetCursorPosition();
            Vector3 screenWorldPos = cam.WorldToScreenPoint(cursorPos3D);
            Vector3 screenPos = Vector3.one;
            screenPos.x = screenWorldPos.x;
            screenPos.y = screenWorldPos.y;
            return new Ray(cam.transform.position, cursorPos3D - cam.transform.position);
        }
        else if (currentRaycastMode == RaycastMode.VIVE_CONTROLLER)
        {
            return viveControllersInput.GetRayFromController();
        }
        else if (currentRaycastMode == RaycastMode.OCULUS_TOUCH_CONTROLLER)
        {
            return oculusControllersInput.GetRayFromController();
        }

        return new Ray(cam.transform.position, cam.transform.forward);
    }

    /// <summary>
    /// Priority runs visible VR GUI, then Vive controller, then Oculus controller, then the centre
    /// reticle. Only the chosen mode gets its reticle or controller raycast enabled.
    /// </summary>
    public void RefreshRaycastMode()
    {
        if (VRGUI.IsGUIVisible())
        {
            currentRaycastMode = RaycastMode.VRGUI_CURSOR;
        }
        else if (SteamVRForced && viveControllersInput.IsRaycastControllerPresent())
        {
            currentRaycastMode = RaycastMode.VIVE_CONTROLLER;
        }
        else if (OculusVRForced && oculusControllersInput.IsRaycastControllerPresent())
        {
            currentRaycastMode = RaycastMode.OCULUS_TOUCH_CONTROLLER;
        }
        else
        {
            currentRaycastMode = RaycastMode.CENTER_SCREEN_RETICLE;
        }
        

            reticleCanvas.gameObject.SetActive(currentRaycastMode == RaycastMode.CENTER_SCREEN_RETICLE);
        viveControllersInput.ToggleRaycast(currentRaycastMode == RaycastMode.VIVE_CONTROLLER);
        oculusControllersInput.ToggleRaycast(currentRaycastMode == RaycastMode.OCULUS_TOUCH_CONTROLLER);
    }

    /// <summary>
    /// In VR the 3D camera is used with the projected point; outside VR a null camera is passed
    /// with the raw position.
    /// </summary>
    public static bool RectangleContainsScreenPoint(RectTransform rtr, Vector2 screenPos)
    {
        Camera cam = null;
      
        if(VRForced)
        {
            cam = UnityHelpers.Camera3d;
        }

        Vector2 newPos = TransformScreenPos2d(screenPos);

        return RectTransformUtility.RectangleContainsScreenPoint(rtr, newPos, cam);
    }

    public static void ScreenPointToLocalPointInRectangle(RectTransform rtr, Vector2 screenPos, out Vector2 pos)
    {
        Camera cam = null;
    
        if (VRForced)
        {
            cam = UnityHelpers.Camera3d;
        }

        Vector2 newPos = TransformScreenPos2d(screenPos);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rtr, newPos, cam, out pos);
    }

    public static Vector2 mousePosition
    {
        get
        {
            return TransformScreenPos2d(Input.mousePosition);
        }
    }

    /// <summary>
    /// In VR the point goes through VR_UI5Transform into world space, then is projected back to
    /// screen coordinates by the 3D camera; the z component is dropped. Outside VR the point is
    /// returned unchanged.
    /// </summary>
    public static Vector2 TransformScreenPos2d(Vector2 screenPos)
    {
        if (VRForced)
        {
            Vector3 newPos = Singleton<VR_UI5Transform>.Instance.TransformScreenPos3d(screenPos);
            return UnityHelpers.Camera3d.WorldToScreenPoint(newPos);
        }
        else
            return screenPos;
    }

    [System.NonSerialized]
    Camera currentVRControllserCamera;

    /// <summary>
    /// Moves VRControllers layer visibility to the new camera. It reads whether the old camera's
    /// mask includes the layer, clears the layer there, then applies the same state to the new
    /// camera.
    /// </summary>
    void ChangeVRControllserCamera(Camera camera)
    {
        if (currentVRControllserCamera == camera)
        {
            return;
        }

        // Equal cameras, including both null, already returned above; this rejects a switch where
        // only one side is null.
        if (currentVRControllserCamera == null || camera == null)
        {
            Debug.LogError("controllers camera should not be null");
            return;
        }

        int vrControllerLayerMask = (1 << UnityEngine.LayerMask.NameToLayer("VRControllers"));
        bool currentVisibility = ((currentVRControllserCamera.cullingMask & vrControllerLayerMask) != 0);
        ToggleControllersVisible(false);
        currentVRControllserCamera = camera;
        ToggleControllersVisible(currentVisibility);
    }

    void ToggleControllersVisible(bool visible)
    {
        if (currentVRControllserCamera != null)
        {
            int vrControllerLayerMask = (1 << UnityEngine.LayerMask.NameToLayer("VRControllers"));
            if (visible)
                currentVRControllserCamera.cullingMask |= vrControllerLayerMask;
            else
                currentVRControllserCamera.cullingMask &= ~vrControllerLayerMask;
        }
    }

    public void ToggleControllersOnScreenshot(bool visible)
    {
        ToggleControllersVisible(visible);
    }

    public Camera GetUI5Camera()
    {
        return vrUI5Camera;
    }

    /// <summary>
    /// The state is true only when the VR GUI is visible and either the tooltip or the issue
    /// tracker is showing.
    /// </summary>
    void UpdateControllersRightPadFunction()
    {
        bool state = VRGUI.IsGUIVisible() && (ToolTip.Instance.IsActive || Singleton<IssueTrackerScreen>.Instance.Visible);
        if (Controllers != null)
            Controllers.UpdateRightPadFunction(state);
    }


    void Update()
    {
        // Oculus input state is polled every frame, and only in Oculus mode.
        if(OculusVRForced)
            OVRInput.Update();
    }

    void OnVRGUIVisibilityChanged(bool visible)
    {
        // With the GUI visible, the overlay camera draws the controllers; otherwise the main 3D
        // camera does.
        ChangeVRControllserCamera(visible ? overlayControllersCamera : UnityHelpers.Camera3d);
        RefreshRaycastMode();
    }

    /// <summary>
    /// Fastest and Fast give 0.8, Beautiful and Fantastic give 1.5, and Good or any other level
    /// gives 1.0. Start calls it once and again on every quality change.
    /// </summary>
    void SetRenderScalyByQuality()
    {
        QualityLevel level = Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality;
        switch(level)
        {
            case QualityLevel.Fastest:
            case QualityLevel.Fast:
            {
                XRSettings.eyeTextureResolutionScale = 0.8f;
                break;
            }
            case QualityLevel.Beautiful:
            case QualityLevel.Fantastic:
            {
                XRSettings.eyeTextureResolutionScale = 1.5f;
                break;
            }
            case QualityLevel.Good:
            default:
            {
                XRSettings.eyeTextureResolutionScale = 1.0f;
                break;
            }
        }
    }
        
    /// <summary>
    /// Waits one frame and then one second, then makes up to 7 attempts. Each attempt loads the
    /// device, waits 1.5 s, enables XR and, for Vive, SteamVR rendering, then waits 0.5 s. At most
    /// this is about 1 + 7 × 2 = 15 s. The VR GUI is repositioned afterwards whether or not
    /// activation succeeded.
    /// </summary>
    IEnumerator TryActivateVR()
    {
        yield return null;


        int tries = 7;

        yield return new WaitForSeconds(1);

        while (VRForced && !VRActive && tries > 0)
        {
            Debug.Log("VR Activate");
            if(SteamVRForced)
            {
                UnityEngine.XR.XRSettings.LoadDeviceByName(viveString);
            }
            else if(OculusVRForced)
            {
                UnityEngine.XR.XRSettings.LoadDeviceByName(oculusString);
            }

            yield return new WaitForSeconds(1.5f);
            UnityEngine.XR.XRSettings.enabled = true;
            if (SteamVRForced)
            {
                SteamVR.enabled = true;
                SteamVR_Render.instance.enabled = true;
                Debug.Log("SteamVR  " + SteamVR.enabled);
                Debug.Log("SteamVR_Render  " + SteamVR_Render.instance.enabled);
            }
            Debug.Log("VR loadedDeviceName " + UnityEngine.XR.XRSettings.loadedDeviceName);
            Debug.Log("VR " + UnityEngine.XR.XRSettings.enabled);
            Debug.Log("VR Device " + UnityEngine.XR.XRDevice.isPresent + " " + UnityEngine.XR.XRDevice.model);
            yield return new WaitForSeconds(0.5f);


            --tries;
        }

        Singleton<VRGUI>.Instance.RefreshGUIPositionIn(0.5f);
    }

    void OnDisable()
    {
        thisRemoved = true;
    }
}
