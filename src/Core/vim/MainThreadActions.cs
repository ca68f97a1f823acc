using System;
using amazon.lib;

namespace vim
{
    /// <summary>
    /// Utility to call the actions in the thread that runs WorkersQueue.update()
    /// </summary>
    public class MainThreadActions
    {
        /// <summary>
        /// Dispatch action to call on next update (unknown delay)
        /// </summary>
        public static void Add(Action action)
        {
            WorkersQueue.AddAnswer(action);
        }
        /// <summary>
        /// Dispatch action with a timeout (specified delay, delayed on next update if necessary)
        /// </summary>
        public static void Add(double timeout_sec, Action action)
        {
            WorkersQueue.AddTimeout(timeout_sec, action);
        }
        /// <summary>
        /// Removes a queued action or timeout; returns false if it was already run or never added.
        /// </summary>
        public static bool Rem(Action action)
        {
            return WorkersQueue.RemAction(action);
        }

        public static void AddExceptionListener(Action<Exception> listener)
        {
            WorkersQueue.AddExceptionListener(listener);
        }
        public static void AddTicker( Action ticker )
        {
            WorkersQueue.AddTicker(ticker);
        }
        public static bool RemTicker( Action ticker )
        {
            return WorkersQueue.RemTicker(ticker);
        }
    }
}
