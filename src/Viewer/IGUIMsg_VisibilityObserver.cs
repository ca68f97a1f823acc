using System;
using System.Collections.Generic;

/// <summary>
/// Whether any of a kind of message window is shown: the windows register their visibility, and Value
/// is true while any of them is visible.
/// </summary>
public abstract class MessagesVisibilityObserver : IGetEventedProperty<bool>
{
    private readonly List<IGetEventedProperty<bool>> messages = new List<IGetEventedProperty<bool>>();
    private bool state;

    public event Action<bool> OnChanged;

    public bool Value { get { return state; } }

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

/// <summary>Any message window shown (the clicks blocker covers the screen then).</summary>
public sealed class IGUIMsg_VisibilityObserver : MessagesVisibilityObserver
{
    public static void RegisterS(IGetEventedProperty<bool> visible)
    {
        aux.LSingleton<IGUIMsg_VisibilityObserver>.Instance.Register(visible);
    }
}

/// <summary>
/// Any message window with a scroll view shown: while one is, the scroll views behind it are passive, so
/// the mouse wheel scrolls only the message.
/// </summary>
public sealed class IGUIMsgWithScroll_VisibilityObserver : MessagesVisibilityObserver
{
    public static void RegisterS(IGetEventedProperty<bool> visible)
    {
        aux.LSingleton<IGUIMsgWithScroll_VisibilityObserver>.Instance.Register(visible);
    }

    public static event Action<bool> OnChangedS
    {
        add { aux.LSingleton<IGUIMsgWithScroll_VisibilityObserver>.Instance.OnChanged += value; }
        remove { aux.LSingleton<IGUIMsgWithScroll_VisibilityObserver>.Instance.OnChanged -= value; }
    }
}
