/*
 * Wraps a boolean evented property and exposes its negation. Each change of the wrapped value is
 * forwarded as a change event that carries the negated Value.
 */
using System;
using UnityEngine;
public class EventedPropetryNot : IGetEventedProperty<bool> {
    private IGetEventedProperty<bool> toReverse;
    public EventedPropetryNot(IGetEventedProperty<bool> toReverse) {
        this.toReverse = toReverse;
        toReverse.OnChanged += ToReverse_OnChanged;
    }
    public bool Value {
        get {
            return !toReverse.Value;
        }
    }
    public event Action<bool> OnChanged;
    /// <summary>
    /// The incoming value is ignored; Value is re-read, which returns its negation.
    /// </summary>
    private void ToReverse_OnChanged(bool valueToReverse) {
        if (OnChanged != null)
            OnChanged.Invoke(Value);
    }
}
