/*
 * Keeps the defaults and the live settings, and persists the live settings. Awake builds
 * DefaultSettings, loads CurrentSettings from storage and syncs its quality level with Unity, then
 * hooks change events so that most of them save the whole CurrentSettings object. The Reset
 * methods copy groups of values from DefaultSettings into CurrentSettings. Awake also keeps the
 * squared clash visibility threshold in step with its distance and refreshes shadow and
 * double-sided material settings when the project or editor settings change.
 */
using UnityEngine;
using aux;
using settings;

public class SettingsService : MonoBehaviour
{
    public Camera[] cameras;


    public static SettingsService Instance
    {
        get
        {
            return Singleton<SettingsService>.Instance;
        }
    }

    /// <summary>
    /// Assigned only in Awake and null before it runs, so every Reset method depends on Awake
    /// having run first.
    /// </summary>
    public Paramerters DefaultSettings { get; private set; }

    /// <summary>
    /// The language is not copied from DefaultSettings, which holds English. It is taken from the
    /// system language instead. Wrapped settings are reset through their Value property.
    /// </summary>
    public void ResetGeneral()
    {
        CurrentSettings.CurrentLanguage = Platform.SystemLanguage2SupportedLanguage();
        CurrentSettings.Units = DefaultSettings.Units;
        CurrentSettings.SlopeUnits = DefaultSettings.SlopeUnits;
        CurrentSettings.UIScale = DefaultSettings.UIScale;
        CurrentSettings.IsSpellCheckerActive.Value = DefaultSettings.IsSpellCheckerActive.Value;
        CurrentSettings.SpellCheckerLanguage.Value = DefaultSettings.SpellCheckerLanguage.Value;
        CurrentSettings.IsRTLEnabled = DefaultSettings.IsRTLEnabled;
        CurrentSettings.IsAutoUpdateEnabled.Value = DefaultSettings.IsAutoUpdateEnabled.Value;
    }

    /// <summary>
    /// Copies every navigation, mouse and keyboard default, including the handedness setting.
    /// </summary>
    public void ResetInput()
    {
        CurrentSettings.NavigationMode = DefaultSettings.NavigationMode;
        CurrentSettings.Navigation3dConnexionMode = DefaultSettings.Navigation3dConnexionMode;
        CurrentSettings.MouseInertia = DefaultSettings.MouseInertia;
        CurrentSettings.MouseSensitivity = DefaultSettings.MouseSensitivity;
        CurrentSettings.KeyboardSensitivity = DefaultSettings.KeyboardSensitivity;
        CurrentSettings.MouseInvertionVertical = DefaultSettings.MouseInvertionVertical;
        CurrentSettings.MouseInvertionHorizontal = DefaultSettings.MouseInvertionHorizontal;
        CurrentSettings.LeftHander = DefaultSettings.LeftHander;
        CurrentSettings.ZoomSensitivity = DefaultSettings.ZoomSensitivity;
    }

    /// <summary>
    /// Only the overall quality level is reset. If the assignment raises OverallQualityChanged,
    /// UnityGameQualityChanged applies the level to Unity.
    /// </summary>
    public void ResetGraphics()
    {
        CurrentSettings.OverallQuality = DefaultSettings.OverallQuality;
    }

    /// <summary>
    /// Restores the field of view, visibility distance and camera height to their defaults.
    /// </summary>
    public void ResetCamera()
    {
        CurrentSettings.FOV = DefaultSettings.FOV;
        CurrentSettings.VisibilityDistance = DefaultSettings.VisibilityDistance;
        CurrentSettings.CameraHeight = DefaultSettings.CameraHeight;
    }

    /// <summary>
    /// Despite the group name, sound enable and sound device are also reset here, along with the
    /// video resolution.
    /// </summary>
    public void ResetVideo()
    {
        CurrentSettings.VideoResolution = DefaultSettings.VideoResolution;
        CurrentSettings.SoundEnable = DefaultSettings.SoundEnable;
        CurrentSettings.SoundDevice = DefaultSettings.SoundDevice;
    }

    /// <summary>
    /// Resets clash visibility distance and BCF values; a raised clash distance event also
    /// recomputes the squared threshold.
    /// </summary>
    public void ResetIssueTracker()
    {
        CurrentSettings.ClashVisibilityDistance = DefaultSettings.ClashVisibilityDistance;
        CurrentSettings.BCFSectionBoxSizeMultiplicator = DefaultSettings.BCFSectionBoxSizeMultiplicator;
        CurrentSettings.IsUseCameraPosiontFromBCFEnabled = DefaultSettings.IsUseCameraPosiontFromBCFEnabled;
    }

    public Paramerters CurrentSettings
    {
        get
        {
            return this._currentSettings;
        }
    }

    /// <summary>
    /// Created with the field, so CurrentSettings is never null, even before Awake. Awake loads
    /// stored values into this same instance.
    /// </summary>
    Paramerters _currentSettings = new Paramerters();

    /// <summary>
    /// Skips the call when Unity already runs at the requested level. The true argument lets Unity
    /// apply expensive changes as well.
    /// </summary>
    private void UnityGameQualityChanged(QualityLevel qualityLevel)
    {
        if (QualitySettings.GetQualityLevel()==(int)qualityLevel)
            return;

        QualitySettings.SetQualityLevel((int)qualityLevel, true);
    }

    void Awake()
    {
        // The optimal quality level also selects the default render resolution. Properties not set
        // here keep the values from Paramerters' constructor.
        var qualityLeveldef = Paramerters.OptimalQualityLevel;
        var resolutionDef = Paramerters.FindOffRenderResolution(qualityLeveldef);

        DefaultSettings = new Paramerters()
        {
            OverallQuality = qualityLeveldef,
            CurrentLanguage = SupportedLanguageEnum.English,
            RenderResolution = resolutionDef,
            UIScale = UIScaleEnum.Auto
        };

        Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;
        // The stored values are loaded first, then OverallQuality is overwritten with the level
        // Unity is using now. This happens before OverallQualityChanged is hooked, so the
        // assignment cannot call back into UnityGameQualityChanged.
        SettingsSerializer.Load(CurrentSettings);
        CurrentSettings.OverallQuality = (QualityLevel)QualitySettings.GetQualityLevel();
       

        CurrentSettings.OverallQualityChanged += UnityGameQualityChanged;

        // These handlers ignore their argument and save the whole CurrentSettings. They are
        // attached after Load, so loading itself triggers no saves.
        CurrentSettings.UnitsChanged += (UnitsEnum value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.SSAOChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.IsToneMappingActivated.OnChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.HDRChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.GlassReflectionChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.SunShaftsChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.FogChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.OnDobleSidedMaterialsOptionWasChanged += () => { SettingsSerializer.Save(CurrentSettings); };

        CurrentSettings.NavigationModeChanged += (NavigationModeEnum from, NavigationModeEnum to) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.Navigation3dConnexionModeChanged += (Navigation3dConnexionModeEnum value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.MouseInertiaChanged += (float value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.MouseInvertionHorizontalChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.MouseInvertionVerticalChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.MouseSensitivityChanged += (float value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.KeyboardSensitivityChanged += (float value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.LeftHanderChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.ZoomSensitivityChanged += (float value) => { SettingsSerializer.Save(CurrentSettings); };


        CurrentSettings.FOVChanged += (float value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.VisibilityDistanceChanged += (float value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.CameraHeightChanged += (float value) => { SettingsSerializer.Save(CurrentSettings); };

        CurrentSettings.OnChangedTutorialShowOnStartup += (bool value) => { SettingsSerializer.Save(CurrentSettings); };

        CurrentSettings.VideoResulutionChanged += (Paramerters.VideoResolutionEnum value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.SoundEnableChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.SoundDeviceChanged += (string value) => { SettingsSerializer.Save(CurrentSettings); };

        CurrentSettings.ServerUrlChanged += (string value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.OnCurrentLanguageWasChanged += (value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.OnDoesSelectNavigationModeWasChanged += (value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.OnIglooWideChanged += () => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.OnRenderResolutionWasChanged += (value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.OnUIScaleWasChanged += (value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.OnIsRTLEnabledWasChanged += () => { SettingsSerializer.Save(CurrentSettings); };

        CurrentSettings.ShowIssueBubblesIn2D.OnChanged += (bool obj) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.ShowIssueBubblesIn3D.OnChanged += (bool obj) => { SettingsSerializer.Save(CurrentSettings); };

        CurrentSettings.ShowOtherMarkupsInIT.OnChanged += (bool obj) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.Halftone2dMode.OnChanged += (bool obj) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.ShowOtherMarkupsInEditMarkups.OnChanged += (bool obj) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.Pyre2dMode.OnChanged += (MarkupsToggle3Way.FilterMode obj) => { SettingsSerializer.Save(CurrentSettings); };

        // The clash distance uses a named handler because, besides saving, it recomputes the
        // squared threshold and calls DisableScreenshot.
        CurrentSettings.OnClashVisibilityDistanceChanged += CurrentSettings_OnClashVisibilityDistanceChanged;

        CurrentSettings.IsSpellCheckerActive.OnChanged += (bool value) => { SettingsSerializer.Save(CurrentSettings); };
        CurrentSettings.SpellCheckerLanguage.OnChanged += (SupportedLanguageEnum value) => { SettingsSerializer.Save(CurrentSettings); };

        // Three sources lead to UpdateParameters: a project switch passes the new project, and
        // both editor-settings events use the parameterless overload.
        LoadedProject.OnProjectWasChanged += (from, to) => UpdateParameters(to);
        ProjectManager.Instance.Prj4_ChangedEditorSettings += UpdateParameters;
        ProjectManager.Instance.Prj4_LoadedEditorSettings += UpdateParameters;

        // Computes the threshold once from the loaded distance, because the change handler runs
        // only on later changes.
        RefreshClashVisibilitySqr();
    }

    void CurrentSettings_OnClashVisibilityDistanceChanged()
    {
        SettingsSerializer.Save(CurrentSettings);
        RefreshClashVisibilitySqr();

        DisableScreenshot.Call();
    }

    /// <summary>
    /// Stores the distance squared: a distance of 50 gives a threshold of 2500.
    /// </summary>
    void RefreshClashVisibilitySqr()
    {
        var dist = CurrentSettings.ClashVisibilityDistance;
        ClashGameObject.ThresholdVisibilitySqr = dist * dist;
    }

    /// <summary>
    /// The parameterless overload serves the ProjectManager events and reads the project from
    /// LoadedProject.Instance.
    /// </summary>
    void UpdateParameters()
    {
        UpdateParameters(LoadedProject.Instance);
    }

    /// <summary>
    /// With no project, PointCloudSize is set to 0.01. With a project it is left as is. Both cases
    /// refresh real-time shadows and double-sided materials.
    /// </summary>
    void UpdateParameters(ralveto.Project prj)
    {
        if (prj == null)
        {
            CurrentSettings.PointCloudSize = 0.01f;
        }

        CurrentSettings.RefreshRealTimeShadows();
        CurrentSettings.RefreshDobleSidedMaterials();
    }

    /// <summary>
    /// Hooked to ApplicationQuitter, so a final save happens on quit whether or not any change
    /// event fired.
    /// </summary>
    void OnAppQuit()
    {
        SettingsSerializer.Save(CurrentSettings);
    }
}
