/*
 * Keeps the camera's image effects, quality settings, fog, sun shadows and the player's collider
 * height in step with the current viewer settings. Start subscribes a handler to each settings
 * event, adds a tone-mapping controller, then calls most handlers once with the current values so
 * the scene starts in the saved state. OnDestroy removes every one of those subscriptions. The
 * shadow and HDR-allowed handlers run only when their events fire. The anti-aliasing post effect
 * depends on two settings at once, so both the HDR and post-effects handlers go through one
 * refresh method that reads both.
 */
using aux;
using vim;
using UnityEngine;

[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(SSAOEffect))]
[RequireComponent(typeof(ToneMapping))]
[RequireComponent(typeof(SunShafts))]
[RequireComponent(typeof(EdgeDetectEffectNormals))]
[RequireComponent(typeof(AntialiasingAsPostEffect))]
public class EffectsService : MonoBehaviour
{
    [SerializeField]
    private CharacterController charController;

    [SerializeField]
    private KinematicController kinematicController;

    [SerializeField]
    private Transform cameraHead;

    Camera cameraComponent;
    SSAOEffect SSAOEffectComponent;
    SunShafts SunShaftsComponent;
    public EdgeDetectEffectNormals EdgeDetectEffectNormalsComponent;
    AntialiasingAsPostEffect AntialiasingAsPostEffectComponent;

    private void Awake()
    {
        // The required-component attributes above make these lookups find their components on a
        // normally built object; the handlers below use the fields without a null check, except
        // the SSAO one.
        cameraComponent = GetComponent<Camera>();
        SSAOEffectComponent = GetComponent<SSAOEffect>();
        SunShaftsComponent = GetComponent<SunShafts>();
        EdgeDetectEffectNormalsComponent = GetComponent<EdgeDetectEffectNormals>();
        AntialiasingAsPostEffectComponent = GetComponent<AntialiasingAsPostEffect>();
    }

    private void Start()
    {
        SettingsService.Instance.CurrentSettings.SSAOChanged += SSAOChangedHandler;
        SettingsService.Instance.CurrentSettings.HDRChanged += HDRChangedHandler;
        SettingsService.Instance.CurrentSettings.ArePostEffectsEnabled.OnChanged += PostEffectsEnabledChangedHandler;

        SettingsService.Instance.CurrentSettings.AntiAliasingChanged += AntiAliasingChangedHandler;

        SettingsService.Instance.CurrentSettings.SunShaftsChanged += SunShaftsChangedHandler;

        SettingsService.Instance.CurrentSettings.FogChanged += FogChangedHandler;

        SettingsService.Instance.CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged +=
            RealTimeShadowsFlagWasChangedHandler;

        SettingsService.Instance.CurrentSettings.FOVChanged += FOVChangedHandler;
        SettingsService.Instance.CurrentSettings.VisibilityDistanceChanged += VisibilityDistanceChangedHandler;
        SettingsService.Instance.CurrentSettings.CameraHeightChanged += CameraHeightChangedHandler;
        SettingsService.Instance.CurrentSettings.HDRAllowedChanged += HDRAllowedChangedHandler;

        // The controller is added at runtime and given this object's ToneMapping; without one,
        // only an error is logged and startup goes on.
        var toneMapping = GetComponent<ToneMapping>();
        if (toneMapping != null)
            gameObject.AddComponent<ToneMappingController>().Init(toneMapping);
        else
            Debug.LogError("toneMapping == null");

        // HDR also refreshes the anti-aliasing post effect, and that refresh reads the
        // post-effects flag, so the post-effects handler needs no separate call here.
        SSAOChangedHandler(SettingsService.Instance.CurrentSettings.SSAO);
        HDRChangedHandler(SettingsService.Instance.CurrentSettings.HDR);
        AntiAliasingChangedHandler(SettingsService.Instance.CurrentSettings.AntiAliasing);
        SunShaftsChangedHandler(SettingsService.Instance.CurrentSettings.SunShafts);
        FogChangedHandler(SettingsService.Instance.CurrentSettings.Fog);

        FOVChangedHandler(SettingsService.Instance.CurrentSettings.FOV);
        VisibilityDistanceChangedHandler(SettingsService.Instance.CurrentSettings.VisibilityDistance);
        CameraHeightChangedHandler(SettingsService.Instance.CurrentSettings.CameraHeight);
    }

    private void OnDestroy()
    {
        var settings = SettingsService.Instance.CurrentSettings;
        settings.SSAOChanged -= SSAOChangedHandler;
        settings.HDRChanged -= HDRChangedHandler;
        settings.ArePostEffectsEnabled.OnChanged -= PostEffectsEnabledChangedHandler;
        settings.AntiAliasingChanged -= AntiAliasingChangedHandler;
        settings.SunShaftsChanged -= SunShaftsChangedHandler;
        settings.FogChanged -= FogChangedHandler;
        settings.OnAreTotalRealtimeShadowsEnabledWasChanged -= RealTimeShadowsFlagWasChangedHandler;
        settings.FOVChanged -= FOVChangedHandler;
        settings.VisibilityDistanceChanged -= VisibilityDistanceChangedHandler;
        settings.CameraHeightChanged -= CameraHeightChangedHandler;
        settings.HDRAllowedChanged -= HDRAllowedChangedHandler;
    }

    private void PostEffectsEnabledChangedHandler(bool value)
    {
        RefreshAntialiasingPostEffect();
    }

    void SSAOChangedHandler(bool value)
    {
        if (SSAOEffectComponent != null)
        {
            SSAOEffectComponent.enabled = value;
        }
    }

    void HDRChangedHandler(bool value)
    {
        cameraComponent.allowHDR = value;
        RefreshAntialiasingPostEffect();
    }

    void RefreshAntialiasingPostEffect()
    {
        // On only when HDR and post effects are both on; both values come from settings rather
        // than a handler argument, so the result is the same whichever event triggered it.
        AntialiasingAsPostEffectComponent.enabled = SettingsService.Instance.CurrentSettings.HDR && SettingsService.Instance.CurrentSettings.ArePostEffectsEnabled.Value;
    }

    void HDRAllowedChangedHandler(bool value)
    {
        // The HDR-allowed flag takes the same path as the HDR setting and writes the passed value
        // to the camera's HDR flag.
        HDRChangedHandler(value);
    }

    void AntiAliasingChangedHandler(int value)
    {
        // While igloo mode is active, the global anti-aliasing level is left untouched and the new
        // value is dropped.
        if (Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive)
            return;
        QualitySettings.antiAliasing = value;
    }

    void SunShaftsChangedHandler(bool value)
    {
        // With VR forced, sun shafts stay off whatever the setting says.
        if (VRManager.VRForced)
        {
            SunShaftsComponent.enabled = false;
            return;
        }

        SunShaftsComponent.enabled = value;
    }

    void FogChangedHandler(bool value)
    {
        RenderSettings.fog = value;
    }

    private void RealTimeShadowsFlagWasChangedHandler(bool enabled)
    {
        var sun = UnityHelpers.Sun;
        if (sun == null)
            return; // the file has no sun in it

        // Enabled maps to soft shadows and disabled to none; hard shadows are never chosen here.
        sun.shadows = enabled ? LightShadows.Soft : LightShadows.None;
    }

    void FOVChangedHandler(float value)
    {
        // With VR forced the field of view is not written, so the camera keeps the value it
        // already has.
        if (VRManager.VRForced)
        {
            return;
        }

        cameraComponent.fieldOfView = value;
    }

    void VisibilityDistanceChangedHandler(float value)
    {
        // The visibility distance becomes the far clip plane, so geometry beyond it is not drawn.
        cameraComponent.farClipPlane = value;
    }

    void CameraHeightChangedHandler(float value)
    {
        float height = value;
        charController.height = height;
        kinematicController.height = height;

        // The head sits halfway up the part of the capsule above one radius: for height 1.8 and
        // radius 0.3, cameraY is (1.8 - 0.3) / 2 = 0.75.
        var cameraY = (height - kinematicController.radius) / 2f;
        // A height under twice the radius is only logged; the values are still applied.
        if (kinematicController.height < 2f * kinematicController.radius)
            Debug.LogError("this height is not supported:" + value);

        // Only Y is set from the height; X and Z are copied from the camera's own local position.
        cameraHead.localPosition = new Vector3(cameraComponent.transform.localPosition.x, cameraY, cameraComponent.transform.localPosition.z);
    }
}
