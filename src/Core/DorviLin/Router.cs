using System;
using System.IO;
using System.Net.Sockets;

namespace DorviLin
{
    /// <summary>
    /// Message of the local service's router and its framing on a connection to 127.0.0.1. A frame
    /// is the payload length (4 bytes, little-endian), then type, peer_id, src_peer_id and
    /// dest_peer_id (one byte each), then the payload.
    /// </summary>
    public class Router
    {
        /// <summary>dest_peer_id of a message for every connected app.</summary>
        public const byte Broadcast = 255;
        /// <summary>Type bit asking the service to hand a message to the sender's server mirror too.</summary>
        public const byte ServerMirrorFlag = 64;
        /// <summary>Low six type bits of the connect handshake (MsgConnect).</summary>
        public const byte ConnectType = 63;
        /// <summary>Low six type bits of an RPC message (MsgRPC).</summary>
        public const byte RPCType = 62;

        const int defaultPort = 47310;
        const string regKeyService = @"Software\Daltalia LLC\Evvirel4\Service";

        /// <summary>
        /// TCP port of the service on 127.0.0.1: the EVVIREL_SERVICE_PORT environment variable, else
        /// the "Port" value of the Service key (current user, then machine), else 47310.
        /// </summary>
        public static int Port
        {
            get
            {
                int port;
                if (int.TryParse(Environment.GetEnvironmentVariable("EVVIREL_SERVICE_PORT"), out port))
                    return port;
                object value = ReadSetting("Port");
                return value is int ? (int)value : defaultPort;
            }
        }

        /// <summary>A value of the Service key, from the current user first, then the machine.</summary>
        public static object ReadSetting(string name)
        {
            foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                using (var key = root.OpenSubKey(regKeyService))
                {
                    object value = key == null ? null : key.GetValue(name);
                    if (value != null)
                        return value;
                }
            }
            return null;
        }

        public class Msg
        {
            /// <summary>Low six bits: the payload kind (ConnectType, RPCType, 0 for app messages).</summary>
            public byte type;
            /// <summary>The app the message belongs to: its master or mirror handles it on arrival.</summary>
            public byte peer_id;
            /// <summary>The connection that sent it; the router sets it.</summary>
            public byte src_peer_id;
            /// <summary>The connection to deliver it to, or Broadcast.</summary>
            public byte dest_peer_id;
            public byte[] buf;
        }

        /// <summary>Writes one frame; false when the connection is gone.</summary>
        public static bool Write(Stream stream, Msg msg)
        {
            int length = msg.buf == null ? 0 : msg.buf.Length;
            var frame = new byte[8 + length];
            BitConverter.GetBytes(length).CopyTo(frame, 0);
            frame[4] = msg.type;
            frame[5] = msg.peer_id;
            frame[6] = msg.src_peer_id;
            frame[7] = msg.dest_peer_id;
            if (length > 0)
                Buffer.BlockCopy(msg.buf, 0, frame, 8, length);
            try
            {
                lock (stream)
                    stream.Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                return false;
            }
        }

        /// <summary>Reads one frame; null when the connection closes, also in the middle of a frame.</summary>
        public static Msg Read(Stream stream)
        {
            var head = new byte[8];
            if (!readExactly(stream, head))
                return null;
            int length = BitConverter.ToInt32(head, 0);
            if (length < 0)
                return null;
            var msg = new Msg { type = head[4], peer_id = head[5], src_peer_id = head[6], dest_peer_id = head[7], buf = new byte[length] };
            return readExactly(stream, msg.buf) ? msg : null;
        }

        static bool readExactly(Stream stream, byte[] buffer)
        {
            try
            {
                for (int read = 0; read < buffer.Length;)
                {
                    int r = stream.Read(buffer, read, buffer.Length - read);
                    if (r <= 0)
                        return false;
                    read += r;
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                return false;
            }
        }
    }
}
