using UnityEngine;

public static class BehaviourVisibility
{
    /// <summary>A uGUI control or canvas is visible while it is enabled in an active hierarchy.</summary>
    public static bool IsVisible(this Behaviour behaviour)
    {
        return behaviour != null && behaviour.isActiveAndEnabled;
    }
}
