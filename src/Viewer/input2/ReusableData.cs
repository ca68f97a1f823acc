/*
 * Snapshots one frame of keyboard, gamepad D-pad, VR pad and browser back/forward input, and lets
 * consumers read or consume it. Refresh clears and rebuilds every source. The consume methods
 * remove or reset an entry, so later consumers in the same frame no longer see it. Edge detection
 * for the D-pad, VR pad and browser keys uses held state from the previous frame, kept outside the
 * consumable fields. Consuming a value therefore does not change the next frame's isDown or isUp.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace input2
{

    // https://unity3d.com/ru/learn/tutorials/topics/interface-essentials/input - the way to work with Mouse.
    // https://msdn.microsoft.com/en-us/library/system.windows.input.key(v=vs.110).aspx - Keys for keyboard
    public class ReusableData : IEditableReusableData
    {
        public float deltaTime { get; private set; }
        public bool anyKeyDown { get; private set; }
        public bool anyInputFocused { get; private set; }

        private KeyPress xboxUp { get; set; }
        private KeyPress xboxDown { get; set; }

        private KeyPress vrUp { get; set; }
        private KeyPress vrDown { get; set; }

        private BaseVRControllersInput vrInput;

        /// <summary>
        /// Number of trackable keys held this frame, reset by ClearKeyboardData. A hotkey can
        /// require this count to match exactly.
        /// </summary>
        public int pressedKeysCount { get; private set; }

        // field for speed up iterating
        private List<KeyCode> trackableKeys;

        /// <summary>
        /// Holds only keys that have some flag set this frame. A key that is absent reads as an
        /// all-false KeyPress.
        /// </summary>
        private Dictionary<KeyCode, KeyPress> keyboard;
        private KeyPress browserBack;
        private KeyPress browserForward;

        /// <summary>
        /// Held state from the previous Refresh. It is kept apart from xboxUp and xboxDown because
        /// those can be consumed and reset during the frame.
        /// </summary>
        private bool xboxWasPressedUp;
        private bool xboxWasPressedDown;

        private bool vrWasPressedUp;
        private bool vrWasPressedDown;


        public ReusableData()
        {
            // Every KeyCode value except those whose names contain Joystick or Mouse. The browser
            // mouse buttons are read separately in RefreshBrowserKeyData.
            trackableKeys = EnumUtil.GetValues<KeyCode>();
            trackableKeys.RemoveAll(ContainsJoistickOrMouse);

            keyboard = new Dictionary<KeyCode, KeyPress>();

            // Read once here. It may be null, and RefreshVRData checks for that.
            vrInput = Singleton<VRManager>.Instance.Controllers;
        }

        void IEditableReusableData.Refresh()
        {
            // Starts from Unity's own flag, then ORs in the press edges from the D-pad, the VR pad
            // and the browser keys.
            anyKeyDown = Input.anyKeyDown;

            RefreshCommonData();
            RefreshKeyboardData();

            anyKeyDown |= RefreshXboxData();
            anyKeyDown |= RefreshVRData();
            anyKeyDown |= RefreshBrowserKeyData();

        }

        private void RefreshCommonData()
        {
            deltaTime = Time.deltaTime;
            anyInputFocused = UIHelper.IsSomeInputFieldFocusedLastTwoFrames;
        }

        /// <summary>
        /// Clears the keyboard, D-pad, VR and browser values for the rest of the frame. The
        /// previous-frame held flags are left alone, so the next Refresh still compares against
        /// this frame's held state.
        /// </summary>
        public void ConsumeAllData()
        {
            ClearKeyboardData();
            ClearXboxData();
            ClearVRData();
            ClearBrowserKeyData();
        }

        private bool RefreshXboxData()
        {
            ClearXboxData();

            // One axis feeds both directions: a value above 0.01 means up, and the negated value
            // feeds down. For example, -1 gives up not pressed and down pressed.
            var update = Input.GetAxis("360DpadY");

            xboxUp = GetKeyPress(update, xboxWasPressedUp);
            xboxDown = GetKeyPress(-update, xboxWasPressedDown);

            // Saved from the fresh values before any consumer can reset them.
            xboxWasPressedUp = xboxUp.isPressed;
            xboxWasPressedDown = xboxDown.isPressed;

            return xboxUp.isDown || xboxDown.isDown;
        }

        private void ClearXboxData()
        {
            xboxUp = default(KeyPress);
            xboxDown = default(KeyPress);
        }

        KeyPress GetKeyPress(float value, bool wasPressed)
        {
            // Values up to 0.01 count as released, so small axis readings do not register a press.
            return new KeyPress(value > 0.01f, wasPressed);
        }

        /// <summary>
        /// Returns the stored value and resets it, so a second call in the same frame gets an
        /// all-false KeyPress.
        /// </summary>
        public KeyPress ConsumeXBoxUp()
        {
            var value = xboxUp;
            xboxUp = default(KeyPress);
            return value;
        }

        public KeyPress ConsumeXBoxDown()
        {
            var value = xboxDown;
            xboxDown = default(KeyPress);
            return value;
        }


        private bool RefreshVRData()
        {
            ClearVRData();

            // When there is no VR input, or the right pad is not used for scrolling, both values
            // stay default and the held flags become false.
            if (vrInput != null && vrInput.UseRightPadForGuiScroll)
            {
                vrUp = new KeyPress(vrInput.RightPadTop_Pressed(), vrWasPressedUp);
                vrDown = new KeyPress(vrInput.RightPadBottom_Pressed(), vrWasPressedDown);
            }

            vrWasPressedUp = vrUp.isPressed;
            vrWasPressedDown = vrDown.isPressed;

            return vrUp.isDown || vrDown.isDown;
        }

        private void ClearVRData()
        {
            vrUp = default(KeyPress);
            vrDown = default(KeyPress);
        }

        KeyPress UpdateXboxValue(float value, bool wasPressed)
        {
            var isPressed = value > 0.01f;
            var down = !wasPressed & isPressed;
            var up = wasPressed && !isPressed;

            return new KeyPress(down, isPressed, up);
        }

        public KeyPress ConsumeVRUp()
        {
            var value = vrUp;
            vrUp = default(KeyPress);
            return value;
        }

        public KeyPress ConsumeVRDown()
        {
            var value = vrDown;
            vrDown = default(KeyPress);
            return value;
        }


        /// <summary>
        /// Counts held keys first, then stores per-key state. Both passes read Unity's Input for
        /// the current frame.
        /// </summary>
        private void RefreshKeyboardData()
        {
            ClearKeyboardData();

            foreach (var key in trackableKeys)
            {
                var data = Input.GetKey(key);
                if (data)
                {
                    pressedKeysCount++;
                }
            }


            AccumulateKeysInput(trackableKeys);

        }

        private void ClearKeyboardData()
        {
            keyboard.Clear();
            pressedKeysCount = 0;
        }

        private void AccumulateKeysInput(List<KeyCode> keys)
        {
            foreach (var key in keys)
            {
                var isDown = Input.GetKeyDown(key);
                var isPressed = Input.GetKey(key);
                var isUp = Input.GetKeyUp(key);

                // Keys with no flag set are skipped, so absent keys read as all false.
                if (isDown || isPressed || isUp)
                {
                    var value = new KeyPress(isDown, isPressed, isUp);
                    keyboard[key] = value;
                }
            }
        }


        /// <summary>
        /// Returns true only when the key is present and went down this frame. The entry is removed
        /// even when the key was only held or released.
        /// </summary>
        public bool ConsumeKeyDown(KeyCode key)
        {
            KeyPress data;
            if (ConsumeKey(key, out data) && data.isDown)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads without removing, so later consumers still see the key.
        /// </summary>
        public bool IsKeyDown(KeyCode key)
        {
            KeyPress data;
            if (GetKeyData(key, out data) && data.isDown)
            {
                return true;
            }
            return false;
        }

        public bool IsKeyPressed(KeyCode key)
        {
            KeyPress data;
            if (GetKeyData(key, out data) && data.isPressed)
            {
                return true;
            }
            return false;
        }

        public KeyPress ConsumeKey(KeyCode key)
        {
            KeyPress value;
            ConsumeKey(key, out value);
            return value;
        }

        /// <summary>
        /// Removes the key's whole entry, so later consumers in the frame see nothing for it.
        /// Returns false with a default value when the key is absent.
        /// </summary>
        public bool ConsumeKey(KeyCode key, out KeyPress value)
        {
            if (GetKeyData(key, out value))
            {
                keyboard.Remove(key);
                return true;
            }

            return false;
        }

        public KeyPress GetKeyData(KeyCode key)
        {
            KeyPress value;
            GetKeyData(key, out value);
            return value;
        }

        public bool GetKeyData(KeyCode key, out KeyPress value)
        {
            if (keyboard.TryGetValue(key, out value))
            {
                return true;
            }

            value = default(KeyPress);
            return false;
        }

        bool ContainsJoistickOrMouse(KeyCode key)
        {
            var str = key.ToString();

            if (str.Contains("Joystick"))
            {
                return true;
            }

            if (str.Contains("Mouse"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Either physical key of each pair counts as the modifier. Alt also accepts AltGr.
        /// </summary>
        static readonly List<KeyCode> CTRL_ALTERNATIVES = new List<KeyCode>()
        {
            KeyCode.LeftControl, KeyCode.RightControl
        };

        static readonly List<KeyCode> SHIFT_ALTERNATIVES = new List<KeyCode>()
        {
            KeyCode.LeftShift, KeyCode.RightShift
        };

        static readonly List<KeyCode> ALT_ALTERNATIVES = new List<KeyCode>()
        {
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.AltGr
        };


        public bool AnyShiftPressed()
        {
            return SHIFT_ALTERNATIVES.Exists(
                alternative =>
                    IsKeyPressed(alternative)
                );
        }

        public bool AnyCtrlPressed()
        {
            return CTRL_ALTERNATIVES.Exists(
                alternative =>
                    IsKeyPressed(alternative)
                );
        }

        public bool AnyAltPressed()
        {
            return ALT_ALTERNATIVES.Exists(
                alternative =>
                    IsKeyPressed(alternative)
                );
        }

        /// <summary>
        /// Returns the combined browser-back state once; a later call in the same frame gets an
        /// all-false value.
        /// </summary>
        public KeyPress ConsumeBrowserBack()
        {
            var value = browserBack;
            browserBack = default(KeyPress);
            return value;
        }

        public KeyPress ConsumeBrowserForward()
        {
            var value = browserForward;
            browserForward = default(KeyPress);
            return value;
        }

        bool RefreshBrowserKeyData()
        {
            // Mouse buttons 3 and 4 act as back and forward, alongside the Windows browser virtual
            // keys.
            const KeyCode resharperBackKeycode = KeyCode.Mouse3;
            const KeyCode resharperForwardKeycode = KeyCode.Mouse4;

            var back = new KeyPress(Input.GetKeyDown(resharperBackKeycode), Input.GetKey(resharperBackKeycode), Input.GetKeyUp(resharperBackKeycode));
            var forward = new KeyPress(Input.GetKeyDown(resharperForwardKeycode), Input.GetKey(resharperForwardKeycode), Input.GetKeyUp(resharperForwardKeycode));

            KeyPress vkback = default(KeyPress);
            KeyPress vkforward = default(KeyPress);
            // GetAsyncKeyState reports key state regardless of focus, so it is read only while the
            // application is focused. Otherwise both virtual values stay default.
            if (Application.isFocused)
            {
                vkback = VirtualKeyCodeChecker.GetVirtualKeyPress(VKCode.VK_BROWSER_BACK);
                vkforward = VirtualKeyCodeChecker.GetVirtualKeyPress(VKCode.VK_BROWSER_FORWARD);
            }

            // The two sources merge through KeyPress(isPressed, wasPressed), with backUp passed as
            // the previous-state argument. If nothing is held and either source released, isUp is
            // true. If the key is held and neither source went down this frame, isDown is false.
            // If it is held and either source went down, isDown is true. For example, mouse button
            // 3 pressed this frame gives backDown true and backUp false, so isDown is true.
            var backDown = back.isPressed || vkback.isPressed;
            var backUp = (!backDown && (back.isUp || vkback.isUp)) || (backDown && (!back.isDown && !vkback.isDown));
            browserBack = new KeyPress(backDown, backUp);

            var forwardDown = forward.isPressed || vkforward.isPressed;
            var forwardUp = (!forwardDown && (forward.isUp || vkforward.isUp)) || (forwardDown && (!forward.isDown && !vkforward.isDown));
            browserForward = new KeyPress(forwardDown, forwardUp);

            return browserBack.isDown || browserForward.isDown;
        }

        void ClearBrowserKeyData()
        {
            browserBack = default(KeyPress);
            browserForward = default(KeyPress);
        }
    }
}
