using System.Collections.Generic;

/// <summary>A value that may be absent, held by reference (null: not set); two hold the same value when their values are equal.</summary>
public sealed class RefNullable<T> where T : struct
{
    public T Value;

    public RefNullable(T value)
    {
        Value = value;
    }

    public override bool Equals(object obj)
    {
        var other = obj as RefNullable<T>;
        return other != null && EqualityComparer<T>.Default.Equals(Value, other.Value);
    }

    public override int GetHashCode()
    {
        return EqualityComparer<T>.Default.GetHashCode(Value);
    }

    public override string ToString()
    {
        return Value.ToString();
    }
}
