using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DorviLin
{
    /// <summary>
    /// An app's connection to the local service's router: TCP on 127.0.0.1 at Router.Port. Messages
    /// arrive on a reader thread through OnInputMsg; OnDisconnect follows when the link closes.
    /// </summary>
    public class RouterClient
    {
        public event Action<Router.Msg> OnInputMsg;
        public event Action OnDisconnect;

        TcpClient client;
        NetworkStream stream;

        /// <summary>
        /// Connects on a worker thread and calls result(true, null) once linked. When no service
        /// listens and tryStartService is set, the service program (the "Location" value of the
        /// Service key) is started, and connecting is retried until timeoutSec runs out.
        /// </summary>
        public void LoadServiceAndConnect(int timeoutSec, bool tryStartService, Action<bool, string> result)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string error = tryConnect();
                if (error != null && tryStartService)
                {
                    string location = Router.ReadSetting("Location") as string;
                    if (string.IsNullOrEmpty(location))
                    {
                        result(false, "Service location not found: " + error);
                        return;
                    }
                    try
                    {
                        SLog.Write("RouterClient: start service '{0}'", location);
                        Process.Start(location);
                    }
                    catch (Exception e)
                    {
                        result(false, e.Message);
                        return;
                    }
                    var until = DateTime.UtcNow.AddSeconds(Math.Max(timeoutSec, 1));
                    while (error != null && DateTime.UtcNow < until)
                    {
                        Thread.Sleep(100);
                        error = tryConnect();
                    }
                }
                result(error == null, error);
            });
        }

        string tryConnect()
        {
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(IPAddress.Loopback, Router.Port);
            }
            catch (SocketException e)
            {
                tcp.Close();
                return e.Message;
            }
            tcp.NoDelay = true;
            var s = tcp.GetStream();
            lock (this)
            {
                client = tcp;
                stream = s;
            }
            var reader = new Thread(() => readLoop(tcp, s)) { IsBackground = true, Name = "DorviLin.RouterClient" };
            reader.Start();
            return null;
        }

        void readLoop(TcpClient tcp, NetworkStream s)
        {
            for (Router.Msg msg; (msg = Router.Read(s)) != null;)
            {
                try
                {
                    if (OnInputMsg != null)
                        OnInputMsg(msg);
                }
                catch (Exception e)
                {
                    SLog.Write("{0}", e.ToString());
                }
            }
            lock (this)
            {
                // A link replaced by a later connect is not reported.
                if (client != tcp)
                    return;
                client = null;
                stream = null;
            }
            tcp.Close();
            if (OnDisconnect != null)
                OnDisconnect();
        }

        public bool write(Router.Msg msg)
        {
            NetworkStream s;
            lock (this) { s = stream; }
            return s != null && Router.Write(s, msg);
        }

        /// <summary>Closes the link; the reader thread then reports OnDisconnect.</summary>
        public void Stop()
        {
            TcpClient tcp;
            lock (this) { tcp = client; }
            if (tcp != null)
                tcp.Close();
        }
    }
}
