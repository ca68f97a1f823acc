/*
 * Sends a statistics string through RevisionControl.SendStats under a fixed key. BeginInvoke runs
 * the send on a background thread through delegate BeginInvoke and returns the handle wrapped as
 * an AsyncResultWrapper. EndInvoke waits for and returns the send's Result. Exceptions during the
 * send are logged and turned into Result.ERROR.
 */
using amazon.lib;
using System;
using UnityEngine;

namespace threading
{
    public class AsyncSendStatisticAction : IAsyncAction<Result>
    {
        string data;
        const string sendKey = "Evvirel_viewer";

        public AsyncSendStatisticAction(string _data)
        {
            this.data = _data;

            // Null or empty data is rejected at construction with ArgumentNullException.
            if (String.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException();
            }
        }

        IAsyncProcess AsyncResult { get; set; }

        public Result Action()
        {
            try
            {
                var result = RevisionControl.SendStats(sendKey, data);

                return result.res;
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                return Result.ERROR;
            }
        }

        public IAsyncProcess BeginInvoke()
        {
            Func<Result> f = () => { return Action(); };

            // No callback or state is passed, so the wrapper's ResultObject (AsyncState) is null.
            var result = f.BeginInvoke(null, null);

            AsyncResult = new AsyncResultWrapper(result);
            return AsyncResult;
        }

        public Result EndInvoke()
        {
            // Unwraps wrapper, then AsyncResult, then delegate. If any link is missing, for
            // example when EndInvoke is called before BeginInvoke, it returns Result.ERROR instead
            // of throwing. Otherwise delegate EndInvoke blocks until Action returns.
            var w = AsyncResult as AsyncResultWrapper;

            var r = w == null ? null : w.RawData as System.Runtime.Remoting.Messaging.AsyncResult;

            var d = r == null ? null : r.AsyncDelegate as System.Func<Result>;

            return d == null ? Result.ERROR : d.EndInvoke(r);
        }
    }
}
