using System;
using System.Collections.Generic;

/// <summary>
/// Whether any message window is shown: message windows register their visibility, and Value is true
/// while any of them is visible (the clicks blocker covers the screen then).
/// </summary>
public sealed class IGUIMsg_VisibilityObserver : IGetEventedProperty<bool>
{
    private readonly List<IGetEventedProperty<bool>> messages = new List<IGetEventedProperty<bool>>();
    private bool state;

    public event Action<bool> OnChanged;

    public bool Value { get { return state; } }

    public static void RegisterS(IGetEventedProperty<bool> visible)
    {
        aux.LSingleton<IGUIMsg_VisibilityObserver>.Instance.Register(visible);
    }

    public void Register(IGetEventedProperty<bool> visible)
    {
        if (visible == null || messages.Contains(visible))
            return;
        messages.Add(visible);
        visible.OnChanged += v => Refresh();
        Refresh();
    }

    private void Refresh()
    {
        bool any = messages.Exists(m => m.Value);
        if (any == state)
            return;
        state = any;
        if (OnChanged != null)
            OnChanged(state);
    }
}
