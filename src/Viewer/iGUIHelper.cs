using iGUI;
using UnityEngine;

/// <summary>The viewer's helpers for iGUI elements: visibility, text height, touches, message windows.</summary>
public static class iGUIHelper
{
    /// <summary>Shown: enabled in an active hierarchy with every container enabled.</summary>
    public static bool IsVisible(this iGUIElement element)
    {
        return element != null && element.visible;
    }

    /// <summary>Shown: active in the hierarchy, on the screen (UIHelper's rule for uGUI objects).</summary>
    public static bool IsVisible(this Transform transform)
    {
        return UIHelper.IsVisible(transform);
    }

    /// <summary>The height the text takes at this width in this style (word wrap on).</summary>
    public static float CalculateHeight(string text, GUIStyle style, float width)
    {
        var measure = new GUIStyle(style ?? new GUIStyle()) { wordWrap = true };
        return measure.CalcHeight(new GUIContent(text ?? string.Empty), width);
    }

    /// <summary>The first touch of this frame; false when there is none.</summary>
    public static bool Touch(out TouchInput.Touch touch)
    {
        touch = new TouchInput.Touch();
        if (TouchInput.touchCount < 1)
            return false;
        touch = TouchInput.GetTouch(0);
        return true;
    }

    /// <summary>
    /// Registers a message window's visibility with the message observer. With onlyEnable the window
    /// counts only while its observer component is enabled.
    /// </summary>
    public static void RegisterMsg(this IGetEventedProperty<bool> visibleProp, bool onlyEnable, object observer)
    {
        var behaviour = observer as Behaviour;
        if (onlyEnable && behaviour != null)
            IGUIMsg_VisibilityObserver.RegisterS(new AllTrueProps(visibleProp, new EnabledProp(behaviour)));
        else
            IGUIMsg_VisibilityObserver.RegisterS(visibleProp);
    }

    /// <summary>Makes the items of a scroll view ignore the mouse while the view is hidden.</summary>
    public static void SetScrollsContainerPassive(iGUIScrollView scrollView, bool visible)
    {
        if (scrollView == null)
            return;
        scrollView.passive = !visible;
        foreach (var item in scrollView.items)
            item.passive = !visible;
    }

    /// <summary>Whether a component is enabled, read when asked (no event: it is only combined with others).</summary>
    private sealed class EnabledProp : IGetEventedProperty<bool>
    {
        private readonly Behaviour behaviour;
        public EnabledProp(Behaviour behaviour) { this.behaviour = behaviour; }
        public bool Value { get { return behaviour != null && behaviour.isActiveAndEnabled; } }
        public event System.Action<bool> OnChanged { add { } remove { } }
    }
}
