/*
 * Sends the viewer's web requests through the ShareGUI to a local HttpListener and checks what
 * comes back. The constructor asks the system for a free loopback port by binding a TcpListener to
 * port 0. It releases that port and has the HttpListener take it, then starts serve on a
 * background thread. serve answers each request with its method, body and X-Viewer header as text,
 * and adds an X-Echo header. Dispose closes the listener, which ends serve, before the base class
 * removes the working folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DorviLin;
using Xunit;

namespace ShareGUI.Tests
{
    /// <summary>
    /// The uploader's web requests for the viewer (rpcTaskUploaderWebRequest,
    /// rpcRequestUploaderWebRequestSimple) against a web server on this machine that echoes the
    /// request body and a header.
    /// </summary>
    public class UploaderTests : Jobs
    {
        readonly HttpListener server = new HttpListener();
        readonly string url;

        public UploaderTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = "http://127.0.0.1:" + port + "/echo/";
            server.Prefixes.Add(url);
            server.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        void serve()
        {
            while (server.IsListening)
            {
                HttpListenerContext ctx;
                // Once Dispose has closed the listener, GetContext throws and the thread returns,
                // which ends the loop.
                try { ctx = server.GetContext(); } catch (Exception) { return; }
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // A missing X-Viewer header adds nothing after the last space. The simple request
                // below sends none, so its echo is "POST ping " with a trailing space.
                byte[] answer = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + body + " " + ctx.Request.Headers["X-Viewer"]);
                ctx.Response.AddHeader("X-Echo", "yes");
                ctx.Response.ContentType = "text/plain";
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        }

        public override void Dispose()
        {
            server.Close();
            base.Dispose();
        }

        [Fact]
        public void TheViewersRequest_IsDoneAndItsAnswerRelayed()
        {
            byte[] answer = null;
            var request = new MsgWebRequest
            {
                Url = url,
                ContentString = "name=tower",
                Metadata = new List<MsgNameValue> { new MsgNameValue { name = "X-Viewer", value = "v1" } },
            };
            Gui.rpcTaskUploaderWebRequest(null, MsgWebRequest.SerializeToBytes(request), data => answer = data, new ralveto.ProgressAsyncBase(null, false));
            Pump(() => answer != null);

            var res = MsgWebRequest.Deserialize(answer);
            Assert.Equal(200, res.ResponseStatusCode);
            // POST, the body and "v1" from Metadata show that the uploader sent the content and
            // turned the name-value pair into a request header.
            Assert.Equal("POST name=tower v1", res.Response);
            // ResponseMetadata carries the response's headers, here the server's X-Echo.
            Assert.Contains(res.ResponseMetadata, m => m.name == "X-Echo" && m.value == "yes");

            answer = null;
            var simple = new MsgWebRequestSimple { Url = url, ContentType = "text/plain", ContentData = Encoding.UTF8.GetBytes("ping"), Timeout = 10000 };
            Gui.rpcRequestUploaderWebRequestSimple(null, MsgWebRequestSimple.SerializeToBytes(simple), data => answer = data);
            Pump(() => answer != null);
            var simpleRes = MsgWebRequestSimple.Deserialize(answer);
            Assert.Null(simpleRes.ExceptionMessage);
            Assert.Equal("POST ping ", Encoding.UTF8.GetString(simpleRes.ResponceData));
        }
    }
}
