using System;
using System.Collections.Generic;

namespace ui5
{
    /// <summary>
    /// Messages between uGUI panels that do not know each other: a message of type T goes to every
    /// handler subscribed for T.
    /// </summary>
    public static class EventMessagesBus
    {
        static readonly Dictionary<Type, Delegate> handlers = new Dictionary<Type, Delegate>();

        public static void Subscribe<T>(Action<T> handler)
        {
            Delegate current;
            handlers.TryGetValue(typeof(T), out current);
            handlers[typeof(T)] = Delegate.Combine(current, handler);
        }

        public static void Unsubscribe<T>(Action<T> handler)
        {
            Delegate current;
            if (handlers.TryGetValue(typeof(T), out current))
                handlers[typeof(T)] = Delegate.Remove(current, handler);
        }

        public static void Publish<T>(T message)
        {
            Delegate current;
            if (handlers.TryGetValue(typeof(T), out current) && current != null)
                ((Action<T>)current)(message);
        }
    }
}
