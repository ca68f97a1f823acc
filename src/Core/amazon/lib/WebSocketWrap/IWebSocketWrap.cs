/*
 * Declares the contract for a host-supplied web socket: enums for connection state and log level,
 * log and wait settings, events for open, message, close and log text, and calls to connect, send
 * and close.
 */
using System;

namespace amazon.lib.WebSocketWrap
{
    public enum WebSocketWrapState { Connecting, Open, Closing, Closed }

    public enum WebSocketWrapLogLevel { Trace, Debug, Info, Warn, Error, Fatal }

    /// <summary>
    /// A web socket of the host's choice (WebSocketWrapFactory.External makes it).
    /// </summary>
    public interface IWebSocketWrap
    {
        object InternalImpl { get; }
        WebSocketWrapState ReadyState { get; }
        WebSocketWrapLogLevel LogLevel { get; set; }
        TimeSpan WaitTime { get; set; }
        event Action<string> LogOutput;
        event Action OnOpen;
        event Action<byte[]> OnMessage;
        event Action OnClose;
        void ConnectAsync();
        void Send(byte[] data);
        void Close();
    }
}
