using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// A hotkey of a uGUI button: while the button is visible and interactable and no input field
    /// has focus, the key queues a click on it (the hotkeys controller picks by priority when several
    /// providers match).
    /// </summary>
    [RequireComponent(typeof(Button))]
    public sealed class HotkeyProvider : UnityEngine.EventSystems.UIBehaviour
    {
        [SerializeField]
        int priority;
        [SerializeField]
        ui.common.HotKeyDescriptor hotKey;

        public Button Holder { get; private set; }

        protected override void Start()
        {
            base.Start();
            Holder = GetComponent<Button>();
        }

        void Update()
        {
            if (Holder == null || !Holder.IsVisible() || !hotKey.IsAssign)
                return;
            if (!Input.anyKeyDown)
                return;
            if (!Holder.IsInteractable())
                return;
            if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
                return;
            if (!ui.common.HotKeyDescriptor.CheckIfIsActivated(hotKey))
                return;
            ui.common.HotkeysController.Instance.QueueAction(new HotKeyWrapper(Holder, hotKey.key, priority), null);
        }

        /// <summary>The key and its modifiers (written one after another), empty when none is set.</summary>
        public string GetHotKeys()
        {
            if (!hotKey.IsAssign) return string.Empty;
            string res = hotKey.key.ToString();
            if (hotKey.modifier1 != KeyCode.None)
                res += hotKey.modifier1.ToString();
            if (hotKey.modifier2 != KeyCode.None)
                res += hotKey.modifier2.ToString();
            return res;
        }

        sealed class HotKeyWrapper : ui.common.IHotKeyAction
        {
            readonly Button holder;

            public int Priority { get; private set; }
            public KeyCode keyDown { get; private set; }

            public HotKeyWrapper(Button holder, KeyCode keyDown, int priority)
            {
                this.holder = holder;
                Priority = priority;
                this.keyDown = keyDown;
            }

            public void Invoke(ui.common.EventWrapper e)
            {
                holder.onClick.Invoke();
            }

            public override string ToString()
            {
                return string.Format("name: {0}, priority: {1}", UnityHelpers.FullName(holder), Priority);
            }
        }
    }
}
