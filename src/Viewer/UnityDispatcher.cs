/*
 * Runs actions and coroutines that other threads submit on Unity's main thread. BeginInvoke adds
 * work to an aux queue under a lock. Each LateUpdate first runs the current queue, then swaps the
 * aux queue in, so work runs on the LateUpdate after the one it was queued before. Invoke and
 * Invoke2 block the calling thread, yielding in a loop until the work has finished, so they need
 * LateUpdate to keep running on another thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class UnityDispatcher : MonoBehaviour
{
    static private object actionsLocker = new object();
    static private Queue<Action> actionsQueue = new Queue<Action>();
    static private Queue<Action> actionsQueueAux = new Queue<Action>();

    public static void BeginInvoke(Action action)
    {
        lock (actionsLocker)
        {
            actionsQueueAux.Enqueue(action);
        }
    }

    public static void Invoke(Action action)
    {
        bool done = false;
        BeginInvoke(() =>
        {
            try
            {
                action();
            }
            finally
            {
                // The finally block sets done even when the action throws, so the waiting thread
                // is released.
                done = true;
            }
        });
        while (!done)
        {
            Thread.Sleep(0);
        }
    }

    static private object coroutineLocker = new object();
    static private Queue<IEnumerator> coroutineQueue = new Queue<IEnumerator>();
    static private Queue<IEnumerator> coroutineQueueAux = new Queue<IEnumerator>();

    /// <summary>
    /// Maps each started enumerator to false while it runs and to true once it has finished.
    /// Entries are never removed.
    /// </summary>
    static private readonly IDictionary<IEnumerator, bool> _actionsInProgreess = new Dictionary<IEnumerator, bool>();

    static private IDictionary<IEnumerator, bool> ActionsInProgreess
    {
        get
        {
            lock (coroutineLocker)
            {
                return _actionsInProgreess;
            }
           
        }
    } 

    public static void BeginInvoke(IEnumerator action)
    {
        lock (coroutineLocker)
        {
            coroutineQueueAux.Enqueue(action);
        }
    }

    public static void Invoke2(Func<IEnumerator> action)
    {
        var enumerator = action();
        BeginInvoke(enumerator);
        bool done = false;
        while (true)
        {
            lock (coroutineLocker)
            {
                // Until LateUpdate starts the coroutine, the enumerator has no entry, so the wait
                // continues.
                if (ActionsInProgreess.TryGetValue(enumerator, out done) && done)
                {
                    break;
                }
            }
            Thread.Sleep(0);
        }
    } 

    IEnumerator Coroutine(IEnumerator enumerator)
    {
        lock (coroutineLocker)
        {
            ActionsInProgreess[enumerator] = false;
        }
        try
        {
            while (enumerator.MoveNext())
            {
                // Whatever the enumerator yields is ignored: it advances exactly one step per
                // frame, at the end of the frame.
                yield return new WaitForEndOfFrame();
            }
        }
        finally
        {
            // Marks the enumerator done once its loop has ended.
            lock (coroutineLocker)
            {
                ActionsInProgreess[enumerator] = true;
            }
        }
    } 

    void LateUpdate()
    {
        lock (actionsLocker)
        {
            while (actionsQueue.Count > 0)
            {
                var action = actionsQueue.Dequeue();
                if (action != null)
                {
                    action.Invoke();
                }
            }
            // The swap happens under the lock, so anything enqueued meanwhile lands in the new
            // current queue and runs on the next LateUpdate.
            actionsQueue = actionsQueueAux;
            actionsQueueAux = new Queue<Action>();
        }
        lock (coroutineLocker)
        {
            while (coroutineQueue.Count > 0)
            {
                var action = coroutineQueue.Dequeue();
                if (action != null)
                {
                    StartCoroutine(Coroutine(action));
                }
            }
            coroutineQueue = coroutineQueueAux;
            coroutineQueueAux = new Queue<IEnumerator>();
        }
    }
}
