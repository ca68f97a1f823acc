/*
 * Holds a value that raises OnChanged only when a write actually changes it under the chosen
 * comparer. It also derives a boolean property that is true while another evented property equals
 * a target value. The observer computes its flag once when built, then recomputes it on every
 * change of the source, so its own OnChanged fires only when the match result flips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EventedPropertyGet<T> : IGetEventedProperty<T> {
	private T _prop;
    private IEqualityComparer<T> comaprer;

    public T Value {
        get {
            return _prop;
        }
        protected set {
            T prevValue = _prop;
            _prop = value;
            // The old value is compared with the new one, so writing an equal value raises
            // nothing.
            if (!comaprer.Equals(prevValue, _prop) && OnChanged != null)
                OnChanged(_prop);
        }
    }

    public event Action<T> OnChanged;

    public EventedPropertyGet(T defaultVal = default(T), IEqualityComparer<T> comaprer = null) {
        if (comaprer != null)
            this.comaprer = comaprer;
        else
            this.comaprer = EqualityComparer<T>.Default;

        _prop = defaultVal;
    }
}

public class EventedPropObserver<T> : EventedPropertyGet<bool> {
    T targetValue;
    IGetEventedProperty<T> sourceProp;
    private IEqualityComparer<T> comaprer;

    public EventedPropObserver(T targetValue, IGetEventedProperty<T> sourceProp, IEqualityComparer<T> comaprer = null) : base(false, null) {
        if (comaprer != null)
            this.comaprer = comaprer;
        else
            this.comaprer = EqualityComparer<T>.Default;

        this.targetValue = targetValue;
        this.sourceProp = sourceProp;

        // This runs before the subscription so the flag starts correct; no one can be subscribed
        // to OnChanged yet, so no event fires here.
        RefreshValue();
        sourceProp.OnChanged += v => RefreshValue();
    }

    void RefreshValue() {
        Value = comaprer.Equals(targetValue, sourceProp.Value);
    }
}
