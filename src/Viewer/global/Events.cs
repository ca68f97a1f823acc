using System;
using System.Collections.Generic;

/// <summary>
/// Process-wide typed messages (input, resolution, rotation...): a subscriber for T gets every T sent
/// after it subscribed, in the order of subscription; CallSync hands the message to them at once.
/// </summary>
public static class Events
{
    private static readonly Dictionary<Type, List<Delegate>> handlers = new Dictionary<Type, List<Delegate>>();

    public static void Subscribe<T>(Action<T> handler)
    {
        List<Delegate> list;
        if (!handlers.TryGetValue(typeof(T), out list))
            handlers[typeof(T)] = list = new List<Delegate>();
        list.Add(handler);
    }

    public static void Unsubscribe<T>(Action<T> handler)
    {
        List<Delegate> list;
        if (handlers.TryGetValue(typeof(T), out list))
            list.Remove(handler);
    }

    public static void CallSync<T>(T message)
    {
        List<Delegate> list;
        if (!handlers.TryGetValue(typeof(T), out list))
            return;
        foreach (var d in list.ToArray())
            ((Action<T>)d)(message);
    }
}
