/*
 * Renders the 3D camera into an off-screen texture sized from the chosen render resolution, then
 * lets a separate composition camera copy that texture to the screen. The Source property owns the
 * texture: assigning it releases the old one and points the 3D camera at the new one, and null
 * sends the 3D camera back to the screen. Resources are created late, at the end of a frame or
 * from LateUpdate, and rebuilt when the render-resolution setting or the screen resolution
 * changes. The composition camera is on only while the 3D camera is on, the component is active
 * and a texture exists.
 */
using aux;
using settings;
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public sealed class RenderTo1024x768 : MonoBehaviour
{
    public static RenderTo1024x768 Instance => Singleton<RenderTo1024x768>.Instance;

    public static void Activate()
    {
        // Enabling runs OnEnable, which subscribes to resolution changes and schedules the texture
        // creation.
        Instance.enabled = true;
    }

    public bool IsActive => enabled && IsSupported;

    /// <summary>
    /// Supported only when VR is not forced and the platform supports image effects.
    /// </summary>
    public bool IsSupported => !VRManager.VRForced && SystemInfo.supportsImageEffects;

    private RenderTexture _source;
    private RenderTexture Source
    {
        get
        {
            return _source;
        }
        set
        {
            // Assigning the same texture again does nothing, so a texture that FindOutRT reuses is
            // not released while in use.
            if (_source == value)
                return;

            if (_source != null)
                TextureHelper.ReleaseRenderTexture(_source);

            _source = value;
            UnityHelpers.Camera3d.targetTexture = _source;
            Debug.LogFormat("___________________\ncamera3d changed render target: {0}", _source != null ? ""+_source : "null");
        
        }
    }

    Camera composionCamera;

    void Awake()
    {
        composionCamera = GetComponent<Camera>();
        // Starts off; LateUpdate turns it on once a source texture is ready.
        composionCamera.enabled = false;
        Debug.LogFormat("*********************************\n initialize RenderTo1024x768, enabled: {0}, IsSupported: {1} (supportsImageEffects: {2}), UI Screen: {3}x{4}", 
            enabled, IsSupported, SystemInfo.supportsImageEffects, UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
    }

    void InitializeResources()
    {
        if (Singleton<SettingsService>.Instance != null)
            InitializeResources(Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution);
    }

    void InitializeResources(RenderResolutionEnum resolutionType)
    {
        ResolutionTypeInternal = resolutionType;
        Source = FindOutRT(ResolutionTypeInternal);
    }

    private RenderTexture FindOutRT(RenderResolutionEnum resolutionType)
    {
        // Off and None mean no off-screen texture, so the 3D camera renders straight to the
        // screen.
        if (resolutionType == RenderResolutionEnum.Off || resolutionType == RenderResolutionEnum.None)
            return null;

        int width = UnityHelpers.NativeScreenWidth;
        int height = UnityHelpers.NativeScreenHeight;

        // Only the width is scaled and the height follows the aspect ratio: 1920x1080 gives ratio
        // 0.5625, so DownScale2x yields 960x540 and DownScale4x 480x270, while Native keeps the
        // full screen size.
        float ratio = (float) height / width;

        if (resolutionType == RenderResolutionEnum.DownScale2x)
            width = Mathf.RoundToInt(width * .5f);
        else if (resolutionType == RenderResolutionEnum.DownScale4x)
            width = Mathf.RoundToInt(width * .25f);

        if (width != UnityHelpers.NativeScreenWidth)
            height = Mathf.RoundToInt(width * ratio);

        // A source of the right size is returned as it is; the setter then sees the same object
        // and keeps it.
        if (Source != null && Source.width == width && Source.height == height)
            return Source; // reuse;

        return TextureHelper.GetRenderTexture(
            "RenderTo1024x768", 
            true, 
            width, 
            height);
    }

    System.Collections.IEnumerator LateInitialization()
    {
        // Creation is deferred to the end of the current frame, after its rendering.
        yield return new WaitForEndOfFrame();
        InitializeResources();
    }

    void Release()
    {
        if (Source != null)
        {
            Source = null;
        }

        composionCamera.enabled = false;
    }

    void OnEnable()
    {
        Events.Subscribe<ResolutionChange>(OnResolutionWasChangedHandler);
        if (SettingsService.Instance != null)
            SettingsService.Instance.CurrentSettings.OnRenderResolutionWasChanged += OnRenderResolutionWasChangedHandler;

        if (!IsSupported)
        {
            Debug.LogFormat("______________________ deactivate render to small RT, it isn't supported _____________________");
            enabled = false;
            return;
        }

        // In edit mode no texture is created; the component only keeps its subscriptions.
        if (!Application.isPlaying)
        {
            return;
        }

        if (Source == null)
        {
            StartCoroutine(LateInitialization());
        }
    }

    void OnDisable()
    {
        Events.Unsubscribe<ResolutionChange>(OnResolutionWasChangedHandler);
        if (SettingsService.Instance != null)
            SettingsService.Instance.CurrentSettings.OnRenderResolutionWasChanged -= OnRenderResolutionWasChangedHandler;
        Release();
    }

    void OnDestoy()
    {
        Release();
    }

    void OnRenderImage(RenderTexture original, RenderTexture destination)
    {
        // The incoming image is ignored; the output is the 3D camera's off-screen texture.
        Graphics.Blit(Source, destination);
    }

    void LateUpdate()
    {
        // Retried each frame while no texture exists, which includes settings that produce none.
        if (Application.isPlaying && Source == null)
        {
            InitializeResources();
        }

        if (UnityHelpers.Camera3d != null)
            composionCamera.enabled = UnityHelpers.Camera3d.enabled && IsActive && Source != null;
           

        // Keypad resolution stepping is available only in debug builds and the editor.
        if (Debug.isDebugBuild || Application.isEditor)
        {
            ChangeResolution();
        }
    }

    void ChangeResolution()
    {
        if (Input.GetKeyDown(KeyCode.KeypadPlus))
        {
            IncreaseResolutionType();
        }

        if (Input.GetKeyDown(KeyCode.KeypadMinus))
        {
            DecreaseResolutionType();
        }
    }

    /// <summary>
    /// The resolution in use, which can differ from the saved setting after keypad stepping.
    /// </summary>
    RenderResolutionEnum ResolutionTypeInternal { get; set; }

    void IncreaseResolutionType()
    {
        RenderResolutionEnum value = ResolutionTypeInternal;
        // Steps up from DownScale4x to DownScale2x to Native; None also goes to DownScale2x, and
        // other values stay as they are.
        switch (value)
        {
            case RenderResolutionEnum.DownScale2x:
                value = RenderResolutionEnum.Native;
                break;
            case RenderResolutionEnum.None:
            case RenderResolutionEnum.DownScale4x:
                value = RenderResolutionEnum.DownScale2x;
                break;
        }
        InitializeResources(value);
    }

    void DecreaseResolutionType()
    {
        RenderResolutionEnum value = ResolutionTypeInternal;
        // Steps down from Native to DownScale2x to DownScale4x; other values are kept.
        switch (value)
        {
            case RenderResolutionEnum.Native:
                value = RenderResolutionEnum.DownScale2x;
                break;
            case RenderResolutionEnum.DownScale2x:
                value = RenderResolutionEnum.DownScale4x;
                break;
        }
        InitializeResources(value);
    }

    void OnRenderResolutionWasChangedHandler(RenderResolutionEnum renderResolution)
    {
        // Ignored in edit mode or while inactive, so no texture is built then.
        if (!Application.isPlaying || !IsActive)
            return;

        Debug.LogFormat(" ****************** reinit render for: {0}", renderResolution);
        InitializeResources(renderResolution);
    }

    void OnResolutionWasChangedHandler(ResolutionChange e)
    {
        if (!Application.isPlaying || !IsActive)
            return;

        // After a screen size change the texture is rebuilt with the saved setting, or with the
        // resolution in use when no settings service exists.
        RenderResolutionEnum resolutionType = Singleton<SettingsService>.Instance != null 
            ? Singleton<SettingsService>.Instance.CurrentSettings.RenderResolution 
            : ResolutionTypeInternal;
        Debug.LogFormat(" ****************** reinit render for: {0}", resolutionType);
        InitializeResources(resolutionType);
    }
}
