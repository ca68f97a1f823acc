using System;
using System.Collections.Generic;

/// <summary>
/// True while a predicate holds for another property's value; worked out again on each change of
/// it, and OnChanged fires only when the result changes.
/// </summary>
public class PredicateProp<T> : EventedPropertyGet<bool>
{
    readonly Func<T, bool> predicate;
    readonly IGetEventedProperty<T> source;

    public PredicateProp(Func<T, bool> predicate, IGetEventedProperty<T> source) : base(false)
    {
        this.predicate = predicate;
        this.source = source;
        Value = predicate(source.Value);
        source.OnChanged += v => Value = predicate(v);
    }
}
