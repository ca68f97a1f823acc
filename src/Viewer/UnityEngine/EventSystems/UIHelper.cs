using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The viewer's uGUI helpers: visibility on screen, focus and hover of the UI (which keeps navigation
    /// and hotkeys off the 3D view), shift-range toggling of lists, scroll offsets and names in the hierarchy.
    /// </summary>
    public static partial class UIHelper
    {
        /// <summary>An element that may or may not be present in the current data.</summary>
        public interface IExist
        {
            bool isExist { get; set; }
        }

        /// <summary>A passive control is shown but takes no clicks (greyed out).</summary>
        public static void SetPassive(Selectable element, bool passive)
        {
            element.interactable = !passive;
        }

        private static int lastFocusedFrame = -10;
        private static bool ignoreInput;

        /// <summary>While set (a navigation mode drives the view), the UI is taken as not hovered.</summary>
        public static bool IgnoreInput
        {
            get { return ignoreInput; }
            set { ignoreInput = value; }
        }

        private static GameObject Selected
        {
            get { return EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null; }
        }

        public static bool IsSomeInputFieldFocused
        {
            get
            {
                var selected = Selected;
                var field = selected != null ? selected.GetComponent<InputField>() : null;
                bool focused = field != null && field.isFocused;
                if (focused)
                    lastFocusedFrame = Time.frameCount;
                return focused;
            }
        }

        /// <summary>Also true in the frame after a field lost focus (the key that closed it is not a hotkey).</summary>
        public static bool IsSomeInputFieldFocusedLastTwoFrames
        {
            get { return IsSomeInputFieldFocused || Time.frameCount - lastFocusedFrame <= 1; }
        }

        public static bool IsAnyElementHovered
        {
            get { return !ignoreInput && EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(); }
        }

        public static bool IsAnyElementFocusedOrHovered
        {
            get { return IsSomeInputFieldFocused || IsAnyElementHovered; }
        }

        public static bool IsSomeInputFieldFocusedOrAnyElementHovered
        {
            get { return IsAnyElementFocusedOrHovered; }
        }

        public static bool IsVisible(Transform transform)
        {
            if (transform == null || !transform.gameObject.activeInHierarchy)
                return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && group.alpha <= 0f)
                    return false;
                var canvas = t.GetComponent<Canvas>();
                if (canvas != null && !canvas.enabled)
                    return false;
            }
            var rect = transform as RectTransform;
            return rect == null || IsVisible(ScreenRect(rect));
        }

        public static bool IsVisible(Component component)
        {
            return component != null && IsVisible(component.transform);
        }

        /// <summary>True when the screen rectangle overlaps the screen.</summary>
        public static bool IsVisible(Rect screenRect)
        {
            return screenRect.width > 0f && screenRect.height > 0f && screenRect.Overlaps(new Rect(0, 0, Screen.width, Screen.height));
        }

        private static Rect ScreenRect(RectTransform rect)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        /// <summary>
        /// The shift-click range from the anchor to the clicked item: every item in it takes the clicked
        /// item's new state (the opposite of its current one); changed lists those whose state differs.
        /// Without an anchor in the list the range is the clicked item alone.
        /// </summary>
        public static void ShiftToggle<T>(IList<T> items, T anchor, T clicked, out List<T> changed, out bool state) where T : class, ui6.IHasToggleState
        {
            state = clicked != null && !clicked.IsToggled;
            changed = new List<T>();
            int to = items.IndexOf(clicked);
            if (to < 0)
                return;
            int from = anchor != null ? items.IndexOf(anchor) : -1;
            if (from < 0)
                from = to;
            for (int i = System.Math.Min(from, to); i <= System.Math.Max(from, to); i++)
                if (items[i] != null && items[i].IsToggled != state)
                    changed.Add(items[i]);
        }

        /// <summary>How far the content is scrolled down from its top, in the view's units.</summary>
        public static float TopOffset(ScrollRect scroll, RectTransform viewport)
        {
            return scroll.content == null ? 0f : scroll.content.anchoredPosition.y;
        }

        public static void SetTopOffset(ScrollRect scroll, RectTransform viewport, float value)
        {
            if (scroll.content == null)
                return;
            float hidden = System.Math.Max(0f, scroll.content.rect.height - viewport.rect.height);
            var pos = scroll.content.anchoredPosition;
            pos.y = Mathf.Clamp(value, 0f, hidden);
            scroll.content.anchoredPosition = pos;
        }

        /// <summary>Sets the content's height; true when it changed (the list lays out again).</summary>
        public static bool SetAreaHeight(float height, ScrollRect scroll, RectTransform content, RectTransform scrollViewTransform)
        {
            if (content == null || Mathf.Approximately(content.rect.height, height))
                return false;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            return true;
        }

        /// <summary>The path of the object in the hierarchy ("Root/Panel/Button").</summary>
        public static string FullName(Transform element)
        {
            if (element == null)
                return string.Empty;
            var names = new List<string>();
            for (Transform t = element; t != null; t = t.parent)
                names.Add(t.gameObject.name);
            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        public static string FullName(Component element)
        {
            return element == null ? string.Empty : FullName(element.transform);
        }

        /// <summary>Cubic ease-in-out from a to b at t (0..1).</summary>
        public static float easeInOutCubic(float from, float to, float t)
        {
            t = Mathf.Clamp01(t);
            float k = t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
            return from + (to - from) * k;
        }

        /// <summary>The opaque color of a 0xRRGGBB number (16728128 is 0xFF4040).</summary>
        public static Color32 HexToRGB(int rgb)
        {
            return new Color32((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF), 255);
        }
    }
}
