using application.logic;
using UnityEngine;

/// <summary>
/// The interactive (navigated) camera's input sources. Each source is a component that turns device
/// messages into AdvancedCamera injections; it listens to its messages while enabled
/// (InputSubscribe/InputUnsubscribe) and hears every screen change (OnScreenWasChanged).
/// </summary>
public static class InteractiveCamera
{
    /// <summary>An input source of the navigated camera.</summary>
    public abstract class Input : MonoBehaviour
    {
        private AdvancedCamera camera;
        private bool subscribed;
        private FeaturesController features;

        /// <summary>The camera the input drives: the one on this object, else the scene's.</summary>
        protected AdvancedCamera advancedCamera
        {
            get
            {
                if (camera == null)
                    camera = GetComponent<AdvancedCamera>() ?? AdvancedCamera.Instance;
                return camera;
            }
        }

        /// <summary>
        /// Whether input is to reach the camera now: the component is on, and either navigation mode
        /// is on, or a model is loaded on a navigation screen with no UI element focused or hovered.
        /// </summary>
        protected virtual bool IsActive
        {
            get
            {
                if (!isActiveAndEnabled)
                    return false;
                if (NavigationManager.IsThisNavigationMode)
                    return true;
                return Scene.vimRoot != null && NavigationManager.IsThisNavigationCompatibleState && !UIHelper.IsAnyElementFocusedOrHovered;
            }
        }

        protected virtual void Awake()
        {
        }

        protected virtual void Start()
        {
            features = aux.Singleton<FeaturesController>.Instance;
            if (features != null)
                features.CurrentStateChanged += OnScreenWasChanged;
        }

        protected virtual void OnEnable()
        {
            if (subscribed)
                return;
            subscribed = true;
            InputSubscribe();
        }

        protected virtual void OnDisable()
        {
            if (!subscribed)
                return;
            subscribed = false;
            InputUnsubscribe();
        }

        protected virtual void OnDestroy()
        {
            if (features != null)
                features.CurrentStateChanged -= OnScreenWasChanged;
            features = null;
        }

        /// <summary>Subscribes the input messages the source handles (called when it is enabled).</summary>
        protected virtual void InputSubscribe()
        {
        }

        /// <summary>Drops what InputSubscribe subscribed (called when it is disabled).</summary>
        protected virtual void InputUnsubscribe()
        {
        }

        /// <summary>The screen changed from one state to another.</summary>
        protected virtual void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
        {
        }
    }

    /// <summary>
    /// An input source of desktop players (keyboard, mouse, gamepad): off on the phone and tablet
    /// players, where touch drives the camera.
    /// </summary>
    public abstract class StandalongPlatfornInput : Input
    {
        protected override void Awake()
        {
            base.Awake();
            if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
                enabled = false;
        }
    }
}
