/*
 * A toggle consumer that also raises OnInteracted, an event without arguments.
 */
using System;

namespace input2
{
    public interface IInteractableConsumer : IToggleConsumer, IConsumer
    {
        event Action OnInteracted;
    }
}
