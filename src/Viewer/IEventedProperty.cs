/*
 * A change-notifying property whose Value can also be set; the new Value hides the read-only Value
 * inherited from both base interfaces.
 */
using UnityEngine;

public interface IEventedProperty<T> : IGetEventedProperty<T>, IHasValue<T>
{
    new T Value { get; set; }
}
