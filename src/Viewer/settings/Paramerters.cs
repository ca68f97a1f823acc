/*
 * Holds the viewer's user and rendering settings as one object: backing fields with defaults, and
 * properties that store a new value and then raise a matching event. Most setters compare against
 * the stored value first, so writing an equal value raises nothing; float setters use
 * Mathf.Approximately, and some setters clamp the value before that check. Several values are
 * derived rather than stored. Realtime-shadow and double-sided-material availability combine user
 * flags with settings read live from the loaded project, and anti-aliasing is recomputed from HDR
 * and OverallQuality. Choosing an OverallQuality pushes a preset into many other properties, each
 * of which then raises its own event. A static helper scores the machine's hardware to suggest a
 * quality level and caches the result.
 */
using System;
using System.Reflection;
using UnityEngine;
using aux;
using System.Linq;
using ProtoBuf;
using static Platform;
using ScreenshotML;
using ScreenshotML.HelpStrucs;
using vim;
using ralveto;
using ScreenshotML.Services;
using com.belbevik.mcs;
using Debug = UnityEngine.Debug;
using Font = UnityEngine.Font;

namespace settings
{
    public sealed class Paramerters
    {
        /// <summary>
        /// EventedProperty fields carry their own value, given here as the default, and are read
        /// and written through their Value property, as ApplyCustomQualityLevel and ToString do,
        /// instead of through a paired event on this class.
        /// </summary>
        public EventedProperty<bool> ShowIssueBubblesIn3D = new EventedProperty<bool>(true);
        public EventedProperty<bool> ShowIssueBubblesIn2D = new EventedProperty<bool>(true);

        public EventedProperty<bool> ShowOtherMarkupsInIT = new EventedProperty<bool>(true);
        public EventedProperty<bool> Halftone2dMode = new EventedProperty<bool>(false);
        public EventedProperty<bool> ShowOtherMarkupsInEditMarkups = new EventedProperty<bool>(true);

        public EventedProperty<bool> IsSpellCheckerActive = new EventedProperty<bool>(true);
        public EventedProperty<SupportedLanguageEnum> SpellCheckerLanguage = new EventedProperty<SupportedLanguageEnum>(SupportedLanguageEnum.None);

        private SupportedLanguageEnum _currentLanguage = SupportedLanguageEnum.None;
        /// <summary>
        /// The equality check runs before the write, so assigning the current language raises no
        /// OnCurrentLanguageWasChanged. Handlers receive the value after it has been stored, so
        /// reading CurrentLanguage inside a handler gives the new language.
        /// </summary>
        public SupportedLanguageEnum CurrentLanguage {
            get {
                return _currentLanguage;
            }
            set {
                if (_currentLanguage == value) {
                    return;
                }
                _currentLanguage = value;
                if (OnCurrentLanguageWasChanged != null) {
                    OnCurrentLanguageWasChanged(_currentLanguage);
                }
            }
        }

        public event Action<SupportedLanguageEnum> OnCurrentLanguageWasChanged;

        private float _OtherMarkupsTransparency = 50f;
        /// <summary>
        /// The value is clamped to 0..100 before it is compared, so 150 is stored as 100 and -5 as
        /// 0. If 100 is already stored, writing 150 changes nothing and raises no event.
        /// </summary>
        public float OtherMarkupsTransparency {
            get {
                return _OtherMarkupsTransparency;
            }
            set {
                value = Mathf.Clamp(value, 0, 100);
                if (_OtherMarkupsTransparency == value) {
                    return;
                }

                _OtherMarkupsTransparency = value;
                if (OnOtherMarkupsTransparencyChanged != null) {
                    OnOtherMarkupsTransparencyChanged(_OtherMarkupsTransparency);
                }
            }
        }
        public event Action<float> OnOtherMarkupsTransparencyChanged;

        private float _OtherMarkupsTransparencyEditMarkups = 50f;
        /// <summary>
        /// Same clamp-then-compare rule as OtherMarkupsTransparency, but with its own value and
        /// event. Changing one of the two transparencies leaves the other as it is.
        /// </summary>
        public float OtherMarkupsTransparencyEditMarkups {
            get {
                return _OtherMarkupsTransparencyEditMarkups;
            }
            set {
                value = Mathf.Clamp(value, 0, 100);
                if (_OtherMarkupsTransparencyEditMarkups == value) {
                    return;
                }

                _OtherMarkupsTransparencyEditMarkups = value;
                if (OnOtherMarkupsTransparencyEditMarkupsChanged != null) {
                    OnOtherMarkupsTransparencyEditMarkupsChanged(_OtherMarkupsTransparencyEditMarkups);
                }
            }
        }
        public event Action<float> OnOtherMarkupsTransparencyEditMarkupsChanged;

        public EventedProperty<MarkupsToggle3Way.FilterMode> Pyre2dMode = new EventedProperty<MarkupsToggle3Way.FilterMode>(MarkupsToggle3Way.FilterMode.PINS);

        /// <summary>
        /// The export-to-PDF, stamp-list, pin-visibility and size fields below back properties that
        /// raise no events; readers get the current value only when they next read it.
        /// </summary>
        private ExportToPdfOptions.IssuesIncluded _exportToPdfMarkupsState = 0;
        private int _exportToPdfPinSize = 20;
        private ExportToPdfOptions.IssuesFormat _exportToPdfIssuesFormat;
        private ExportToPdfOptions.PDFFormat _exportToPdfFormat;
        private UIScaleEnum _uiScale = UIScaleEnum.None;
        private StampsListUI.ListMode _StampListMode = StampsListUI.ListMode.FULL_LIST;
        private bool _IsRegularIssuePin2DVisibleOnCreation = true;
        private bool _IsRegularIssuePin3DVisibleOnScreenshot = true;
        private float _RegularIssuePinSize = .75f;
        private float _StampSize = 0.75f;
        /// <summary>
        /// _navigationMode, _units and _startupMode have no initializer, so they start at their
        /// enum's zero value. They are unlike the accuracy and slope fields, which name an explicit
        /// default.
        /// </summary>
        private NavigationModeEnum _navigationMode;
        private UnitsEnum _units;
        private FeetAccuracyEnum _feetAccuracy = FeetAccuracyEnum.FEET_INCH_16;
        private MeterAccuracyEnum _meterAccuracy = MeterAccuracyEnum.METER_0001;
        private SlopeUnitsEnum _slopeUnits = SlopeUnitsEnum.Rise1000;
        private Navigation3dConnexionModeEnum _navigation3dConnexionMode = Navigation3dConnexionModeEnum.Helicopter;

        private bool _isRTLEnabled = false;

        //3d
        private bool _mouseInvertionVertical = false;
        private bool _mouseInvertionHorizontal = false;
        private bool _leftHander = false;

        public EventedProperty<bool> IsAutoUpdateEnabled = new EventedProperty<bool>(true);

        private float _mouseInertia = 0.7f;
        private float _mouseSensitivity = 0.35f;
        private float _keyboardSensitivity = 0.4f;
        private float _zoomSensitivity = 0.5f;
        private bool _doesSelectNavigationMode = true;
        private bool _doesTutorialShowOnStartup = true;
        private ProjectOpener.StartupMode _startupMode;

        [PlayerPrefsKeyAttributeAttribute("OverallQuality")]
        QualityLevel _overallQuality = QualityLevel.None;
        /// <summary>
        /// 2000 is also the interval that ApplyCustomQualityLevel assigns for the three lowest
        /// quality presets.
        /// </summary>
        int _screenShotInterval = 2000;
        RenderResolutionEnum _renderResolution = RenderResolutionEnum.None;
        [UnityEngine.SerializeField]
        private bool _ssao;
        /// <summary>
        /// Gate checked first by the SSAO setter: while this is false, every write to SSAO is
        /// dropped, including writes made by the quality presets.
        /// </summary>
        private bool _ssaoChangable = true;

        //Hdr && AA
        [PlayerPrefsKeyAttributeAttribute("ToneMapping")]
        public EventedProperty<bool> IsToneMappingActivetedInSettingsScreen = new EventedProperty<bool>(false);
        /// <summary>
        /// Null until IsToneMappingActivated is first read. From then on that getter returns this
        /// same object.
        /// </summary>
        private IGetEventedProperty<bool> _isToneMappingActivated = null;
        [NonSerializedPropertyAttribute]
        public EventedProperty<bool> IsSplashSkyboxActivated = new EventedProperty<bool>(false);
        [NonSerializedPropertyAttribute]
        public EventedProperty<bool> IsMiniMapActivated = new EventedProperty<bool>(false);
        [NonSerializedPropertyAttribute]
        public EventedProperty<bool> ArePostEffectsEnabled = new EventedProperty<bool>(true);

        bool _hdrAllowed = true;
        bool _hdr = false;
        int _antiAliasing = -1; // Double determining quality, should be calculated as required
        bool _sunShafts = false;
        bool _fog = false;
        bool _glassReflection = false;

        bool _areRealtimeShadowsSetByUserEnabled = false;
        bool _areDobleSidedMaterialsEnabled = false;
        bool _isClippingActivated = false;

        bool _isOcclusionCullingForViewerEnabled = false;

        float _pointCloudSize;

        //VR
        private IglooFOV _iglooWide;

        public enum VideoResolutionEnum
        {
            None = -1,
            P360 = 0, P480 = 1, P540 = 2, P720 = 3, P1080 = 4,
        }
        /// <summary>
        /// The default is P720. None (-1) sits outside the 0..4 range used by the listed
        /// resolutions.
        /// </summary>
        Paramerters.VideoResolutionEnum _videoResolution = Paramerters.VideoResolutionEnum.P720;
        private string _soundDevice = string.Empty;
        bool _soundEnable;

        //3d
        private float _fov = 60;
        private float _visibilityDistance = 1000;
        /// <summary>
        /// Both heights start at defaultCameraHeight (5.5). A C# const can be used here even though
        /// it is declared further down the class.
        /// </summary>
        private float _cameraHeight = defaultCameraHeight;
        private float _cameraHeightSetByUser = defaultCameraHeight;
        private bool _isSmoothCameraTeleportationEnabled = true;
        private float _clashVisibilityDistance = 70f;
        /// <summary>
        /// Bounds applied by the ClashVisibilityDistance setter. A request of 0.2 is stored as 1,
        /// and 5000 is stored as 1500.
        /// </summary>
        public const float clashVisibilityDistance_Min = 1f;
        public const float clashVisibilityDistance_Max = 1500;
        private float _bcfSectionBoxSizeMultiplicator = 1f;
        /// <summary>
        /// Bounds applied by the BCFSectionBoxSizeMultiplicator setter. A request of 0.1 is stored
        /// as 0.25, and 10 as 3.
        /// </summary>
        public const float minBCFSectionSize = 0.25f;
        public const float maxBCFSectionSize = 3f;

        private bool _ShowMessageAboutChatAttachImageEdition = true;

        #region properties

        /// <summary>
        /// These export setters compare before assigning but raise no event, so the check has no
        /// effect beyond skipping an identical write.
        /// </summary>
        public ExportToPdfOptions.IssuesIncluded exportToPdfIssuesState
        {
            get
            {
                return _exportToPdfMarkupsState;
            }
            set
            {
                if (_exportToPdfMarkupsState != value)
                {
                    _exportToPdfMarkupsState = value;
                }
            }
        }
        public int exportToPdfIssuePinSize
        {
            get
            {
                return _exportToPdfPinSize;
            }
            set
            {
                if (_exportToPdfPinSize != value)
                {
                    _exportToPdfPinSize = value;
                }
            }
        }
        public ExportToPdfOptions.IssuesFormat exportToPdfIssuesFormat
        {
            get
            {
                return _exportToPdfIssuesFormat;
            }
            set
            {
                if (_exportToPdfIssuesFormat != value)
                {
                    _exportToPdfIssuesFormat = value;
                }
            }
        }
        public ExportToPdfOptions.PDFFormat exportToPdfFormat
        {
            get
            {
                return _exportToPdfFormat;
            }
            set
            {
                if (_exportToPdfFormat != value)
                {
                    _exportToPdfFormat = value;
                }
            }
        }

        /// <summary>
        /// Compare-then-notify: OnUIScaleWasChanged fires only on a real change and receives the
        /// newly stored scale.
        /// </summary>
        public UIScaleEnum UIScale
        {
            get
            {
                return _uiScale;
            }
            set
            {
                if (_uiScale == value)
                {
                    return;
                }
                _uiScale = value;
                if (OnUIScaleWasChanged != null)
                {
                    OnUIScaleWasChanged(_uiScale);
                }
            }
        }
        public event Action<UIScaleEnum> OnUIScaleWasChanged;

        /// <summary>
        /// Plain pass-through with no equality check and no event; the same applies to the
        /// pin-visibility and size properties that follow.
        /// </summary>
        public StampsListUI.ListMode StampListMode
        {
            get
            {
                return _StampListMode;
            }
            set
            {
                _StampListMode = value;
            }
        }
        public bool IsRegularIssuePin2DVisibleOnCreation
        {
            get
            {
                return _IsRegularIssuePin2DVisibleOnCreation;
            }
            set
            {
                _IsRegularIssuePin2DVisibleOnCreation = value;
            }
        }
        public bool IsRegularIssuePin3DVisibleOnScreenshot
        {
            get
            {
                return _IsRegularIssuePin3DVisibleOnScreenshot;
            }
            set
            {
                _IsRegularIssuePin3DVisibleOnScreenshot = value;
            }
        }
        public float RegularIssuePinSize
        {
            get
            {
                return _RegularIssuePinSize;
            }
            set
            {
                _RegularIssuePinSize = value;
            }
        }
        public float StampSize
        {
            get
            {
                return _StampSize;
            }
            set
            {
                _StampSize = value;
            }
        }

        bool _navigationEnable = true;
        /// <summary>
        /// Stores the flag without raising any event, so code that depends on it has to read it
        /// again to notice a change.
        /// </summary>
        public bool NavigationEnable
        {
            get { return _navigationEnable; }
            set
            {
                if(_navigationEnable == value)
                {
                    return;
                }
                _navigationEnable = value;
            }
        }

        /// <summary>
        /// True in MODEL navigation mode, and also in any mode whenever the FlyMode feature flag of
        /// FeaturesHlp is off. It is recomputed on every read and raises no event.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool IsGameNavigation {
            get {
                return NavigationMode == NavigationModeEnum.MODEL || !Singleton<FeaturesHlp>.Instance.FlyMode;
            }
        }

        /// <summary>
        /// Writes the navigation mode without raising NavigationModeChanged. The getter is private,
        /// so other classes read the mode through NavigationMode.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public NavigationModeEnum NavigationModeSilent
        {
            private get { return _navigationMode; }
            set
            {
                if(_navigationMode == value)
                {
                    return;
                }
                _navigationMode = value; 	
            }
        }

        /// <summary>
        /// Reads and writes through NavigationModeSilent, and adds the change notification that the
        /// silent setter leaves out.
        /// </summary>
        public NavigationModeEnum NavigationMode
        {
            get { return NavigationModeSilent; }
            set {
                if (NavigationModeSilent == value) {
                    return;
                }
                // The previous mode is captured before the write, so handlers get (old, new). For
                // example, switching from MODEL to another mode passes MODEL as the first
                // argument.
                var prev = NavigationModeSilent;
                NavigationModeSilent = value;
                if (NavigationModeChanged != null) {
                    NavigationModeChanged(prev, value);
                }
            }
        }

        public event Action<NavigationModeEnum, NavigationModeEnum> NavigationModeChanged;

        /// <summary>
        /// Feet accuracy, meter accuracy, units and slope units follow the same pattern: skip equal
        /// values, store, then raise their own event with the stored value.
        /// </summary>
        public FeetAccuracyEnum feetAccuracy
        {
            get { return _feetAccuracy; }
            set {
                if (_feetAccuracy == value) {
                    return;
                }
                _feetAccuracy = value;
                if (FeetAccuracyChanged != null) {
                    FeetAccuracyChanged(_feetAccuracy);
                }
            }
        }
        public event Action<FeetAccuracyEnum> FeetAccuracyChanged;

        public MeterAccuracyEnum meterAccuracy
        {
            get { return _meterAccuracy; }
            set {
                if (_meterAccuracy == value) {
                    return;
                }
                _meterAccuracy = value;
                if (MeterAccuracyChanged != null) {
                    MeterAccuracyChanged(_meterAccuracy);
                }
            }
        }
        public event Action<MeterAccuracyEnum> MeterAccuracyChanged;

        public UnitsEnum Units
        {
            get { return _units; }
            set {
                if (_units == value) {
                    return;
                }
                _units = value;
                if (UnitsChanged != null) {
                    UnitsChanged(_units);
                }
            }
        }
        public event Action<UnitsEnum> UnitsChanged;

        public SlopeUnitsEnum SlopeUnits
        {
            get { return _slopeUnits; }
            set
            {
                if(_slopeUnits == value)
                {
                    return;
                }
                _slopeUnits = value;
                if(SlopeUnitsChanged != null)
                {
                    SlopeUnitsChanged(_slopeUnits);
                }
            }
        }
        public event Action<SlopeUnitsEnum> SlopeUnitsChanged;

        public Navigation3dConnexionModeEnum Navigation3dConnexionMode {
            get { return _navigation3dConnexionMode; }
            set {
                if (_navigation3dConnexionMode == value) {
                    return;
                }
                _navigation3dConnexionMode = value;
                if (Navigation3dConnexionModeChanged != null) {
                    Navigation3dConnexionModeChanged(_navigation3dConnexionMode);
                }
            }
        }
        public event Action<Navigation3dConnexionModeEnum> Navigation3dConnexionModeChanged;

        /// <summary>
        /// The old and new values are logged before the field changes. The event that follows
        /// carries no argument, so handlers read IsRTLEnabled to learn the new state.
        /// </summary>
        public bool IsRTLEnabled
        {
            get { return _isRTLEnabled; }
            set {
                if (_isRTLEnabled == value) {
                    return;
                }
                UnityEngine.Debug.LogFormat("IsRTLEnabled: {0} => {1}", _isRTLEnabled, value);
                _isRTLEnabled = value;

                if(OnIsRTLEnabledWasChanged != null) {
                    OnIsRTLEnabledWasChanged();
                }
            }
        }

        public event Action OnIsRTLEnabledWasChanged;

        /// <summary>
        /// Mathf.Approximately makes a float change that is within float tolerance count as no
        /// change, so it raises no event. The sensitivity and zoom setters below use the same rule.
        /// </summary>
        public float MouseInertia
        {
            get { return _mouseInertia; }
            set
            {
                if(Mathf.Approximately(_mouseInertia, value))
                {
                    return;
                }
                _mouseInertia = value; 	
                if(MouseInertiaChanged != null)
                {
                    MouseInertiaChanged(_mouseInertia);
                }
            }
        }
        public event Action<float> MouseInertiaChanged;

        public float MouseSensitivity
        {
            get { return _mouseSensitivity; }
            set
            {
                if (Mathf.Approximately(_mouseSensitivity, value)) {
                    return;
                }
                _mouseSensitivity = value; 	
                if(MouseSensitivityChanged != null)
                {
                    MouseSensitivityChanged(_mouseSensitivity);
                }
            }
        }
        public event Action<float> MouseSensitivityChanged;

        public float KeyboardSensitivity
        {
            get { return _keyboardSensitivity; }
            set
            {
                if(Mathf.Approximately(_keyboardSensitivity, value))
                {
                    return;
                }
                _keyboardSensitivity = value; 	
                if(KeyboardSensitivityChanged != null)
                {
                    KeyboardSensitivityChanged(_keyboardSensitivity);
                }
            }
        }
        public event Action<float> KeyboardSensitivityChanged;

        /// <summary>
        /// The mouse-inversion and left-hand setters use exact bool comparison and raise one event
        /// each with the new value.
        /// </summary>
        public bool MouseInvertionVertical
        {
            get { return _mouseInvertionVertical; }
            set
            {
                if(_mouseInvertionVertical == value)
                {
                    return;
                }
                _mouseInvertionVertical = value; 	
                if(MouseInvertionVerticalChanged != null)
                {
                    MouseInvertionVerticalChanged(_mouseInvertionVertical);
                }
            }
        }
        public event Action<bool> MouseInvertionVerticalChanged;

        public bool MouseInvertionHorizontal
        {
            get { return _mouseInvertionHorizontal; }
            set
            {
                if(_mouseInvertionHorizontal == value)
                {
                    return;
                }
                _mouseInvertionHorizontal = value; 	
                if(MouseInvertionHorizontalChanged != null)
                {
                    MouseInvertionHorizontalChanged(_mouseInvertionHorizontal);
                }
            }
        }
        public event Action<bool> MouseInvertionHorizontalChanged;

        public bool LeftHander
        {
            get { return _leftHander; }
            set
            {
                if(_leftHander == value)
                {
                    return;
                }
                _leftHander = value; 	
                if(LeftHanderChanged != null)
                {
                    LeftHanderChanged(_leftHander);
                }
            }
        }
        public event Action<bool> LeftHanderChanged;

        public float ZoomSensitivity
        {
            get { return _zoomSensitivity; }
            set
            {
                if (Mathf.Approximately(_zoomSensitivity, value)) {
                    return;
                }
                _zoomSensitivity = value;
                if (ZoomSensitivityChanged != null) {
                    ZoomSensitivityChanged(_zoomSensitivity);
                }
            }
        }
        public event Action<float> ZoomSensitivityChanged;

        /// <summary>
        /// Backed by _doesSelectNavigationMode and reported through
        /// OnDoesSelectNavigationModeWasChanged. The property name, field name and event name
        /// differ, but all three refer to this one setting.
        /// </summary>
        public bool ShowNavigationModeOn3D
        {
            get { return _doesSelectNavigationMode; }
            set
            {
                if(_doesSelectNavigationMode == value)
                {
                    return;
                }
                _doesSelectNavigationMode = value; 	
                if(OnDoesSelectNavigationModeWasChanged != null)
                {
                    OnDoesSelectNavigationModeWasChanged(_doesSelectNavigationMode);
                }
            }
        }
        public event Action<bool> OnDoesSelectNavigationModeWasChanged;

        public bool DoesTutorialShowOnStartup
        {
            get { return _doesTutorialShowOnStartup; }
            set
            {
                if(_doesTutorialShowOnStartup == value)
                {
                    return;
                }
                _doesTutorialShowOnStartup = value; 	
                if(OnChangedTutorialShowOnStartup != null)
                {
                    OnChangedTutorialShowOnStartup(_doesTutorialShowOnStartup);
                }
            }
        }
        public event Action<bool> OnChangedTutorialShowOnStartup;

        /// <summary>
        /// The change event carries no argument, so handlers read StartupMode to get the new value.
        /// </summary>
        public ProjectOpener.StartupMode StartupMode {
            get { return _startupMode; }
            set
            {
                if(_startupMode == value)
                {
                    return;
                }
                _startupMode = value;
                OnChangedStartupMode?.Invoke();
            }
        }

        public event Action OnChangedStartupMode;

        /// <summary>
        /// Setting a new level stores it, raises OverallQualityChanged, and then applies that
        /// level's preset to the dependent settings.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public QualityLevel OverallQuality
        {
            get
            {
                return _overallQuality;
            }

            set
            {
                if(_overallQuality == value)
                {
                    return;
                }
                _overallQuality = value; 	
                if(OverallQualityChanged != null)
                {
                    // The event fires before ApplyCustomQualityLevel runs. OverallQualityChanged
                    // handlers therefore see the new level while SSAO, HDR, shadows and the others
                    // still hold their previous values.
                    OverallQualityChanged(_overallQuality);
                }
                ApplyCustomQualityLevel(_overallQuality);
            }
        }
        public event Action<QualityLevel> OverallQualityChanged;

        /// <summary>
        /// Exact int comparison. Presets assign 2000, 4000 or 8000 here, depending on the level.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public int ScreenShotInterval
        {
            get
            {
                return _screenShotInterval;
            }

            set
            {
                if(_screenShotInterval == value)
                {
                    return;
                }
                _screenShotInterval = value; 	
                if(ScreenShotIntervalChanged != null)
                {
                    ScreenShotIntervalChanged(_screenShotInterval);
                }
            }
        }
        public event Action<int> ScreenShotIntervalChanged;

        public RenderResolutionEnum RenderResolution
        {
            get
            {
                return _renderResolution;
            }

            set
            {
                if(_renderResolution == value)
                {
                    return;
                }
                _renderResolution = value;
                if(OnRenderResolutionWasChanged != null)
                {
                    OnRenderResolutionWasChanged(_renderResolution);
                }
            }
        }
        public event Action<RenderResolutionEnum> OnRenderResolutionWasChanged;


        /// <summary>
        /// A write is ignored when SSAOChangable is false, even if the value differs. The stored
        /// flag then keeps its old value until SSAO is writable again and assigned once more.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool SSAO
        {
            get
            {
                return _ssao;
            }

            set
            {
                if (!SSAOChangable) {
                    return;
                }
                if (_ssao == value) {
                    return;
                }
                _ssao = value;
                
                if (SSAOChanged != null) {
                    SSAOChanged(_ssao);
                }
            }
        }

        public event Action<bool> SSAOChanged;

        /// <summary>
        /// Toggling modifiability raises SSAOModifiabilityWasChanged but leaves _ssao as it is.
        /// Making SSAO writable again does not restore a value that was dropped earlier.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool SSAOChangable {
            get {
                return _ssaoChangable;
            }
            set {
                if (_ssaoChangable == value) {
                    return;
                }
                _ssaoChangable = value;
                if (SSAOModifiabilityWasChanged != null) {
                    SSAOModifiabilityWasChanged(_ssaoChangable);
                }
            }
        }
        public event Action<bool> SSAOModifiabilityWasChanged;
        


        #region TONE MAPPING RELATED PROPERTIES


        /// <summary>
        /// Built on first read and cached. It combines four inputs into one readable boolean: the
        /// mini-map flag and the splash-skybox flag, each wrapped in PropertyNot, plus the
        /// post-effects flag and the settings-screen tone-mapping toggle.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public IGetEventedProperty<bool> IsToneMappingActivated
        {
            get
            {
                if (_isToneMappingActivated == null)
                {
                    // Because this array holds the live EventedProperty objects rather than copies
                    // of their values, later changes to those four properties reach the cached
                    // composite.
                    var nots = new IGetEventedProperty<bool>[] {
                        new PropertyNot(IsMiniMapActivated), new PropertyNot(IsSplashSkyboxActivated), ArePostEffectsEnabled, IsToneMappingActivetedInSettingsScreen
                    };
                    _isToneMappingActivated = new AllTrueProps(nots);
                }
                return _isToneMappingActivated;
            }
        }


        /// <summary>
        /// Changing permission also refreshes anti-aliasing and fires AntiAliasingChanged (when the
        /// value moves) before HDRAllowedChanged.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool HDRAllowed
        {
            get
            {
                return this._hdrAllowed;
            }

            set
            {
                if (_hdrAllowed == value)
                {
                    return;
                }
                // The field is written before the anti-aliasing refresh. The HDR getter used
                // inside that refresh therefore already sees the new permission. For example,
                // turning permission off makes HDR read false, and anti-aliasing falls back to the
                // quality table.
                _hdrAllowed = value;
                // trying to refresh _antiAliasing
                AntiAliasing = value ? 0 : 8;
                if (HDRAllowedChanged != null)
                {
                    HDRAllowedChanged(_hdrAllowed);
                }
            }
        }
        public event Action<bool> HDRAllowedChanged;

        /// <summary>
        /// The getter reports true only when HDR is both allowed and requested. A requested _hdr of
        /// true is kept while permission is off, and it shows again once HDRAllowed returns to
        /// true.
        /// </summary>
        public bool HDR
        {
            get
            {
                return this._hdrAllowed && this._hdr;
            }

            set
            {
                // While HDR is not allowed, writes are dropped and _hdr keeps its previous value.
                if (!_hdrAllowed || _hdr == value)
                {
                    return;
                }
                // _hdr is stored before anti-aliasing is refreshed, so DetermineAntiAliasing sees
                // the new HDR state.
                _hdr = value;
                // trying to refresh _antiAliasing
                AntiAliasing = value ? 0 : 8;
                if (HDRChanged != null)
                {
                    HDRChanged(_hdr);
                }
            }
        }
        public event Action<bool> HDRChanged;

        /// <summary>
        /// The getter fills the -1 sentinel lazily from DetermineAntiAliasing. The private setter
        /// recomputes the stored number from the current HDR state and OverallQuality, not from the
        /// number assigned.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public int AntiAliasing
        {
            get
            {
                // antiAliasing shuld be determined after hdr init
                if (_antiAliasing == -1)
                {
                    // Filled on first read only. After that, the value changes only through the
                    // private setter, which is reached from HDR, HDRAllowed and the quality
                    // presets.
                    _antiAliasing = DetermineAntiAliasing(HDR);
                }
                return _antiAliasing;
            }

            private set
            { // something wrong, AA also depends on HDR, whether state it written to PP
                // The stored value comes from HDR and OverallQuality. For example, at Beautiful
                // quality with HDR off on a Windows player, any assignment results in 4, and with
                // HDR on it results in 0.
                value = DetermineAntiAliasing(HDR);
                if (_antiAliasing == value)
                {
                    return;
                }
                _antiAliasing = value;
                if (AntiAliasingChanged != null)
                {
                    AntiAliasingChanged(_antiAliasing);
                }
            }
        }
        public event Action<int> AntiAliasingChanged;

        /// <summary>
        /// Sun shafts, fog and glass reflection are plain compare-store-notify flags with no
        /// dependencies on other settings.
        /// </summary>
        public bool SunShafts
        {
            get { return _sunShafts; }
            set
            {
                if(_sunShafts == value)
                {
                    return;
                }
                _sunShafts = value;
                if(SunShaftsChanged != null)
                {
                    SunShaftsChanged(_sunShafts);
                }
            }
        }
        public event Action<bool> SunShaftsChanged;

        public bool Fog
        {
            get { return _fog; }
            set
            {
                if(_fog == value)
                {
                    return;
                }
                _fog = value;
                if(FogChanged != null)
                {
                    FogChanged(_fog);
                }
            }
        }
        public event Action<bool> FogChanged;

        
        public bool GlassReflection
        {
            get { return _glassReflection; }
            set
            {
                if(_glassReflection == value)
                {
                    return;
                }
                _glassReflection = value;
                if(GlassReflectionChanged != null)
                {
                    GlassReflectionChanged(_glassReflection);
                }
            }
        }
        public event Action<bool> GlassReflectionChanged;
        #endregion


       

        /// <summary>
        /// This user flag is only one input to AreTotalRealtimeShadowsEnabled. Changing it
        /// re-raises both shadow events through RefreshRealTimeShadows rather than an event of its
        /// own.
        /// </summary>
        public bool AreRealtimeShadowsSetByUserEnabled
        {
            get
            {
                return _areRealtimeShadowsSetByUserEnabled;
            }
            set
            {
                if (_areRealtimeShadowsSetByUserEnabled == value)
                {
                    return;
                }
                _areRealtimeShadowsSetByUserEnabled = value;
                RefreshRealTimeShadows();
            }
        }

        /// <summary>
        /// Read live from the loaded project on every access and returns false when no project is
        /// loaded or the project is disposed. Because it is static, a change in the project raises
        /// no event here unless RefreshRealTimeShadows is called.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public static bool AreRealtimeShadowsForsiblyDisabedForProject
        {
            get
            {
                Project proj = LoadedProject.Instance;
                if (proj == null || proj.IsDisposed)
                {
                    return false;
                }
                return !proj.Prj4_EditorSceneSettings_RealtimeShadows();
            }
        }

        /// <summary>
        /// Returns false if the project forbids shadows. With no scene root loaded yet it returns
        /// true, and it returns false when the scene's lighting type is NoLighting.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool AreRealtimeShadowsStoredInProjectEnabled
        {
            get
            {
                if (AreRealtimeShadowsForsiblyDisabedForProject) {
                    return false;
                }
                // With no vimRoot present, the project flag alone decides the result.
                if (Scene.vimRoot == null) {
                    return true;
                }
                if (Scene.vimRoot.LightingType == vim.EnvironmentDef.LightingType.NoLighting) {
                    return false;
                }
                return true;
            }
        }


        /// <summary>
        /// The setter raises the double-sided event first and then refreshes the shadow events,
        /// because double-sided materials disable realtime shadows.
        /// </summary>
        public bool AreDobleSidedMaterialsEnabled
        {
            get
            {
                return _areDobleSidedMaterialsEnabled;
            }
            set
            {
                if (_areDobleSidedMaterialsEnabled == value)
                {
                    return;
                }
                _areDobleSidedMaterialsEnabled = value;
                if (OnDobleSidedMaterialsOptionWasChanged != null)
                {
                    OnDobleSidedMaterialsOptionWasChanged();
                }
                RefreshRealTimeShadows();
            }
        }
        public event Action OnDobleSidedMaterialsOptionWasChanged;
        /// <summary>
        /// Re-raises the double-sided event without changing the user flag. Unlike the setter, it
        /// does not call RefreshRealTimeShadows.
        /// </summary>
        public void RefreshDobleSidedMaterials()
        {
            if (OnDobleSidedMaterialsOptionWasChanged != null)
            {
                OnDobleSidedMaterialsOptionWasChanged();
            }
        }


        /// <summary>
        /// Live project read; false when no project is loaded or the project is disposed.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public static bool AreDobleSidedMaterialsForciblyEnabledForProject
        {
            get { 
                Project proj = LoadedProject.Instance;
                if (proj == null || proj.IsDisposed)
                {
                    return false;
                }
                return proj.Prj4_EditorSceneSettings_DoubleSided();
            }
        }

        /// <summary>
        /// True if the project forces double-sided materials, the user enabled them, or clipping is
        /// active. Turning clipping on therefore also turns double-sided materials on.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool AreTotalDobleSidedMaterialsEnabled
        {
            get
            {
                return AreDobleSidedMaterialsForciblyEnabledForProject || AreDobleSidedMaterialsEnabled || IsClippingActivated;
            }
        }

        /// <summary>
        /// The user choice can be changed only when neither the project nor active clipping forces
        /// double-sided materials.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool AreDobleSidedMaterialsChangable
        {
            get
            {
                return !AreDobleSidedMaterialsForciblyEnabledForProject && !IsClippingActivated;
            }
        }




        /// <summary>
        /// Clipping changes the shadow state directly, and also indirectly through
        /// AreTotalDobleSidedMaterialsEnabled, so the setter refreshes the shadow events. It raises
        /// no double-sided event.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool IsClippingActivated
        {
            get
            {
                return _isClippingActivated;
            }
            set
            {
                if (_isClippingActivated == value)
                {
                    return;
                }
                _isClippingActivated = value;
                RefreshRealTimeShadows();
            }
        }

        /// <summary>
        /// Shadows are on only when all five conditions hold: occlusion culling off, double-sided
        /// materials off, clipping off, shadows allowed by the project and scene, and shadows
        /// enabled by the user. If any one of them fails, the result is false.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool AreTotalRealtimeShadowsEnabled
        {
            get
            {
                return !IsOcclusionCullingEnabled && !AreTotalDobleSidedMaterialsEnabled && !IsClippingActivated && AreRealtimeShadowsStoredInProjectEnabled && AreRealtimeShadowsSetByUserEnabled;
            }
        }

       

        /// <summary>
        /// Both events are raised only from RefreshRealTimeShadows, and always together, even when
        /// neither derived value actually changed.
        /// </summary>
        public event Action<bool> OnAreTotalRealtimeShadowsEnabledWasChanged;
        public event Action<bool> RealtimeShadowsModifiabilityWasChanged;

        /// <summary>
        /// Modifiability is reported before the enabled state. Each value is evaluated at the
        /// moment it is raised, so it reads the current project and user flags.
        /// </summary>
        public void RefreshRealTimeShadows()
        {
            if (RealtimeShadowsModifiabilityWasChanged != null)
            {
                RealtimeShadowsModifiabilityWasChanged(AreRealtimeShadowsChangable);
            }
            if (OnAreTotalRealtimeShadowsEnabledWasChanged != null)
            {
                OnAreTotalRealtimeShadowsEnabledWasChanged(AreTotalRealtimeShadowsEnabled);
            }
        }

        /// <summary>
        /// Shares the first four conditions of AreTotalRealtimeShadowsEnabled but leaves out the
        /// user flag, because it says whether the user is allowed to choose.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool AreRealtimeShadowsChangable
        {
            get
            {
                return !IsOcclusionCullingEnabled && !AreTotalDobleSidedMaterialsEnabled && !IsClippingActivated && AreRealtimeShadowsStoredInProjectEnabled;
            }
        }


        /// <summary>
        /// On if the project forces occlusion culling or the viewer option is set. Either case
        /// blocks realtime shadows.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool IsOcclusionCullingEnabled {
            get {
                return IsOcclusionCullingForciblyEnabledForProject || IsOcclusionCullingForViewerEnabled;
            }
        }

        /// <summary>
        /// The viewer option is locked whenever the project forces occlusion culling.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public bool IsOcclusionCullingForViewerChangable {
            get {
                return !IsOcclusionCullingForciblyEnabledForProject;
            }
        }

        /// <summary>
        /// Live project read; false when no project is loaded or the project is disposed.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public static bool IsOcclusionCullingForciblyEnabledForProject {
            get {
                Project proj = LoadedProject.Instance;
                if (proj == null || proj.IsDisposed)
                {
                    return false;
                }
                return proj.Prj4_EditorSceneSettings_OcclusionCulling();
            }
        }

        /// <summary>
        /// Only the viewer-level option is stored. Changing it refreshes the shadow events, because
        /// occlusion culling disables realtime shadows.
        /// </summary>
        public bool IsOcclusionCullingForViewerEnabled {
            get {
                return _isOcclusionCullingForViewerEnabled;
            }
            set {
                if (_isOcclusionCullingForViewerEnabled == value) {
                    return;
                }
                _isOcclusionCullingForViewerEnabled = value;
                RefreshRealTimeShadows();
            }
        }


        /// <summary>
        /// The field has no initializer, so the size starts at 0. The change event carries no
        /// argument.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public float PointCloudSize {
            get {
                return _pointCloudSize;
            }
            set {
                if (Mathf.Approximately(value, _pointCloudSize)) {
                    return;
                }
                _pointCloudSize = value;
                if (OnPointCloudSizeWasChanged != null) {
                    OnPointCloudSizeWasChanged();
                }
            }
        }
        public event Action OnPointCloudSizeWasChanged;

        /// <summary>
        /// Recomputed on each read from PointCloudSize through AdoptCloudPointSizeForGraphicAPI.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public float PointCloudSizeAdoptedForGraphicAPI {
            get {
                return AdoptCloudPointSizeForGraphicAPI(PointCloudSize);
            }
        }

        /// <summary>
        /// Scales the point size by the inverse of the orthographic camera size, using 0.0001 as
        /// the floor when there is no camera or the size is tiny. For example, size 2 with an
        /// orthographic size of 10 gives 2 / 10 * 0.9 = 0.18. With no camera, it gives 2 / 0.0001 *
        /// 0.9 = 18000.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public float CloudPointSiseForOrthographic {
            get {
                float minValue = 0.0001f;
                
                Camera camera = UnityHelpers.Camera3d;
                if (camera != null && camera.orthographicSize > minValue) {
                    minValue = camera.orthographicSize;
                }

                return AdoptCloudPointSizeForGraphicAPI(PointCloudSize / minValue * 0.9f);
            }
        }

        /// <summary>
        /// Returns its input unchanged, so both point-size properties reach their results through
        /// this pass-through.
        /// </summary>
        private float AdoptCloudPointSizeForGraphicAPI(float value)
        {
            return value;
        }

        /// <summary>
        /// Compared with == before the write. What counts as equal depends on IglooFOV, whose
        /// definition is outside this class.
        /// </summary>
        public IglooFOV IglooWide
        {
            get { return _iglooWide; }
            set
            {
                if(_iglooWide == value)
                {
                    return;
                }
                _iglooWide = value;
                if(OnIglooWideChanged != null)
                {
                    OnIglooWideChanged();
                }
            }
        }
        public event Action OnIglooWideChanged;



        /// <summary>
        /// Note that the event name is spelled VideoResulutionChanged. Handlers receive the newly
        /// stored resolution.
        /// </summary>
        public VideoResolutionEnum VideoResolution
        {
            get
            {
                return _videoResolution;
            }
            set
            {
                if(_videoResolution == value)
                {
                    return;
                }
                _videoResolution = value;
                if (VideoResulutionChanged != null)
                {
                    VideoResulutionChanged(_videoResolution);
                }
            }
        }

        public event Action<VideoResolutionEnum> VideoResulutionChanged;

        /// <summary>
        /// String == compares ordinally and is case-sensitive, so a device name that differs only
        /// in letter case counts as a change and raises SoundDeviceChanged.
        /// </summary>
        public string SoundDevice {
            get { return _soundDevice; }
            set {
                if (_soundDevice == value) {
                    return;
                }
                _soundDevice = value;
                if (SoundDeviceChanged != null) {
                    SoundDeviceChanged(_soundDevice);
                }
            }
        }
        public event Action<string> SoundDeviceChanged;

        
        public bool SoundEnable {
            get { return _soundEnable; }
            set {
                if (_soundEnable == value) {
                    return;
                }
                _soundEnable = value;
                if (SoundEnableChanged != null) {
                    SoundEnableChanged(value);
                }
            }
        }
        public event Action<bool> SoundEnableChanged;


        /// <summary>
        /// FOV and VisibilityDistance use Approximately and pass the new value to their events.
        /// Neither setter clamps its value.
        /// </summary>
        public float FOV
        {
            get { return _fov; }
            set
            {
                if (Mathf.Approximately(value, _fov)) { return; }
                _fov = value;
                if (FOVChanged != null) { FOVChanged(value); }
            }

        }
        public event Action<float> FOVChanged;

        public float VisibilityDistance
        {
            get { return _visibilityDistance; }
            set
            {
                if (Mathf.Approximately(value, _visibilityDistance)) { return; }
                _visibilityDistance = value;
                if (VisibilityDistanceChanged != null) { VisibilityDistanceChanged(value); }
            }

        }
        public event Action<float> VisibilityDistanceChanged;




        
        /// <summary>
        /// 5.5 is the starting value of both camera heights, and 1 is the floor that both height
        /// setters enforce.
        /// </summary>
        private const float defaultCameraHeight = 5.5f;
        private const float minCameraHeight = 1f;

        /// <summary>
        /// Low-level height write: it clamps, stores and raises CameraHeightChanged, but leaves the
        /// user-chosen height untouched. Its getter is private, so reads go through CameraHeight.
        /// </summary>
        public float CameraHeightSilence {
            private get {
                return _cameraHeight;
            }
            set {
                // Clamps to at least 1. For example, a request of 0.3 is stored as 1.
                value = Mathf.Max(minCameraHeight, value);

                if (Mathf.Approximately(value, _cameraHeight)) {
                    return;
                }
                _cameraHeight = value;
                if (CameraHeightChanged != null) {
                    CameraHeightChanged(value);
                }
            }
        }


        public event Action<float> CameraHeightChanged;

        

        /// <summary>
        /// User-facing height: it clamps, writes through CameraHeightSilence, and records the value
        /// as the user's choice. One real change therefore raises CameraHeightChanged first and
        /// then CameraHeightChangedByUser.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public float CameraHeight {
            get { return CameraHeightSilence; }
            set {
                value = Mathf.Max(minCameraHeight, value);

                if (Mathf.Approximately(value, CameraHeightSilence)) {
                    return;
                }
                // The silent write comes first. CameraHeightChanged handlers that read
                // CameraHeightSetByUser still see the previous user value at that point.
                CameraHeightSilence = value;

                CameraHeightSetByUser = value;
            }
        }


        /// <summary>
        /// Readable by anyone but set only through CameraHeight. Unlike the other height setters,
        /// it uses exact float equality.
        /// </summary>
        public float CameraHeightSetByUser {
            get {
                return _cameraHeightSetByUser;
            }
            private set {
                if (_cameraHeightSetByUser == value) {
                    return;
                }
                _cameraHeightSetByUser = value;
                if (CameraHeightChangedByUser != null) {
                    CameraHeightChangedByUser(value);
                }
            }
        }

        public event Action<float> CameraHeightChangedByUser;
        

        public bool IsSmoothCameraTeleportationEnabled {
            get {
                return _isSmoothCameraTeleportationEnabled;
            }
            set {
                if (_isSmoothCameraTeleportationEnabled == value) {
                    return;
                }
                _isSmoothCameraTeleportationEnabled = value;
                if (OnSmoothCameraTeleportationOptionWasChanged != null) {
                    OnSmoothCameraTeleportationOptionWasChanged();
                }
            }
        }

        public event Action OnSmoothCameraTeleportationOptionWasChanged;



        /// <summary>
        /// Clamped to 1..1500 before the Approximately check. The event carries no argument, so
        /// handlers read the property.
        /// </summary>
        public float ClashVisibilityDistance {
            get { return _clashVisibilityDistance; }
            set {
                value = Mathf.Clamp(value, clashVisibilityDistance_Min, clashVisibilityDistance_Max);
                if (Mathf.Approximately(value, _clashVisibilityDistance)) {
                    return;
                }
                _clashVisibilityDistance = value;
                OnClashVisibilityDistanceChanged?.Invoke();
            }
        }

        public event Action OnClashVisibilityDistanceChanged;


        

        

        /// <summary>
        /// Clamped to 0.25..3 before comparison. Note that the event name is spelled
        /// OnBCFSectionBoxSizeMultiplicatorWasChamged.
        /// </summary>
        public float BCFSectionBoxSizeMultiplicator {
            get {
                return _bcfSectionBoxSizeMultiplicator;
            }
            set {
                value = Mathf.Clamp(value, minBCFSectionSize, maxBCFSectionSize);
                if (Mathf.Approximately(value, _bcfSectionBoxSizeMultiplicator)) {
                    return;
                }
                _bcfSectionBoxSizeMultiplicator = value;
                if (OnBCFSectionBoxSizeMultiplicatorWasChamged != null) {
                    OnBCFSectionBoxSizeMultiplicatorWasChamged();
                }
            }
        }

        public event Action OnBCFSectionBoxSizeMultiplicatorWasChamged;


        /// <summary>
        /// Compare-store-notify flag. Its backing field is declared after the event and defaults to
        /// false.
        /// </summary>
        public bool IsUseCameraPosiontFromBCFEnabled {
            get {
                return _isUseCameraPosiontFromBCFEnabled;
            }
            set {
                if (_isUseCameraPosiontFromBCFEnabled == value) {
                    return;
                }
                _isUseCameraPosiontFromBCFEnabled = value;

                if (OnIsUseCameraPosiontFromBCFEnabledWasChanged != null) {
                    OnIsUseCameraPosiontFromBCFEnabledWasChanged();
                }
            }
        }

        public event Action OnIsUseCameraPosiontFromBCFEnabledWasChanged;
        private bool _isUseCameraPosiontFromBCFEnabled = false;


        /// <summary>
        /// Guard so that the server configuration is loaded once, on the first access to ServerUrl
        /// or ServerSSOUrl, and then kept in memory.
        /// </summary>
        private bool belbevikServerUrlReaded = false;
        private void belbevikServerUrlRead() {
            if (!belbevikServerUrlReaded) {
                // Fills both URLs at once from Utils. Later reads return the cached strings rather
                // than reading the configuration again.
                Utils.GetServerConfigData(out belbevikServerUrl, out belbevikServerSSOUrl);
                belbevikServerUrlReaded = true;
            }
        }
        private string belbevikServerUrl;
        private string belbevikServerSSOUrl;
        /// <summary>
        /// The getter triggers the one-time configuration read. The setter also reads first, so the
        /// comparison is made against the loaded value and not against null.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public string ServerUrl
        {
            get {
                belbevikServerUrlRead();
                return belbevikServerUrl; 
            }

            set
            {
                belbevikServerUrlRead();

                // The comparison ignores case, so changing only the letter case of the URL is
                // treated as no change and is not saved.
                if (String.Equals(belbevikServerUrl, value, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                belbevikServerUrl = value;
                // Both URLs are written back together, with the SSO URL unchanged, before
                // ServerUrlChanged fires.
                Utils.SetServerConfigData(belbevikServerUrl, belbevikServerSSOUrl);
                if (ServerUrlChanged != null)
                {
                    ServerUrlChanged(belbevikServerUrl);
                }
            }
        }

        public event Action<string> ServerUrlChanged;

        /// <summary>
        /// Read-only. The SSO URL changes only through the configuration read, and ServerUrl saves
        /// it back as it is.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public string ServerSSOUrl {
            get {
                belbevikServerUrlRead();
                return belbevikServerSSOUrl;
            }
        }




        #endregion

        /// <summary>
        /// Derives the anti-aliasing value. Android, iPhone and macOS players always get 0, and so
        /// does HDR. Without HDR the value depends on quality: Fantastic 8, Beautiful 4, Good 2,
        /// and every other level 0.
        /// </summary>
        private int DetermineAntiAliasing(bool hdr)
        {
            if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXPlayer)
            {
                return 0;
            }
            // This reads OverallQuality, so during a preset the new level is already in effect,
            // because the quality setter stores the level before applying the preset.
            if(!hdr)
            {
                switch(OverallQuality)
                {
                    case QualityLevel.Fantastic:  return 8;
                    case QualityLevel.Beautiful: return 4;
                    case QualityLevel.Good: return 2;
                    default: return 0;
                }
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Applies a preset through the public setters, so each change raises its own event and
        /// obeys that setter's guards. SSAO is skipped when it is not changeable, and HDR is
        /// skipped when it is not allowed. None and any level not listed change only
        /// RenderResolution.
        /// </summary>
        private void ApplyCustomQualityLevel(QualityLevel qualityLevel)
        {
            switch(qualityLevel)
            {
                // The three lowest levels turn off SSAO, tone mapping, glass, HDR, sun shafts, fog
                // and user shadows. Unlike the higher presets, they leave Unity's global shadow
                // distance as it is.
                case QualityLevel.Fastest:
                case QualityLevel.Fast:
                case QualityLevel.Simple:
                    SSAO = false;
                    IsToneMappingActivetedInSettingsScreen.Value = false;
                    ScreenShotInterval = 2000;
                    GlassReflection = false;
                    // HDR is set before AntiAliasing. The HDR setter already refreshes
                    // anti-aliasing, and the later AntiAliasing assignment recomputes the same
                    // value from HDR and the new quality.
                    HDR = false;
                    AntiAliasing = 0;
                    SunShafts = false;
                    Fog = false;
                    AreRealtimeShadowsSetByUserEnabled = false;
                    break;
                // Good and Beautiful share one preset, including a 300-unit shadow distance
                // written straight to Unity's QualitySettings rather than stored in this class.
                case QualityLevel.Good:
                case QualityLevel.Beautiful:
                    SSAO = true;
                    IsToneMappingActivetedInSettingsScreen.Value = true;
                    ScreenShotInterval = 4000;
                    GlassReflection = false;
                    HDR = false;
                    AntiAliasing = 2;
                    SunShafts = true;
                    Fog = true;
                    AreRealtimeShadowsSetByUserEnabled = true;
                    QualitySettings.shadowDistance = 300f;
                    break;
                // Fantastic is the only preset that enables HDR and glass reflection. It uses a
                // 1000-unit shadow distance and an 8000 screenshot interval.
                case QualityLevel.Fantastic:
                    SSAO = true;
                    IsToneMappingActivetedInSettingsScreen.Value = true;
                    ScreenShotInterval = 8000;
                    GlassReflection = true;
                    HDR = true;
                    AntiAliasing = 8;
                    SunShafts = true;
                    Fog = true;
                    AreRealtimeShadowsSetByUserEnabled = true;
                    QualitySettings.shadowDistance = 1000f;
                    break;
            }

            // Render resolution is chosen last and for every level, including ones that fell
            // through the switch without a matching case.
            this.RenderResolution = FindOffRenderResolution(qualityLevel);
        }










        /// <summary>
        /// Static cache shared by all instances. None means the value has not been computed yet.
        /// </summary>
        static QualityLevel _optimalQualityLevel = QualityLevel.None;

        /// <summary>
        /// Scores the hardware and picks a suggested quality level. The result is computed once per
        /// process and then returned from the static cache.
        /// </summary>
        [NonSerializedPropertyAttribute]
        public static QualityLevel OptimalQualityLevel
        {
            get
            {
                try
                {
                    if (_optimalQualityLevel != QualityLevel.None)
                    {
                        return _optimalQualityLevel;
                    }
                    // The cache is set to Fastest before scoring starts. If scoring throws, the
                    // catch returns Fastest or whatever level was reached, and since that is no
                    // longer None, later reads return it without rescoring.
                    _optimalQualityLevel = QualityLevel.Fastest;

                    // Shader level sets the base score: under 10 gives 1000, under 20 gives 1300,
                    // under 30 gives 2000, otherwise 3000.
                    int shaderLevel = SystemInfo.graphicsShaderLevel;
                    int gpuPoints = 0;
                    if (shaderLevel < 10)
                    {
                        gpuPoints = 1*1000;
                    }
                    else if (shaderLevel < 20)
                    {
                        gpuPoints = 1*1300;
                    }
                    else if (shaderLevel < 30)
                    {
                        gpuPoints = 1*2000;
                    }
                    else
                    {
                        gpuPoints = 1*3000;
                    }
                    // Six or more processors triple the score, and three to five double it. Then
                    // 512 MB or more of graphics memory doubles it again, and 128 MB or less
                    // halves it (integer division).
                    int gpuMemory = SystemInfo.graphicsMemorySize;
                    int processorCount = SystemInfo.processorCount;
                    if (processorCount >= 6)
                    {
                        gpuPoints *= 3;
                    }
                    else if (processorCount >= 3)
                    {
                        gpuPoints *= 2;
                    }
                    if (gpuMemory >= 512)
                    {
                        gpuPoints *= 2;
                    }
                    else if (gpuMemory <= 128)
                    {
                        gpuPoints /= 2;
                    }

                    // The 3D view's pixel count sets the bar. For 1920x1080, (2073600 + 120000) *
                    // 3e-05 = 65.808.
                    int imageSize = UnityHelpers.Width3d * UnityHelpers.Height3d;
                    float nativeGpuPoints = (imageSize + 120000) * 3e-05f;

                    // Each step up requires the score to exceed nativeGpuPoints times the
                    // coefficient at the next level's integer value. With a bar of 65.808, the
                    // thresholds after the first entry are about 1974, 5265, 8555, 13162 and
                    // 21058.
                    float[] coeffs = {5.0f, 30.0f, 80.0f, 130.0f, 200.0f, 320.0f};
                    // The level climbs while the score passes the next threshold and stops at
                    // integer value 5. For example, shader level 50 with 8 cores and 2048 MB
                    // scores 3000 * 3 * 2 = 18000, which passes 13162 but not 21058.
                    while ((int) _optimalQualityLevel < 5
                           && gpuPoints > nativeGpuPoints*coeffs[(int) (_optimalQualityLevel + 1)])
                    {
                        _optimalQualityLevel = (QualityLevel) ((int) _optimalQualityLevel + 1);
                    }


                    return _optimalQualityLevel;
                }
                catch (Exception e)
                {
                    // The exception is logged and not rethrown, so callers always get a level
                    // back.
                    Debug.LogException(e);
                    return _optimalQualityLevel;
                }
            }
        }



        /// <summary>
        /// Plain pass-through with no equality check and no event.
        /// </summary>
        public bool ShowMessageAboutChatAttachImageEdition {
            get {
                return _ShowMessageAboutChatAttachImageEdition;
            }
            set {
                _ShowMessageAboutChatAttachImageEdition = value;
            }
        }

        /// <summary>
        /// Maps a quality level to a render resolution, taking platform and retina display into
        /// account. This static method is also what ApplyCustomQualityLevel uses.
        /// </summary>
        public static RenderResolutionEnum FindOffRenderResolution(QualityLevel quality)
        {
            switch(quality)
            {
                // Fantastic renders at native resolution except on iPhone and Android, where it
                // scales down by 2x.
                case QualityLevel.Fantastic:
                    if(Application.platform != RuntimePlatform.IPhonePlayer &&  Application.platform != RuntimePlatform.Android)
                    {
                        return RenderResolutionEnum.Native; // native resolution
                    }
                    else
                    {
                        return RenderResolutionEnum.DownScale2x;
                    }
                // The middle levels also drop to 2x downscale when a retina display is present,
                // not only on mobile.
                case QualityLevel.Fast:
                case QualityLevel.Simple:
                case QualityLevel.Good:
                case QualityLevel.Beautiful:
                    if(Application.platform != RuntimePlatform.IPhonePlayer && Application.platform != RuntimePlatform.Android
                        && !RetinaSupport.DoesRetinaDisplayPresent)
                    {
                        return RenderResolutionEnum.Native; // native resolution
                    }
                    else
                    {
                        return RenderResolutionEnum.DownScale2x;
                    }
                // Fastest never renders at native resolution: it uses 2x downscale normally and 4x
                // on a retina display.
                case QualityLevel.Fastest:
                    if(!RetinaSupport.DoesRetinaDisplayPresent)
                    {
                        return RenderResolutionEnum.DownScale2x;
                    }
                    else
                    {
                        return RenderResolutionEnum.DownScale4x;
                    }
                // None and any unlisted level default to 2x downscale.
                default:
                    return RenderResolutionEnum.DownScale2x;
            }
        }

        /// <summary>
        /// Builds a text dump by reflecting over this class's fields. Each field is wrapped in its
        /// own try, so one failing field is skipped silently and the rest are still listed. An
        /// outer failure returns just the header.
        /// </summary>
        public override string ToString()
        {
            string s = "settings damp /serializable fields/ - ";
            try
            {
                foreach(var fi in TypeHelper.GetFields(typeof(Paramerters)))
                {
                    try
                    {
                        // Only fields that TypeHelper reports as serializable are listed. Fields
                        // it rejects are left out of the dump.
                        if(!TypeHelper.Serializable(fi))
                        {
                            continue;
                        }
                        object val = TypeHelper.GetFieldValue(fi, this);
                        Type t = TypeHelper.GetFieldType(fi);
                        // EventedProperty fields are unwrapped through their Value property, so
                        // the dump shows the setting rather than the wrapper object.
                        if(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(EventedProperty<>))
                        {
                            val = t.GetProperty("Value").GetValue(val, null);
                        }
                        // Each field adds a newline and tab, then its name and value. For example,
                        // a serializable float _fov would appear as "_fov : 60".
                        s += string.Format("\n\t{0} : {1}", fi.Name, val);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return s;
        }
    }
}
