/*
 * Adapts a plain IAsyncResult to IAsyncProcess. Completion comes from IsCompleted and the result
 * object from AsyncState, while progress is always 0, Result is always Ok and Information stays
 * null. Activate and Dispose do nothing, so the wrapped work must already be running when it is
 * wrapped.
 */
using amazon.lib;
using System;

namespace threading
{
    public sealed class AsyncResultWrapper : IAsyncProcess
    {
        public AsyncResultWrapper(IAsyncResult result)
        {
            RawData = result;            
        }

        public void Activate()
        {
            
        }

        public IAsyncResult RawData { get; private set; } 
        public float Progress
        {
            get
            {
                return 0f;
            }
        }

        public string Information { get; private set; }


        public ResultInfo Result
        {
            get {
                return ResultInfo.Ok;
            }
        }


        public bool IsCompleted
        {
            get { return RawData.IsCompleted; }
        }
        public object ResultObject
        {
            get { return RawData.AsyncState; }
        }

        public void Dispose()
        {

        }
    }
}
