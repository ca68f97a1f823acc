/*
 * Serves HTTP on the loopback address. Start opens the listener and a background accept thread,
 * and each accepted connection is handled on the thread pool. read parses the request byte by
 * byte, the subclass's OnResponse fills in the reply, and write sends it. Each connection answers
 * at most one request and then closes. Stop ends the accept loop by stopping the listener, which
 * makes AcceptTcpClient throw.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using amazon.lib;

namespace Belbevik.HTTP
{
    /// <summary>
    /// A small HTTP server on this machine (127.0.0.1): each connection's request is read by the
    /// RState machine into a RequestStruct, the subclass's OnResponse fills the ResponseStruct, and
    /// its body (the open file or BodyData) goes back; then the connection closes.
    /// </summary>
    public abstract class ServerBase
    {
        TcpListener listener;
        readonly int port;

        /// <summary>Listens on a free port.</summary>
        protected ServerBase() : this(0)
        {
        }

        /// <summary>
        /// Port 0 lets the system choose a free port; Start reports the one actually bound.
        /// </summary>
        protected ServerBase(int thePort)
        {
            port = thePort;
        }

        /// <summary>Starts listening; returns the port.</summary>
        public int Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // The thread keeps its own reference, so Stop setting the field to null does not
            // affect the loop it runs.
            TcpListener l = listener;
            new Thread(() => listen(l)) { IsBackground = true, Name = "Belbevik.HTTP" }.Start();
            // LocalEndpoint holds the bound port, which differs from port when port is 0.
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            TcpListener l = listener;
            listener = null;
            if (l != null)
                l.Stop();
        }

        public abstract void OnResponse(ref RequestStruct rq, ref ResponseStruct rp);

        void listen(TcpListener l)
        {
            while (true)
            {
                TcpClient client;
                // Any accept failure, including the one Stop causes, ends the accept thread for
                // good.
                try
                {
                    client = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                // Serving on the thread pool means a slow client does not hold up accepting the
                // next one.
                ThreadPool.QueueUserWorkItem(_ => serve(client));
            }
        }

        void serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream st = new BufferedStream(client.GetStream());
                    RequestStruct rq = read(st);
                    // Starts as 200 with empty headers. OnResponse may change the status, add
                    // headers and set fs or BodyData.
                    ResponseStruct rp = new ResponseStruct { status = (int)RespState.OK, version = "HTTP/1.1", Headers = new Hashtable() };
                    // An incomplete request never reaches OnResponse and gets 400.
                    if (rq.Execute)
                        OnResponse(ref rq, ref rp);
                    else
                        rp.status = (int)RespState.BAD_REQUEST;
                    write(st, ref rp);
                    st.Flush();
                }
                catch (Exception e)
                {
                    Log.Write("HTTP server : {0}", e.Message);
                }
            }
        }

        /// <summary>Reads one request; Execute tells whether it was whole.</summary>
        static RequestStruct read(Stream st)
        {
            RequestStruct rq = new RequestStruct { Args = new Hashtable(), Headers = new Hashtable() };
            RState state = RState.METHOD;
            StringBuilder token = new StringBuilder();
            string key = null;
            while (state != RState.BODY && state != RState.OK)
            {
                int b = st.ReadByte();
                // The stream ended before the headers did, so Execute stays false.
                if (b < 0)
                    return rq;
                char c = (char)b;
                // Dropping every carriage return lets '\n' alone end lines, so both CRLF and bare
                // LF requests parse.
                if (c == '\r')
                    continue;
                switch (state)
                {
                    case RState.METHOD:
                        if (c == ' ') { rq.Method = token.ToString(); token.Length = 0; state = RState.URL; }
                        else token.Append(c);
                        break;
                    case RState.URL:
                        // The path is unescaped here. A '?' switches to the query and a space to
                        // the version; for example, "GET /a%20b?x=1 HTTP/1.1" gives URL "/a b".
                        if (c == ' ' || c == '?') { rq.URL = Uri.UnescapeDataString(token.ToString()); token.Length = 0; state = c == ' ' ? RState.VERSION : RState.URLPARM; }
                        else token.Append(c);
                        break;
                    case RState.URLPARM:
                    case RState.URLVALUE:
                        // A pair closes at '&' or at the space before the version. For example,
                        // the query "x=1+2&y&=z" gives x="1 2" and y="", and the pair with an
                        // empty key is dropped. '+' becomes a space only in values.
                        if (state == RState.URLPARM && c == '=') { key = token.ToString(); token.Length = 0; state = RState.URLVALUE; }
                        else if (c == '&' || c == ' ')
                        {
                            string value = state == RState.URLVALUE ? token.ToString() : "";
                            key = state == RState.URLVALUE ? key : token.ToString();
                            if (key.Length != 0)
                                rq.Args[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value.Replace('+', ' '));
                            token.Length = 0;
                            state = c == ' ' ? RState.VERSION : RState.URLPARM;
                        }
                        else token.Append(c);
                        break;
                    case RState.VERSION:
                        if (c == '\n') { rq.Version = token.ToString(); token.Length = 0; state = RState.HEADERKEY; }
                        else token.Append(c);
                        break;
                    case RState.HEADERKEY:
                        // An empty line ends the headers and leaves the loop.
                        if (c == '\n' && token.Length == 0) state = RState.BODY;
                        else if (c == ':') { key = token.ToString(); token.Length = 0; state = RState.HEADERVALUE; }
                        else token.Append(c);
                        break;
                    case RState.HEADERVALUE:
                        // The key is kept as sent and the value is trimmed; a repeated header
                        // keeps its last value.
                        if (c == '\n') { rq.Headers[key] = token.ToString().Trim(); token.Length = 0; state = RState.HEADERKEY; }
                        else token.Append(c);
                        break;
                }
            }
            int size;
            // A body is read only with a positive, parsable Content-Length; otherwise none is read
            // and BodySize stays unset.
            if (rq.Headers.ContainsKey("Content-Length") && int.TryParse((string)rq.Headers["Content-Length"], out size) && size > 0)
            {
                rq.BodyData = new byte[size];
                int offset = 0;
                while (offset < size)
                {
                    int n = st.Read(rq.BodyData, offset, size - offset);
                    // A stream that ends short leaves Execute false, so the reply is 400.
                    if (n <= 0)
                        return rq;
                    offset += n;
                }
                rq.BodySize = size;
            }
            rq.Execute = rq.Method != null && rq.URL != null;
            return rq;
        }

        /// <summary>Writes the status line, the headers and the body (the file is closed after).</summary>
        static void write(Stream st, ref ResponseStruct rp)
        {
            // Content-Length is added here only for an in-memory body. For a file body this code
            // adds none, and closing the connection marks the body's end.
            if (rp.fs == null && rp.BodyData != null)
            {
                rp.BodySize = rp.BodyData.Length;
                rp.Headers["Content-Length"] = rp.BodySize.ToString();
            }
            StringBuilder head = new StringBuilder();
            // Any status other than OK and NOT_FOUND is sent with the text "Bad Request".
            head.AppendFormat("{0} {1} {2}\r\n", rp.version, rp.status, rp.status == (int)RespState.OK ? "OK" : rp.status == (int)RespState.NOT_FOUND ? "Not Found" : "Bad Request");
            foreach (DictionaryEntry h in rp.Headers)
                head.AppendFormat("{0}: {1}\r\n", h.Key, h.Value);
            // Connection: close tells the client nothing follows this reply, which matches serve
            // disposing the client.
            head.Append("Connection: close\r\n\r\n");
            byte[] bytes = Encoding.ASCII.GetBytes(head.ToString());
            st.Write(bytes, 0, bytes.Length);
            if (rp.fs != null)
            {
                // The file is disposed here even if copying throws.
                using (rp.fs)
                    rp.fs.CopyTo(st);
            }
            else if (rp.BodyData != null)
                st.Write(rp.BodyData, 0, rp.BodyData.Length);
        }
    }
}
