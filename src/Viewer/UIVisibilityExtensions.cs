using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>Visibility of uGUI parts (a button, a canvas) asked the way iGUI elements are asked.</summary>
public static class UIVisibilityExtensions
{
    /// <summary>Shown: enabled, active in the hierarchy, on the screen (UIHelper's rule).</summary>
    public static bool IsVisible(this Behaviour component)
    {
        return component != null && component.enabled && UIHelper.IsVisible(component);
    }
}
