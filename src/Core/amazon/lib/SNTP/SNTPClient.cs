using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace amazon.lib.SNTP
{
    /// <summary>
    /// One SNTP (RFC 4330) answer: the server's fields and the four timestamps of the exchange.
    /// </summary>
    public class SNTPData
    {
        public const int Length = 48;
        static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public int LeapIndicator { get; private set; }
        public int VersionNumber { get; private set; }
        public int Mode { get; private set; }
        public int Stratum { get; private set; }
        /// <summary>Client's send time (T1), as echoed by the server.</summary>
        public DateTime OriginateTimestamp { get; private set; }
        /// <summary>Server's receive time (T2).</summary>
        public DateTime ReceiveTimestamp { get; private set; }
        /// <summary>Server's send time (T3).</summary>
        public DateTime TransmitTimestamp { get; private set; }
        /// <summary>Client's receive time (T4).</summary>
        public DateTime DestinationTimestamp { get; private set; }

        /// <summary>((T2 - T1) + (T3 - T4)) / 2: add it to the local clock to get the server's.</summary>
        public TimeSpan LocalClockOffset
        {
            get { return TimeSpan.FromTicks(((ReceiveTimestamp - OriginateTimestamp) + (TransmitTimestamp - DestinationTimestamp)).Ticks / 2); }
        }

        /// <summary>(T4 - T1) - (T3 - T2).</summary>
        public TimeSpan RoundTripDelay
        {
            get { return (DestinationTimestamp - OriginateTimestamp) - (TransmitTimestamp - ReceiveTimestamp); }
        }

        /// <summary>A client request (version 4, mode 3) stamped with the send time.</summary>
        public static byte[] Request(DateTime sendTime)
        {
            var packet = new byte[Length];
            packet[0] = (4 << 3) | 3;
            WriteTimestamp(packet, 40, sendTime);
            return packet;
        }

        public static SNTPData Parse(byte[] packet, DateTime destination)
        {
            if (packet == null || packet.Length < Length)
                throw new ArgumentException("SNTP answer shorter than 48 bytes");
            return new SNTPData
            {
                LeapIndicator = packet[0] >> 6,
                VersionNumber = (packet[0] >> 3) & 7,
                Mode = packet[0] & 7,
                Stratum = packet[1],
                OriginateTimestamp = ReadTimestamp(packet, 24),
                ReceiveTimestamp = ReadTimestamp(packet, 32),
                TransmitTimestamp = ReadTimestamp(packet, 40),
                DestinationTimestamp = destination,
            };
        }

        /// <summary>64-bit NTP time: seconds since 1900 and a binary fraction, big-endian.</summary>
        public static DateTime ReadTimestamp(byte[] p, int offset)
        {
            ulong seconds = (ulong)p[offset] << 24 | (ulong)p[offset + 1] << 16 | (ulong)p[offset + 2] << 8 | p[offset + 3];
            ulong fraction = (ulong)p[offset + 4] << 24 | (ulong)p[offset + 5] << 16 | (ulong)p[offset + 6] << 8 | p[offset + 7];
            return Epoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
        }

        public static void WriteTimestamp(byte[] p, int offset, DateTime time)
        {
            long ticks = (time.ToUniversalTime() - Epoch).Ticks;
            ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            ulong fraction = ((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
            for (int i = 0; i < 4; i++)
            {
                p[offset + 3 - i] = (byte)(seconds >> (8 * i));
                p[offset + 7 - i] = (byte)(fraction >> (8 * i));
            }
        }
    }

    /// <summary>
    /// Asks an SNTP server for the time once the user is signed in, and keeps the difference to
    /// the local clock in ralveto.Utils.LocalClockOffset (seconds), which signs storage requests.
    /// The server is the setting EVVIREL_SNTP_SERVER ("host" or "host:port", port 123 when
    /// missing); without it no query is made.
    /// </summary>
    public static class SNTPClient
    {
        public const int DefaultPort = 123;
        public static int Timeout = 5000;
        public static string Server = Environment.GetEnvironmentVariable("EVVIREL_SNTP_SERVER");

        public static event EventHandler<QueryServerCompletedEventArgs> QueryServerCompleted;

        public static void OnConnectionEstablished()
        {
            if (string.IsNullOrEmpty(Server))
                return;
            ThreadPool.QueueUserWorkItem(_ => QueryServer(Server));
        }

        /// <summary>
        /// One exchange with server. On success the offset is taken into LocalClockOffset; either
        /// way QueryServerCompleted is raised with the outcome.
        /// </summary>
        public static QueryServerCompletedEventArgs QueryServer(string server)
        {
            var args = new QueryServerCompletedEventArgs();
            try
            {
                string host = server;
                int port = DefaultPort;
                int colon = server.LastIndexOf(':');
                if (colon > 0)
                {
                    host = server.Substring(0, colon);
                    port = int.Parse(server.Substring(colon + 1));
                }
                using (var udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = Timeout;
                    udp.Connect(host, port);
                    var request = SNTPData.Request(DateTime.UtcNow);
                    udp.Send(request, request.Length);
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var answer = udp.Receive(ref remote);
                    var data = SNTPData.Parse(answer, DateTime.UtcNow);
                    if (data.Mode != 4 && data.Mode != 5)
                        throw new InvalidOperationException("not an SNTP server answer (mode " + data.Mode + ")");
                    if (data.Stratum == 0)
                        throw new InvalidOperationException("SNTP server refused (kiss-o'-death)");
                    if (data.OriginateTimestamp != SNTPData.ReadTimestamp(request, 40))
                        throw new InvalidOperationException("SNTP answer to another request");
                    args.Data = data;
                    args.Succeeded = true;
                    ralveto.Utils.LocalClockOffset = data.LocalClockOffset.TotalSeconds;
                    Log.Write("SNTP {0} : clock offset {1} s", server, ralveto.Utils.LocalClockOffset);
                }
            }
            catch (Exception e)
            {
                args.ErrorData = new ErrorData(e);
                Log.Write("SNTP {0} : {1}", server, e.Message);
            }
            var handler = QueryServerCompleted;
            if (handler != null)
                handler(null, args);
            return args;
        }
    }
}
