using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5
{
    public static class CanvasExtensions
    {
        /// <summary>The canvas draws: it is enabled, active and on screen (no hidden canvas or group above it).</summary>
        public static bool IsVisible(this Canvas canvas)
        {
            return canvas != null && canvas.enabled && UIHelper.IsVisible(canvas);
        }
    }
}
