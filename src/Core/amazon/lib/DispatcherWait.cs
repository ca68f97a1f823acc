using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;

namespace amazon.lib
{
    /// <summary>
    /// Dispatcher.Invoke from another thread, as the CAD bridges call it from their export threads:
    /// Mono's WindowsBase never returns from a cross-thread Invoke, so the call is queued with
    /// BeginInvoke and waited for. An exception of the call is rethrown to the caller, as Invoke does.
    /// </summary>
    public static class DispatcherWait
    {
        public static void InvokeAndWait(this Dispatcher dispatcher, DispatcherPriority priority, Action call)
        {
            if (dispatcher.CheckAccess())
            {
                call();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                dispatcher.BeginInvoke(priority, new Action(() =>
                {
                    try { call(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }));
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
