/*
 * Provides a color picker screen whose wheel, brightness slider, RGB sliders, RGB fields and hex
 * field are kept in step, along with several small reusable UI components. The wheel's
 * pickerController holds the selected color: its change events push the base color and brightness
 * out to every other control, and each control's change event sends its color back to the wheel. A
 * caller opens the picker with Show and a callback, and gets the final color when the picker is
 * closed or reset. ColorPropertyController stores any color as a full-value base color plus a
 * brightness, and the linked sliders build on it. The other types are an animator-driven toggle
 * button, a hotkey provider that queues a synthetic click, a message row view, a text button
 * wrapper and a canvas-toggled phases panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using KeyCode = UnityEngine.KeyCode;

namespace ui5
{
    /// <summary>
    /// Acts as a single modal picker shared through Instance. While visible it serves as an input
    /// blocker: Consume runs its Escape hotkey and then marks all input data consumed.
    /// </summary>
    [RequireComponent(typeof(Selectable))]
    public sealed class ColorPickerScreen : Screen5, IToggleConsumer
    {
        [SerializeField]
        RectTransform panelElement;
        [SerializeField]
        Button closeElement;
        [Header("Color"), SerializeField]
        Button colorNoneElement;

        [Header("Color wheel"), SerializeField]
        ColorPickerController pickerController;
        [SerializeField]
        ColorSliderController brightnessController;

        [Header("RGB"), SerializeField]
        ColorSliderController rSlider;
        [SerializeField]
        ColorInputField rText;
        [Space, SerializeField]
        ColorSliderController gSlider;
        [SerializeField]
        ColorInputField gText;
        [Space, SerializeField]
        ColorSliderController bSlider;
        [SerializeField]
        ColorInputField bText;
        [Space, SerializeField]
        ColorInputField hexText;

        /// <summary>
        /// Fully transparent black stands for "no color"; ResetHandler passes this value to the
        /// callback.
        /// </summary>
        public static Color32 ColorNone = new Color32(0, 0, 0, 0);
        /// <summary>
        /// Reads and writes go through the wheel controller, so the wheel holds the selected color.
        /// </summary>
        public Color SelectedColor
        {
            get { return pickerController.Color; }
            private set { pickerController.Color = value; }
        }

        List<TriggerData> hotkeys = new List<TriggerData>();
        public static ColorPickerScreen Instance { get { return Singleton<ColorPickerScreen>.Instance; } }
        Selectable focusHandler;
        Action<Color32> finishCallback;

        /// <summary>
        /// The features state that was current when Show ran. A later switch to any other state,
        /// except overlay boxes and modal screens, minimizes the picker.
        /// </summary>
        application.logic.ScreensEnum workingScreen;
        /// <summary>
        /// Selects obj only when an event system exists and is not already in the middle of a
        /// selection, because Unity rejects a nested SetSelectedGameObject call.
        /// </summary>
        public void FocusScreen(GameObject obj)
        {
            if (EventSystem.current != null && !EventSystem.current.alreadySelecting)
            {
                EventSystem.current.SetSelectedGameObject(obj);
            }
        }

        #region IToggleConsumer implementation

        public bool IsActive { get { return IsVisible; } }

        public void Consume(IReusableData inputData)
        {
            // Runs any matching hotkey first, then consumes everything left, so input does not
            // pass beyond the picker.
            Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }

        public void Fill(Input2Log log)
        {
            log.Add("Color Picker");
            TriggerData.Fill(log, hotkeys, true);
        }

        #endregion

        void InitializeHotkeys()
        {
            // Escape is bound to the close button, so it closes the picker and reports the current
            // color, just as a click does.
            hotkeys.Add(TriggerData.Generate(closeElement,new HotKeyConfig(KeyCode.Escape)));
        }
        protected override void Start()
        {
            base.Start();
            focusHandler = GetComponent<Selectable>();

            closeElement.onClick.AddListener(CloseHandler);
            colorNoneElement.onClick.AddListener(ResetHandler);

            // Changes to the wheel's base color, color or brightness all fan out to the brightness
            // slider and to the RGB and hex controls. Those controls report back through
            // brightness2wheel and rgb2Wheel.
            pickerController.OnBaseColorWasChanged += wheel2Brightness;

            pickerController.OnBaseColorWasChanged += wheel2rgb;
            pickerController.OnColorWasChanged += wheel2Brightness;
            pickerController.OnColorWasChanged += wheel2rgb;

            pickerController.OnBrightnessWasChanged += wheel2Brightness;
            pickerController.OnBrightnessWasChanged += wheel2rgb;

            brightnessController.OnColorWasChanged += brightness2wheel;

            rSlider.OnColorWasChanged += rgb2Wheel;
            gSlider.OnColorWasChanged += rgb2Wheel;
            bSlider.OnColorWasChanged += rgb2Wheel;

            rText.OnColorWasChanged += rgb2Wheel;
            gText.OnColorWasChanged += rgb2Wheel;
            bText.OnColorWasChanged += rgb2Wheel;
            hexText.OnColorWasChanged += rgb2Wheel;

            MinimizedWasChanged += minimized =>
            {
                isCloseActionAborted = !minimized && closeCouroutine != null;
            };

            // Registers with the input system as a blocker; IsActive ties the blocking to
            // IsVisible.
            LSingleton<Input2>.Instance.RegisterBlocker(this);

            InitializeHotkeys();
        }
        void Update()
        {
            if (IsMinimized)
            {
                return;
            }

            // Whenever no element inside the picker holds focus, focus returns to the screen's own
            // Selectable.
            if (focusHandler != null)
            {
                bool anyElementChild = UIHelper.IsElementInChildrenFocused(focusHandler.transform);
                if (!anyElementChild)
                {
                    FocusScreen(focusHandler.gameObject);
                }
            }
        }
        /// <summary>
        /// The BaseColor and Brightness setters of ColorPropertyController only call Refresh and do
        /// not raise OnColorWasChanged themselves.
        /// </summary>
        void wheel2Brightness()
        {
            brightnessController.BaseColor = pickerController.BaseColor;
            brightnessController.Brightness = pickerController.Brightness;
        }
        /// <summary>
        /// Every RGB slider and text field gets the same base color and brightness; each control's
        /// own Refresh decides what it displays.
        /// </summary>
        void wheel2rgb()
        {
            rSlider.BaseColor = pickerController.BaseColor;
            rSlider.Brightness = pickerController.Brightness;

            gSlider.BaseColor = pickerController.BaseColor;
            gSlider.Brightness = pickerController.Brightness;

            bSlider.BaseColor = pickerController.BaseColor;
            bSlider.Brightness = pickerController.Brightness;

            rText.BaseColor = pickerController.BaseColor;
            rText.Brightness = pickerController.Brightness;

            gText.BaseColor = pickerController.BaseColor;
            gText.Brightness = pickerController.Brightness;

            bText.BaseColor = pickerController.BaseColor;
            bText.Brightness = pickerController.Brightness;

            hexText.BaseColor = pickerController.BaseColor;
            hexText.Brightness = pickerController.Brightness;
        }
        void brightness2wheel(ColorPropertyController controller)
        {
            pickerController.Brightness = controller.Brightness;
        }
        /// <summary>
        /// An RGB or hex change passes both its base color and its brightness to the wheel in a
        /// single call.
        /// </summary>
        void rgb2Wheel(ColorPropertyController controller)
        {
            pickerController.SetColor(controller.BaseColor, controller.Brightness);
        }

        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            // Overlay boxes and modal screens can open over the picker without closing it.
            if (to == application.logic.ScreensEnum.MODAL_BOX
                || to == application.logic.ScreensEnum.MEASSAGE_BOX
                || to == application.logic.ScreensEnum.MODAL_SCREEN)
                return;
            // Leaving the state the picker was opened in hides it and forgets that state. The
            // finish callback is not called on this path.
            if (to != workingScreen)
            {
                workingScreen = application.logic.ScreensEnum.NONE;
                IsMinimized = true;
            }
        }

        /// <summary>
        /// Presets the wheel to color before opening; the other overload keeps whatever color was
        /// last selected.
        /// </summary>
        public void Show(Color32 color, Action<Color32> finilizer)
        {
            SelectedColor = color;
            Show(finilizer);
        }
        public void Show(Action<Color32> finilizer)
        {
            // Stores the current state so ProcessStateChanging can tell when the user moves away.
            // Any callback from an earlier Show is replaced.
            workingScreen = Singleton<application.logic.FeaturesController>.Instance.CurrentState;
            finishCallback = finilizer;
            IsMinimized = false;
        }
        void LateUpdate()
        {
            var l = IsVisible;
        }

        bool IsExternalClick
        {
            get
            {
                if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
                    return false;
                if (VRManager.RectangleContainsScreenPoint(panelElement, Input.mousePosition))
                    return false;
                return true;
            }
        }
        void ResetHandler()
        {
            // Choosing "none" reports the transparent ColorNone value to the callback and then
            // closes the picker.
            SelectedColor = ColorNone;
            CloseHandler();
        }
        void CloseHandler()
        {
            // The picker hides first, then SelectedColor goes to the callback if one is set. The
            // callback stays assigned, so a later close without a new Show reports to it again.
            IsMinimized = true;
            if (finishCallback != null)
                finishCallback(SelectedColor);
        }

        bool isCloseActionAborted;
        Coroutine closeCouroutine;
        IEnumerator CloseHandlerCoroutine()
        {
            yield return new WaitForSeconds(0.5f);
            if (!isCloseActionAborted)
            {
                CloseHandler();
            }
            isCloseActionAborted = false;
            closeCouroutine = null;
        }
    }

    /// <summary>
    /// Stores a color as a base color scaled to full HSV value, plus a brightness, so Color is
    /// BaseColor with r, g and b multiplied by Brightness. For example, setting Color to (0.4, 0.2,
    /// 0, 1) gives value 0.4, base (1, 0.5, 0, 1) and brightness 0.4, and reading Color returns
    /// (0.4, 0.2, 0, 1).
    /// </summary>
    public abstract class ColorPropertyController : MonoBehaviour
    {
        /// <summary>
        /// The color axis this control edits. ChangeModel handles Value and Alpha on their own and
        /// treats every other axis as a whole new color.
        /// </summary>
        [SerializeField]
        protected uCP.ColorAxis property;

        float _brightness;
        Color _baseColor;

        protected abstract void Refresh();

        public Color Color
        {
            get
            {
                Color color = BaseColor;
                color.r *= Brightness;
                color.g *= Brightness;
                color.b *= Brightness;
                return color;
            }
            protected set
            {
                // For a near-black color (value 0.001 or below), the old base RGB is kept so the
                // hue survives. Only alpha and brightness change, which avoids dividing by a
                // near-zero value.
                var hsvColor = (uCP.HSV)value;

                // We should get color with max values
                if (hsvColor.v > 0.001)
                {
                    _baseColor = value;
                    _baseColor.r /= hsvColor.v;
                    _baseColor.g /= hsvColor.v;
                    _baseColor.b /= hsvColor.v;
                }
                _baseColor.a = value.a;
                _brightness = hsvColor.v;

                // Unlike the Brightness and BaseColor setters, this setter raises
                // OnColorWasChanged, which is what feeds a control's change back to the wheel.
                Refresh();
                FireColorWasChanged();
            }
        }
        public event Action<ColorPropertyController> OnColorWasChanged;
        protected void FireColorWasChanged()
        {
            if (OnColorWasChanged != null)
                OnColorWasChanged(this);
        }

        public float Brightness
        {
            get { return _brightness; }
            set
            {
                _brightness = value;
                Refresh();
            }
        }
        public Color BaseColor
        {
            get { return _baseColor; }
            set
            {
                _baseColor = value;
                Refresh();
            }
        }

        protected virtual void Start()
        {
        }

        /// <summary>
        /// Turns a color picked in this control into a model change. The Value axis sets only the
        /// brightness and the Alpha axis only the base alpha, each raising the event directly;
        /// every other axis replaces the whole color through the Color setter.
        /// </summary>
        protected void ChangeModel(Color color)
        {
            var hsvColor = (uCP.HSV)color;
            switch (property)
            {
                case uCP.ColorAxis.Value:
                    {
                        Brightness = hsvColor.v;
                        FireColorWasChanged();
                    }
                    break;
                case uCP.ColorAxis.Alpha:
                    {
                        _baseColor.a = hsvColor.a;
                        FireColorWasChanged();
                    }
                    break;
                default:
                    {
                        // A color that is not black but has zero alpha is made opaque, so a picked
                        // hue is not left invisible. Pure black keeps its alpha.
                        if (!Mathf.Approximately(color.r, 0f) || !Mathf.Approximately(color.g, 0f) || !Mathf.Approximately(color.b, 0f))
                        {
                            if (Mathf.Approximately(color.a, 0f))
                            {
                                color.a = 1;
                            }
                        }
                        Color = color;
                    }
                    break;
            }
        }
    }
    [RequireComponent(typeof(uCP.GetColorInRect))]
    public sealed class ColorSliderController : ColorPropertyController
    {
        /// <summary>
        /// Fetched in Start. Refresh paints the gradation rect with BaseColor and gives this picker
        /// the brightness-scaled Color.
        /// </summary>
        uCP.GetColorInRect colorPicker;
        [SerializeField]
        uCP.GradationRect colorRect;

        protected override void Refresh()
        {
            colorRect.Color = BaseColor;
            colorPicker.Color = Color;
        }

        protected override void Start()
        {
            base.Start();
            colorPicker = GetComponent<uCP.GetColorInRect>();
            // Picks made in the rect flow through ChangeModel, which raises OnColorWasChanged for
            // the screen to relay to the wheel.
            colorPicker.OnColorWasChanged += delegate
            {
                ChangeModel(colorPicker.Color);
            };
        }
    }

    /// <summary>
    /// Mirrors IsOn and interactability into the animator bools "toggled" and "passive", and hover
    /// into "hovered". A click only raises clickCallback and leaves IsOn alone, so the listener
    /// decides whether to call Toggle, On or Off.
    /// </summary>
    public class AnimatedToggleButton5 : MonoBehaviour, IToggle5, IPointerEnterHandler, IPointerExitHandler
    {
        public event Action clickCallback;

        [SerializeField]
        Animator animator;
        [SerializeField]
        Button button;

        public bool IsOn { get; private set; }

        public bool IsInteractable
        {
            get { return button.interactable; }
        }

        void Awake()
        {
            button.onClick.AddListener(DispatchClick);
            animator.SetBool("hovered", false);
            animator.SetBool("toggled", IsOn);
            animator.SetBool("passive", !IsInteractable);
            // Keeps the animator state while the object is disabled, so the toggled look survives
            // being hidden and shown again.
            animator.keepAnimatorControllerStateOnDisable = true;
        }

        public void SetInteractable(bool interactable)
        {
            button.interactable = interactable;
            animator.SetBool("passive", !interactable);
        }

        public void SetState(bool on)
        {
            IsOn = on;
            animator.SetBool("toggled", IsOn);
        }

        public void On()
        {
            SetState(on: true);
        }
        public void Off()
        {
            SetState(on: false);
        }
        public void Toggle()
        {
            SetState(!IsOn);
        }

        void DispatchClick()
        {
            if (clickCallback != null)
            {
                clickCallback();
            }
        }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
        {
            // A non-interactable button gets no hover highlight, but leaving the button always
            // clears it.
            if (IsInteractable)
            {
                animator.SetBool("hovered", true);
            }
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
        {
            animator.SetBool("hovered", false);
        }
    }
    /// <summary>
    /// Each frame a key is pressed, if its Area5 is visible and interactable, a hotkey is assigned
    /// and no input field was focused in the last two frames, a matching key press queues a
    /// synthetic left click on the area with this provider's priority.
    /// </summary>
    [RequireComponent(typeof(Area5))]
    public sealed class Area5HotkeyProvider : UnityEngine.EventSystems.UIBehaviour
    {
        [SerializeField]
        int priority;
        [SerializeField]
        ui.common.HotKeyDescriptor hotKey;

        public Area5 Holder { get; private set; }
        protected override void Start()
        {
            base.Start();
            Holder = GetComponent<Area5>();
        }

        void Update()
        {
            // Holder is set in Start, and Unity runs Start before the first Update, so Holder is
            // assigned here.
            if (!UIHelper.IsVisible(Holder) || !hotKey.IsAssign)
                return;
            if (!Input.anyKeyDown)
                return;
            if (!Holder.IsInteractable())
                return;
            if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
                return;
            CheckHotKey();
        }
        void CheckHotKey()
        {
            if (!ui.common.HotKeyDescriptor.CheckIfIsActivated(hotKey))
                return;

            ui.common.HotkeysController.Instance.QueueAction(
                new HotKeyWrapper(Holder, hotKey.key, priority)
                , null
                );
        }

        /// <summary>
        /// Joins the names of the key and its modifiers with no separator, key first. For example,
        /// key A with LeftControl as modifier1 gives "ALeftControl". Returns an empty string when
        /// no hotkey is assigned.
        /// </summary>
        public string GetHotKeys()
        {
            if (!hotKey.IsAssign) return string.Empty;
            
            string res = hotKey.key.ToString();
            if (hotKey.modifier1 != KeyCode.None)
            {
                res += hotKey.modifier1.ToString();
            }
            if (hotKey.modifier2 != KeyCode.None)
            {
                res += hotKey.modifier2.ToString();
            }
            return res;
        }

        #region Nested type: HotKeyWrapper

        sealed class HotKeyWrapper : ui.common.IHotKeyAction
        {
            readonly Area5 holder;

            #region IHotKeyAction implementation

            public int Priority { get; private set; }
            public KeyCode keyDown { get; private set; }


            #endregion

            public HotKeyWrapper(Area5 holder, KeyCode keyDown, int priority)
            {
                this.holder = holder;
                Priority = priority;
                this.keyDown = keyDown;
            }

            /// <summary>
            /// Builds a single left click on the current event system and delivers it straight to
            /// the holder's OnPointerClick.
            /// </summary>
            public void Invoke(ui.common.EventWrapper e)
            {
                var evt = new PointerEventData(EventSystem.current)
                {
                    button = PointerEventData.InputButton.Left,
                    clickCount = 1
                };
                holder.OnPointerClick(evt);
            }

            public override string ToString()
            {
                return string.Format("name: {0}, priority: {1}", UnityHelpers.FullName(holder), Priority);
            }
        }

        #endregion
    }
    public sealed class MultilineMessageView : MonoBehaviour
    {
        [SerializeField]
        ZText messageElement;
        [SerializeField]
        Hyperlink hyperlink;

        /// <summary>
        /// Places this row at siblingIndex among its siblings, then sets its text and the
        /// hyperlink's link list.
        /// </summary>
        public void Refresh(string value, int siblingIndex, IList<UIHelper.Link> links)
        {
            transform.SetSiblingIndex(siblingIndex);
            messageElement.text = value;
            hyperlink.ExternalLinks = links;
        }
    }

    [Serializable]
    public class TextButton5 : MonoBehaviour
    {
        public Button button;
        public UnityEngine.UI.Text label;

        public Button.ButtonClickedEvent onClick
        {
            get
            {
                return button.onClick;
            }
            set
            {
                button.onClick = value;
            }
        }

        public string text
        {
            get
            {
                return label.text;
            }
            set
            {
                label.text = value;
            }
        }
    }

    /// <summary>
    /// Shows and hides the phases list by enabling its Canvas, not by deactivating the object. The
    /// IsVisible setter calls the will- and did-appear or disappear hooks in order. The nested
    /// UI3Panel adapts the panel to IPanelChild, and the close button only raises that adapter's
    /// Closed event.
    /// </summary>
    public sealed class PhasesPanel : MonoBehaviour
    {
        [SerializeField]
        PhasesListController controller;
        [NonSerialized]
        Canvas canvas;

        [Header("Toolbar"), SerializeField]
        Button closeElement;
        bool _isVisble = false;

        public ui.screens.IPanelChild ui3Panel { get { return _ui3Panel; } }
        public static PhasesPanel Instance { get { return Singleton<PhasesPanel>.Instance; } }
        void Awake()
        {
        }
        void Start()
        {
            canvas = GetComponent<Canvas>();

            closeElement.onClick.AddListener(Close);
        }

        void Close()
        {
            ui3Panel.FireClosed();
        }

        public PhasesListController Controller
        {
            get { return controller; }
        }
        UI3Panel _ui3Panel = new UI3Panel();

        /// <summary>
        /// Reads and writes visibility on the singleton Instance, not on the panel that owns this
        /// object; Minimize does nothing.
        /// </summary>
        class UI3Panel : ui.screens.IPanelChild
        {

            #region IPanelChild implementation

            public event Action Closed;
            public void FireClosed()
            {
                if (Closed != null)
                    Closed();
            }

            public bool Visible
            {
                get
                {
                    return Instance.IsVisible;
                }
                set
                {
                    Instance.IsVisible = value;
                }
            }

            public void Minimize()
            {
            }

            public void Open()
            {
                Visible = true;
            }
            public void Hide()
            {
                Visible = false;
            }
            #endregion

            public Transform Parent { get; set; }
        }
        public void OnViewWillAppear()
        {
        }
        public void OnViewDidAppear()
        {
            Refresh();
        }
        public void OnViewWillDisappear()
        {
        }
        public void OnViewDidDisappear()
        {
            // On hiding, the controller is reset, and Refresh then disables the canvas.
            controller.Reset();
            Refresh();
        }

        void Refresh()
        {
            // Skips the work while the object is inactive or disabled; otherwise the canvas
            // follows IsVisible, and a refresh is requested only when the panel is visible.
            if (!isActiveAndEnabled)
                return;
            canvas.enabled = IsVisible;
            if (!IsVisible)
                return;
            RefreshElements();
        }

        void RefreshElements()
        {
            controller.FireRefreshRequest();
        }

        public bool IsVisible
        {
            get { return _isVisble; }
            private set
            {
                // Setting the same value does nothing, so the hooks fire only on a real change:
                // the will-hook runs while the old value still holds, then the field changes, then
                // the did-hook runs.
                if (_isVisble == value)
                    return;
                if (_isVisble)
                {
                    OnViewWillDisappear();
                }
                else
                {
                    OnViewWillAppear();
                }
                _isVisble = value;
                if (_isVisble)
                    OnViewDidAppear();
                else
                    OnViewDidDisappear();
            }
        }
    }

}
