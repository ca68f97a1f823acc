using System;

/// <summary>What a button shows and does, joined to a button by its presenter: visible, interactable, and the click action.</summary>
public class IconButtonConnection : IIconButtonConnection
{
    private readonly Action click;

    public IconButtonConnection(IGetEventedProperty<bool> visible, IGetEventedProperty<bool> interactable, Action click)
    {
        this.visible = visible;
        this.interactable = interactable;
        this.click = click;
    }

    public IGetEventedProperty<bool> visible { get; private set; }
    public IGetEventedProperty<bool> interactable { get; private set; }

    public void Click()
    {
        if (click != null)
            click();
    }
}

/// <summary>An IconButtonConnection for a toggle button: it also gives the toggle's on/off state.</summary>
public class IconToggleButtonConnection : IconButtonConnection
{
    public IconToggleButtonConnection(IGetEventedProperty<bool> visible, IGetEventedProperty<bool> interactable, IGetEventedProperty<bool> state, Action click)
        : base(visible, interactable, click)
    {
        this.state = state;
    }

    public IGetEventedProperty<bool> state { get; private set; }
}

/// <summary>
/// A button connection with extra conditions: visible and interactable only while the wrapped
/// connection and the extra property (when one is given) say so; without a wrapped connection the button
/// is hidden. Clear stops following the properties.
/// </summary>
public class IconButtonConnectionWrapper2 : IIconButtonConnection
{
    private readonly IIconButtonConnection inner;
    private readonly Both visibleBoth;
    private readonly Both interactableBoth;

    public IconButtonConnectionWrapper2(IIconButtonConnection inner, IGetEventedProperty<bool> extraVisible, IGetEventedProperty<bool> extraInteractable)
    {
        this.inner = inner;
        visibleBoth = new Both(inner != null ? inner.visible : null, extraVisible, inner != null);
        interactableBoth = new Both(inner != null ? inner.interactable : null, extraInteractable, inner != null);
    }

    public IGetEventedProperty<bool> visible { get { return visibleBoth; } }
    public IGetEventedProperty<bool> interactable { get { return interactableBoth; } }

    public void Click()
    {
        if (inner != null)
            inner.Click();
    }

    public void Clear()
    {
        visibleBoth.Clear();
        interactableBoth.Clear();
    }

    /// <summary>True while both given properties are true (a missing one counts as true).</summary>
    private sealed class Both : IGetEventedProperty<bool>
    {
        private IGetEventedProperty<bool> a;
        private IGetEventedProperty<bool> b;
        private readonly bool present;
        private bool state;

        public event Action<bool> OnChanged;

        public Both(IGetEventedProperty<bool> a, IGetEventedProperty<bool> b, bool present)
        {
            this.a = a;
            this.b = b;
            this.present = present;
            if (a != null) a.OnChanged += Refresh;
            if (b != null) b.OnChanged += Refresh;
            state = Calculate();
        }

        public bool Value { get { return state; } }

        private bool Calculate()
        {
            return present && (a == null || a.Value) && (b == null || b.Value);
        }

        private void Refresh(bool ignored)
        {
            bool next = Calculate();
            if (next == state)
                return;
            state = next;
            if (OnChanged != null)
                OnChanged(state);
        }

        public void Clear()
        {
            if (a != null) a.OnChanged -= Refresh;
            if (b != null) b.OnChanged -= Refresh;
            a = null;
            b = null;
        }
    }
}
