/*
 * A readable value plus an OnChanged event that carries a value of type T.
 */
using UnityEngine;
using System;

public interface IGetEventedProperty<T> : IHasValue<T>
{
    event Action<T> OnChanged;
}
