using UnityEngine;

namespace ui.common
{
    /// <summary>The control that holds the mouse (pressed on it, 0 when none); areas take and release it.</summary>
    public sealed class FocusManager : MonoBehaviour
    {
        public int HotControl { get; set; }
    }
}
