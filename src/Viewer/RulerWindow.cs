/*
 * Ruler screen window that shows or minimizes the ruler tools as the app's feature state changes.
 * Start picks the VR or standard RulerWindowData layout, wires its close and add-marker buttons
 * and registers hotkeys with Input2. The IsMinimized setter then toggles that layout's presenter,
 * text, canvas and coordinate display and connects or disconnects the bottom toolbar. In VR,
 * keyboard, gamepad and controller input flip the canvas, and the VR GUI is shown opposite the
 * ruler. Adding a marker hides the toolbar, takes a GUI screenshot and creates an issue from it.
 */
using System;
using System.Collections.Generic;

using ui.screens;
using aux;
using issue;
using UnityEngine;
using vim;

public class RulerWindow : ui5.Screen5, input2.IToggleConsumer
{
    [SerializeField]
    private RulerWindowData _standardData;
    [SerializeField]
    private RulerWindowData _vrData;
    [SerializeField]
    private VRGUI _vrGUi;

    /// <summary>
    /// Layout chosen in Start; the IsMinimized setter and the input handlers dereference it, so
    /// they rely on Start having run.
    /// </summary>
    private RulerWindowData _currentData;

    /// <summary>
    /// Built in Awake and attached to MainBottomToolbar only while the window is visible.
    /// </summary>
    private MainBottomToolbar.Connection toolbarConnection;

    /// <summary>
    /// Dialog screens that may open over the ruler without minimizing it.
    /// </summary>
    private HashSet<application.logic.ScreensEnum> ignoreScreens = new HashSet<application.logic.ScreensEnum>() { application.logic.ScreensEnum.MEASSAGE_BOX, application.logic.ScreensEnum.MODAL_BOX, };

    /// <summary>
    /// True only while the feature state is the ruler screen and the editor has a strategy that
    /// reports a drag in progress.
    /// </summary>
    public static bool IsDragging()
    {
        return Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.RULER_SCREEN &&
               Singleton<RulerSystem.Editor.RulerEditorBase>.Instance.EditStrategy != null &&
               Singleton<RulerSystem.Editor.RulerEditorBase>.Instance.EditStrategy.IsDragging();
    }

    /// <summary>
    /// Starts minimized, so the first change to the ruler screen runs the full show path in the
    /// setter.
    /// </summary>
    private bool _minimized = true;

    protected override void Awake()
    {
        base.Awake();
        {
            MainBottomToolbar.ViewBlock vb;
            vb = new MainBottomToolbar.ViewBlock();
            vb.SetSceneButtonsVisible();
            vb.showIssueBubblesToggle3D = true;
            vb.toolbar3d = true;

            toolbarConnection = new MainBottomToolbar.Connection()
            {
                visible = true,

                walkVisible = true,
                gyroscopeVisible = true,
                viewpointVisible = true,
                cameraButtonsVisible = true,

                viewBlock = vb
            };
        }
    }

    protected override void Start()
    {
        base.Start();

        if (IsVR())
        {
            Events.Subscribe<GamepadButtonsHolded>(GamePadHandler);
            Events.Subscribe<KeyboardButtonsDown>(KeyHandler);
        }

        _currentData = IsVR() ? _vrData : _standardData;

        _currentData.AddMarkerButton.onCreateMarker += CreateNewIssueHandler;
        _currentData.CloseButton.onClick.AddListener(HandleClose);
        _currentData.rulerText.Init(_currentData.ruler);

        // Viewpoints created from the toolbar while the ruler is open are logged with initiator
        // ruler before they are created.
        toolbarConnection.OnCreateViewpoint += () =>
        {
            Statistics.AddStat(StatActionType.CREATE_VIEWPOINT, "initiator", "ruler");
            DocumentHelper.CreateNewViewpoint();
        };

        InitHotkeys();
    }

    private void HandleClose()
    {
        Singleton<application.logic.FeaturesController>.Instance.RevertState();
    }

    protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
    {
        // While the ruler is open, moving to or back from a message or modal box keeps it open; in
        // VR the VR GUI is shown for the dialog and hidden again afterwards. Example: RULER_SCREEN
        // to MODAL_BOX leaves the ruler shown, and MODAL_BOX to RULER_SCREEN hides the VR GUI and
        // returns.
        if (!IsMinimized && ignoreScreens.Contains(to))
        {
            if (IsVR())
            {
                _vrGUi.ShowGUIFromRuler();
            }
            return;
        }
        if (!IsMinimized && ignoreScreens.Contains(from))
        {
            if (IsVR())
            {
                _vrGUi.HideGUIFromRuler();
            }
            return;
        }

        // Any other change minimizes the window unless the target is the ruler screen.
        IsMinimized = !(to == application.logic.ScreensEnum.RULER_SCREEN);
    }

    public void OnRulerProgressVisibilityChanged(bool progress)
    {
        // The bottom toolbar connection is hidden while the progress panel is visible.
        toolbarConnection.visible = !progress;
        toolbarConnection.CallChange();
    }

    public override bool IsMinimized
    {
        get
        {
            return _minimized;
        }
        set
        {
            var valueInternal = value;
            // Repeated assignments of the same value return early, so the toolbar is never
            // connected or disconnected twice in a row.
            var isMinimizeChanged = IsMinimized != valueInternal;
            if (!isMinimizeChanged)
            {
                return;
            }

            var visible = !valueInternal;
            // In VR the ruler and the VR GUI are shown opposite each other.
            if (IsVR())
            {
                if (visible)
                {
                    _vrGUi.HideGUIFromRuler();
                }
                else
                {
                    _vrGUi.ShowGUIFromRuler();
                }
            }

            _currentData.RulerPresenter.SetPresenterActive(visible);
            
            _currentData.rulerText.ToggleVisible(visible);
            if (_currentData.Canvas)
                _currentData.Canvas.enabled = visible;
            _currentData.XYZDsplay.Visible = visible;

            VRLazer.BlockColorSet = visible;

            if (visible)
            {
                MainBottomToolbar.Instance.ConnectHandler(toolbarConnection);
            }
            else
            {
                MainBottomToolbar.Instance.DisconnectHandler(toolbarConnection);
            }

            _minimized = !visible;
        }
    }

    bool input2.IToggleConsumer.IsActive
    {
        get { return IsVisible; }
    }

    private input2.ConsumersQueueAll queue;

    private void InitHotkeys()
    {
        // Hotkeys run through their own queue named Ruler; Consume and Fill below forward to it
        // once this window is registered as main logic.
        queue = new input2.ConsumersQueueAll("Ruler", true);
        queue.Register(GetHotkeys());

        LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);
    }

    void input2.IConsumer.Consume(input2.IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void input2.IConsumer.Fill(input2.Input2Log log)
    {
        queue.Fill(log);
    }

    private input2.IToggleConsumer GetHotkeys()
    {
        // Escape triggers the close button and the create-issue hotkey triggers the add-marker
        // area; both come from _standardData, whatever layout is current.
        List<input2.TriggerData> triggerData = new List<input2.TriggerData>()
        {
            input2.TriggerData.Generate(_standardData.CloseButton, new input2.HotKeyConfig(KeyCode.Escape)),
            input2.TriggerData.Generate(_standardData.AddMarkerButton.GetAreaForHotKey(),input2.Input2.createIssueConfig),
        };

        return new input2.TriggersContainer("", triggerData);
    }


    private void KeyHandler(KeyboardButtonsDown key)
    {
        if (IsMinimized)
        {
            return;
        }

        // Canvas toggling by key applies only in VR, with the VR GUI hidden and the window open;
        // these handlers are subscribed only when VR was on in Start.
        if (IsVR() && !VRGUI.IsGUIVisible())
        {
            if (key.buttons.Contains(KeyCode.O) || key.buttons.Contains(KeyCode.BackQuote))
            {
                _currentData.Canvas.enabled = !_currentData.Canvas.enabled;
            }
        }
    }

    private void GamePadHandler(GamepadButtonsHolded ev)
    {
        if (IsMinimized)
        {
            return;
        }

        if (IsVR() && !VRGUI.IsGUIVisible())
        {
            if (ev.buttons.Contains(GamepadButtons.Y))
            {
                _currentData.Canvas.enabled = !_currentData.Canvas.enabled;
            }
        }
    }

    void Update()
    {
        if (IsMinimized)
        {
            return;
        }

        // With SteamVR forced, a right-controller press toggles the canvas the same way.
        if (IsVR() && VRManager.SteamVRForced)
        {
            if (Singleton<ViveControllersInput>.Instance.CheckRightDown())
            {
                _currentData.Canvas.enabled = !_currentData.Canvas.enabled;
            }
        }

        // Navigation is turned off on every frame that a ruler drag is in progress and back on
        // otherwise, but only while the window is open.
        Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
    }


    private void CreateNewIssueHandler()
    {
        // The toolbar is hidden before the GUI screenshot is requested, and restoreUi shows it
        // again once marker creation is done.
        _currentData.Toolbar.SetActive(false);

        Action restoreUi = () =>
        {
            _currentData.Toolbar.SetActive(true);
        };

        Singleton<ScreenBaker>.Instance.CreateGUIScreenShot(tex =>
        {
            CreateMarkerWithImage(new LocalTexture(tex), restoreUi);
        });
    }

    private void CreateMarkerWithImage(ITextureObject texture2Markup, Action restoreUiAct)
    {
        if (texture2Markup == null)
        {
            Debug.LogError("not supported");
            return;
        }

        // Camera pose and highlighted objects are read before the texture is scaled and the issue
        // is created.
        var _cameraTransform = Singleton<Markers2>.Instance.GetCameraTransformForIssue();
        var _hightlighted = Singleton<Markers2>.Instance.GetHighlghtedObjects();

        texture2Markup = new LocalTexture(TextureOperations.Scale2FitIfLargerForIssue(texture2Markup.texture));
        // restore brings back the toolbar and clears the highlight; the VR branch calls it right
        // after creating the marker, and the non-VR branch passes it as both the fail and the
        // cancel callback.
        Action restore = () =>
        {
            restoreUiAct();
            _currentData.ObjectHighlighter.RemoveHighLight();
        };

        if (IsVR())
        {
            // In VR the issue is created directly from a template titled VR Measurement, with no
            // editing dialog opened here.
            var _markerData = GeneralHelper.CreateNN(new IssueTemplateData("VR Measurement")).Value;

            Singleton<Markers2>.Instance.UserFinishedMarkerCreation(
                _markerData,
                new SnapshotAndPreview(texture2Markup, true),
                _cameraTransform.Position.toUnity2(),
                null,
                new TextureInfo(texture2Markup, BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN),
                null,
                null,
                null,
                _cameraTransform,
                _hightlighted,
                Markers2.CreatedByHelper.NONE);

            restore();
        }
        else
        {
            Action fail = () =>
            {
                restore();
            };
            Action cancel = () =>
            {
                restore();
            };

            // Outside VR the issue dialog is opened through SceneScreen with the scaled screenshot
            // as background.
            SceneScreen.CreateNewIssue(fail, cancel, new TextureInfo(texture2Markup, BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN));
        }
    }

    bool IsVR()
    {
        // VR mode is read from VRManager.VRForced on each call.
        return VRManager.VRForced;
    }
}

/// <summary>
/// Holds one layout's scene references; RulerWindow keeps a standard and a VR instance and uses the
/// one chosen in Start. ruler and rulerText are public fields, and the rest are read-only through
/// properties.
/// </summary>
[System.Serializable]
public sealed class RulerWindowData
{
    [SerializeField]
    public RulerSystem.RulerBase ruler;
    [SerializeField]
    private GameObject _panelObject;
    [SerializeField]
    private UnityEngine.UI.Button _closeButton;
    [SerializeField]
    private RulerSystem.Editor.Presenter.RulerEditorPresenter _rulerPresenter;
    [SerializeField]
    private UIRulerXYZ _xyzDsplay;
    [SerializeField]
    private GameObject _toolbar;
    [SerializeField]
    private RulerSystem.Stub.ObjectHightlighterBase _objectHighlighter;
    [SerializeField]
    private AddMarkerButton5 _addMarkerButton;
    [SerializeField]
    private Canvas _canvas;
    [SerializeField]
    public RulerSystem.Visualization.RulerText rulerText;

    public UnityEngine.UI.Button CloseButton
    {
        get
        {
            return _closeButton;
        }
    }

    public RulerSystem.Editor.Presenter.RulerEditorPresenter RulerPresenter
    {
        get
        {
            return _rulerPresenter;
        }
    }

    public UIRulerXYZ XYZDsplay
    {
        get
        {
            return _xyzDsplay;
        }
    }

    public GameObject Toolbar
    {
        get
        {
            return _toolbar;
        }
    }

    public RulerSystem.Stub.ObjectHightlighterBase ObjectHighlighter
    {
        get
        {
            return _objectHighlighter;
        }
    }

    public AddMarkerButton5 AddMarkerButton
    {
        get
        {
            return _addMarkerButton;
        }
    }

    public GameObject PanelObject
    {
        get
        {
            return _panelObject;
        }
    }

    public Canvas Canvas
    {
        get
        {
            return _canvas;
        }
    }
}
