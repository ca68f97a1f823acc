using System;
using UnityEngine;

namespace ui.common
{
    /// <summary>A hotkey set in the inspector: a key and up to two modifiers held with it.</summary>
    [Serializable]
    public struct HotKeyDescriptor
    {
        public KeyCode key;
        public KeyCode modifier1;
        public KeyCode modifier2;

        public bool IsAssign { get { return key != KeyCode.None; } }

        /// <summary>Whether the key went down this frame with its modifiers held.</summary>
        public static bool CheckIfIsActivated(HotKeyDescriptor hotKey)
        {
            if (!hotKey.IsAssign || !Input.GetKeyDown(hotKey.key))
                return false;
            if (hotKey.modifier1 != KeyCode.None && !Input.GetKey(hotKey.modifier1))
                return false;
            if (hotKey.modifier2 != KeyCode.None && !Input.GetKey(hotKey.modifier2))
                return false;
            return true;
        }
    }
}
