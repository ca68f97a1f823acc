/*
 * Tests the SNTP client against a one-shot fake server on the loopback interface. answerOnce binds
 * a UDP socket, gives its port to the test and answers one request on a background thread with a
 * clock shifted by the given skew. The tests then point SNTPClient at that port and check the
 * query result and ralveto.Utils.LocalClockOffset.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using amazon.lib.SNTP;
using Xunit;

namespace Core.Tests.Cloud
{
    public class SntpTests
    {
        /// <summary>
        /// Answers one request on 127.0.0.1 like an SNTP server whose clock is skew ahead, with
        /// the given stratum (0 is a refusal).
        /// </summary>
        static int answerOnce(TimeSpan skew, byte stratum)
        {
            // Port 0 lets the system pick a free port. The socket is bound before the thread
            // starts, so the port returned below is already valid, and a request sent early waits
            // in the socket's buffer.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Client.ReceiveTimeout = 5000;
            new Thread(() =>
            {
                using (udp)
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var request = udp.Receive(ref remote);
                    var answer = new byte[SNTPData.Length];
                    answer[0] = (4 << 3) | 4;
                    answer[1] = stratum;
                    // Echoes the request's transmit timestamp as the originate timestamp, then
                    // writes the skewed time as the receive and transmit timestamps, so the client
                    // sees a near-zero round trip and an offset of about skew.
                    Array.Copy(request, 40, answer, 24, 8);
                    SNTPData.WriteTimestamp(answer, 32, DateTime.UtcNow + skew);
                    SNTPData.WriteTimestamp(answer, 40, DateTime.UtcNow + skew);
                    udp.Send(answer, answer.Length, remote);
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        [Fact]
        public void SignedInClientTakesTheServersClockOffset()
        {
            int port = answerOnce(TimeSpan.FromSeconds(42), 2);
            var done = new ManualResetEvent(false);
            QueryServerCompletedEventArgs result = null;
            EventHandler<QueryServerCompletedEventArgs> handler = (s, e) => { result = e; done.Set(); };
            SNTPClient.QueryServerCompleted += handler;
            try
            {
                SNTPClient.Server = "127.0.0.1:" + port;
                SNTPClient.OnConnectionEstablished();
                Assert.True(done.WaitOne(10000));
            }
            finally
            {
                SNTPClient.QueryServerCompleted -= handler;
                SNTPClient.Server = null;
            }
            Assert.True(result.Succeeded, result.ErrorData.ErrorText);
            // With a 42 s skew and a near-zero loopback round trip, the offset comes out near 42,
            // checked with one second of margin either way.
            Assert.InRange(ralveto.Utils.LocalClockOffset, 41.0, 43.0);
            Assert.InRange(result.Data.RoundTripDelay.TotalSeconds, 0.0, 2.0);
        }

        [Fact]
        public void RefusalLeavesTheOffsetUntouched()
        {
            // The offset is reset first, so the last check shows that the refused query left it
            // alone.
            ralveto.Utils.LocalClockOffset = 0;
            int port = answerOnce(TimeSpan.FromSeconds(42), 0);
            var result = SNTPClient.QueryServer("127.0.0.1:" + port);
            Assert.False(result.Succeeded);
            Assert.True(result.ErrorData.Error);
            Assert.Equal(0.0, ralveto.Utils.LocalClockOffset);
        }
    }
}
