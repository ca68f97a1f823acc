/*
 * Polls Windows virtual key state and turns it into per-frame edges by remembering which keys were
 * held at the previous call.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace input2
{
    public class VirtualKeyCodeChecker
    {
        /// <summary>
        /// Static and shared by all callers, so each key should be polled once per frame. A second
        /// call in the same frame sees the updated set and reports no isDown.
        /// </summary>
        private static HashSet<VKCode> keysCurrentlyPressed = new HashSet<VKCode>();
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern short GetAsyncKeyState(byte keyCode);

        public static KeyPress GetVirtualKeyPress(VKCode keyCode)
        {
            var wasPressed = keysCurrentlyPressed.Contains(keyCode);
            var isPressed = IsVirtualKeyPressed(keyCode);

            if (!wasPressed & isPressed)
            {
                keysCurrentlyPressed.Add(keyCode);
            }
            else if (wasPressed && !isPressed)
            {
                keysCurrentlyPressed.Remove(keyCode);
            }

            return new KeyPress(isPressed, wasPressed);
        }

        // return true when the virtual button is pressed
        private static bool IsVirtualKeyPressed(VKCode keyCode)
        {
            // The high bit of GetAsyncKeyState's result is set while the key is held.
            return (GetAsyncKeyState((byte)keyCode) & 0x8000) != 0;
        }
    }
}
