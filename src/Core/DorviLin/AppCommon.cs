using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DorviLin
{
    /// <summary>
    /// An app of the service protocol as one process sees it: the process's own app (its master)
    /// or the mirror of another app. A message belongs to an app (Router.Msg.peer_id); where it
    /// arrives, that app's object handles it, and RPC calls run as its public rpc* methods.
    /// </summary>
    public abstract class AppCommon
    {
        public AppConfig config;
        public RPC rpc;

        public abstract int PeerID { get; }
        public abstract bool IsConnected { get; }
        /// <summary>The app of this process.</summary>
        public abstract AppCommon AppMaster { get; }

        /// <summary>Sends a message as this app's.</summary>
        public abstract void Post(Router.Msg msg);

        /// <summary>
        /// Sends to to_app; without one, a mirror sends to its app and a master to every app.
        /// include_server_mirror hands the message to the service's mirror of the sender too.
        /// </summary>
        public void Post(byte[] buf, byte type = 0, AppCommon to_app = null, bool include_server_mirror = false)
        {
            byte dest = (byte)(to_app != null ? to_app.PeerID : this == AppMaster ? Router.Broadcast : PeerID);
            Post(new Router.Msg { buf = buf, type = include_server_mirror ? (byte)(type | Router.ServerMirrorFlag) : type, dest_peer_id = dest });
        }

        public void PostBroadcast(byte[] buf, byte type = 0)
        {
            Post(new Router.Msg { buf = buf, type = type, dest_peer_id = Router.Broadcast });
        }

        /// <summary>Runs RPC messages; subclasses read their own message kinds.</summary>
        public virtual void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            if ((msg.type & 63) == Router.RPCType)
                rpc.OnInputMsgRPC(from, msg, MsgRPC.Deserialize(msg.buf));
        }

        /// <summary>The log files of this app's session.</summary>
        public virtual void RequestLogFiles(Action<List<string>> answer)
        {
            answer(new List<string>());
        }

        public void rpcRequestLogFiles(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            RequestLogFiles(files => answer(MsgStrings.SerializeToBytes(new MsgStrings { list = files })));
        }

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>Brings another app's window forward; nothing where there is no Windows desktop.</summary>
        public static void Windows_SetForegroundWindow(ulong hwnd)
        {
            try
            {
                SetForegroundWindow(new IntPtr((long)hwnd));
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
            }
        }

        protected AppCommon(AppConfig config)
        {
            this.config = config;
            this.rpc = new RPC(this);
        }
    }
}
