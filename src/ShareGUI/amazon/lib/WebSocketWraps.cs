/*
 * Two IWebSocketWrap implementations with the same events. The System.Net one connects and then
 * runs a receive loop on a pool thread, joining fragments into whole binary messages for OnMessage
 * and raising OnClose when the loop ends. Its sends are chained so that only one is in flight at a
 * time. The websocket-sharp one forwards that library's events and calls.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace amazon.lib.WebSocketWrap
{
    /// <summary>The framework's web socket (System.Net.WebSockets), binary messages.</summary>
    public class WebSocketWrapNet45 : IWebSocketWrap
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly Uri uri;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly object sendLock = new object();
        /// <summary>
        /// The tail of the send chain. It starts out completed, so the first Send begins at once.
        /// </summary>
        Task sending = Task.FromResult(0);

        public WebSocketWrapNet45(string url)
        {
            uri = new Uri(url);
            // Only ws and wss are accepted; an http URL throws here.
            if (uri.Scheme != "ws" && uri.Scheme != "wss")
                throw new ArgumentException("not a web socket url: " + url);
        }

        public object InternalImpl { get { return socket; } }
        public WebSocketWrapLogLevel LogLevel { get; set; }
        public TimeSpan WaitTime { get; set; }
        public event Action<string> LogOutput;
        public event Action OnOpen;
        public event Action<byte[]> OnMessage;
        public event Action OnClose;

        public WebSocketWrapState ReadyState
        {
            get
            {
                // None counts as Connecting because nothing has connected yet. Closed and Aborted
                // both fall to Closed.
                switch (socket.State)
                {
                    case WebSocketState.None:
                    case WebSocketState.Connecting: return WebSocketWrapState.Connecting;
                    case WebSocketState.Open: return WebSocketWrapState.Open;
                    case WebSocketState.CloseSent:
                    case WebSocketState.CloseReceived: return WebSocketWrapState.Closing;
                    default: return WebSocketWrapState.Closed;
                }
            }
        }

        public void ConnectAsync()
        {
            // WaitTime becomes the keep-alive interval only when it is positive, and only if it is
            // set before ConnectAsync.
            if (WaitTime > TimeSpan.Zero)
                socket.Options.KeepAliveInterval = WaitTime;
            // Returns at once. OnOpen, OnMessage and OnClose are raised on a pool thread, not the
            // caller's.
            Task.Run(async () =>
            {
                try
                {
                    await socket.ConnectAsync(uri, cancel.Token);
                    OnOpen?.Invoke();
                    // The buffer is reused for every read. A 150 KiB message arrives as at least
                    // three reads into the stream and still gives one OnMessage.
                    var buffer = new byte[64 * 1024];
                    while (socket.State == WebSocketState.Open)
                    {
                        using (var message = new MemoryStream())
                        {
                            WebSocketReceiveResult res;
                            do
                            {
                                res = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token);
                                message.Write(buffer, 0, res.Count);
                            } while (!res.EndOfMessage);
                            // A close frame ends the loop without raising OnMessage.
                            if (res.MessageType == WebSocketMessageType.Close)
                                break;
                            OnMessage?.Invoke(message.ToArray());
                        }
                    }
                }
                catch (Exception e)
                {
                    // Connect, receive and cancellation failures are logged at Error. OnClose
                    // still follows, so it is raised whether the loop ends normally or by error.
                    log(WebSocketWrapLogLevel.Error, e.Message);
                }
                OnClose?.Invoke();
            });
        }

        public void Send(byte[] data)
        {
            // The lock keeps two callers from linking onto the same tail. ContinueWith runs after
            // the previous send whatever its outcome, so one failed send does not stop later ones.
            // Unwrap makes the chain wait for the SendAsync task itself.
            lock (sendLock)
                sending = sending.ContinueWith(_ => socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, cancel.Token)).Unwrap();
        }

        public void Close()
        {
            try
            {
                // The close is not awaited, so only synchronous exceptions reach the catch.
                // Cancelling the token then stops the receive loop and any queued sends.
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception e)
            {
                log(WebSocketWrapLogLevel.Warn, e.Message);
                cancel.Cancel();
            }
        }

        void log(WebSocketWrapLogLevel level, string msg)
        {
            // A message is forwarded only when its level is at or above LogLevel.
            if (level >= LogLevel)
                LogOutput?.Invoke(msg);
        }
    }

    /// <summary>websocket-sharp's web socket, which also goes through an HTTP proxy.</summary>
    public class WebSocketWrapSharp : IWebSocketWrap
    {
        readonly WebSocketSharp.WebSocket socket;

        public WebSocketWrapSharp(string url)
        {
            socket = new WebSocketSharp.WebSocket(url);
            socket.OnOpen += (s, e) => OnOpen?.Invoke();
            socket.OnMessage += (s, e) => OnMessage?.Invoke(e.RawData);
            socket.OnClose += (s, e) => OnClose?.Invoke();
            // Errors go to LogOutput whatever LogLevel is.
            socket.OnError += (s, e) => LogOutput?.Invoke(e.Message);
        }

        public object InternalImpl { get { return socket; } }
        public WebSocketWrapLogLevel LogLevel { get; set; }
        public TimeSpan WaitTime { get { return socket.WaitTime; } set { socket.WaitTime = value; } }
        public event Action<string> LogOutput;
        public event Action OnOpen;
        public event Action<byte[]> OnMessage;
        public event Action OnClose;

        /// <summary>
        /// The cast maps by numeric value, so WebSocketWrapState's values must line up with
        /// websocket-sharp's ReadyState.
        /// </summary>
        public WebSocketWrapState ReadyState { get { return (WebSocketWrapState)(int)socket.ReadyState; } }

        public void ConnectAsync() { socket.ConnectAsync(); }
        public void Send(byte[] data) { socket.Send(data); }
        public void Close() { socket.CloseAsync(); }
    }
}
