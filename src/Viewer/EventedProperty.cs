using System.Collections.Generic;

/// <summary>
/// A value with a public setter that raises OnChanged when the set value differs from the held one
/// (by the comparer given, else the default equality).
/// </summary>
public class EventedProperty<T> : EventedPropertyGet<T>, IEventedProperty<T>
{
    public EventedProperty(T defaultVal = default(T), IEqualityComparer<T> comaprer = null) : base(defaultVal, comaprer) { }

    public new T Value
    {
        get { return base.Value; }
        set { base.Value = value; }
    }
}
