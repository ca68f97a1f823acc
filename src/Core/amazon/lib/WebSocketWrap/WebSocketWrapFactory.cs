using System;

namespace amazon.lib.WebSocketWrap
{
    public static class WebSocketWrapFactory
    {
        /// <summary>
        /// Function must be redefined always!
        /// 
        /// <code>
        /// WebSocketWrapFactory.External = (url) => new WebSocketWrap(url);
        /// </code>
        /// </summary>
        public static Func<string, IWebSocketWrap> External = null;

        /// <summary>
        /// Returns null while External is unset, so callers must check the result before using it.
        /// </summary>
        public static IWebSocketWrap New(string url)
        {
            IWebSocketWrap res = null;
            if (External != null)
            {
                res = External(url);
            }
            return res;
        }
    }
}
