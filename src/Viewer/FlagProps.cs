using System;
using System.Collections.Generic;

/// <summary>
/// One boolean worked out by the subclass from a list of boolean properties; it is worked out again
/// whenever one of them changes, and OnChanged fires only when the result changes.
/// </summary>
public abstract class FlagProps : IGetEventedProperty<bool>, IHasValue<bool>
{
    protected readonly IList<IGetEventedProperty<bool>> flags;
    private readonly Action<bool> onFlagChanged;
    private bool state;

    public event Action<bool> OnChanged;

    protected FlagProps(IList<IGetEventedProperty<bool>> props)
    {
        flags = new List<IGetEventedProperty<bool>>(props);
        onFlagChanged = v => Refresh();
        foreach (var p in flags)
            p.OnChanged += onFlagChanged;
        state = CalculateState();
    }

    /// <summary>Stops following the properties and forgets them (the value stays as it was).</summary>
    public void UnsubscribeAndClear()
    {
        foreach (var p in flags)
            p.OnChanged -= onFlagChanged;
        flags.Clear();
    }

    protected FlagProps(List<IGetEventedProperty<bool>> props) : this((IList<IGetEventedProperty<bool>>)props) { }

    protected FlagProps(params IGetEventedProperty<bool>[] props) : this((IList<IGetEventedProperty<bool>>)props) { }

    public bool Value { get { return state; } }

    protected abstract bool CalculateState();

    private void Refresh()
    {
        bool next = CalculateState();
        if (next == state)
            return;
        state = next;
        if (OnChanged != null)
            OnChanged(state);
    }
}

/// <summary>The name the callers give FlagsPropsAllTrue: true while every property is true.</summary>
public class AllTrueProps : FlagsPropsAllTrue
{
    public AllTrueProps(List<IGetEventedProperty<bool>> props) : base(props) { }
    public AllTrueProps(params IGetEventedProperty<bool>[] props) : base(props) { }
}

/// <summary>The name the callers give FlagsPropsAnyTrue: true while any property is true.</summary>
public class AnyTrueProps : FlagsPropsAnyTrue
{
    public AnyTrueProps(IList<IGetEventedProperty<bool>> props) : base(props) { }
    public AnyTrueProps(params IGetEventedProperty<bool>[] props) : base(props) { }
}

/// <summary>The name the callers give EventedPropetryNot: the negation of a boolean property.</summary>
public class PropertyNot : EventedPropetryNot
{
    public PropertyNot(IGetEventedProperty<bool> toReverse) : base(toReverse) { }
}
