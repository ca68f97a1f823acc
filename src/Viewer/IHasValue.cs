/*
 * Base read-only access to a value of type T, extended by both evented property interfaces.
 */
using UnityEngine;

public interface IHasValue<T>
{
    T Value { get; }
}
