// Stand-in for the vendor's cloud web API (not available here): a local HTTP server on 127.0.0.1
// serving the calls the client makes (POST /api/{method}, answer {"result", "message", "data"}),
// keeping users' tickets, projects, revisions, viewpoints, screenshots and uploaded files in a data
// folder. Sign-in accepts only the users it was started with; every licence check refuses.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    /// <summary>
    /// Codes of the "result" member (the client's amazon.lib.ResultCode).
    /// </summary>
    public enum Code
    {
        Ok = 0, Error = 1, InvalidParams = 2, NotAuthorized = 3, TicketExpired = 4, NotFound = 5,
        Forbidden = 6, Conflict = 7, VpsExist = 8, LicenseDenied = 9, TwoFactorRequired = 10,
    }

    public class ApiError : Exception
    {
        public Code Code;
        public HttpStatusCode Status;
        public ApiError(Code code, string message, HttpStatusCode status = HttpStatusCode.OK) : base(message) { Code = code; Status = status; }
    }

    public partial class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly object sync = new object();
        readonly string statePath;
        State state;
        Thread thread;

        public int Port { get; private set; }
        public string DataDir { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        /// <summary>Folder store of project content, reported to clients as the projects' local storage.</summary>
        public string StorageDir { get { return Path.Combine(DataDir, "storage"); } }
        public TimeSpan TicketLifetime = TimeSpan.FromDays(1);
        /// <summary>S3 endpoint ("http://127.0.0.1:port") given to clients; null keeps projects on the folder store.</summary>
        public string S3Url;

        public Server(string dataDir, int port = 0)
        {
            DataDir = dataDir;
            Directory.CreateDirectory(StorageDir);
            statePath = Path.Combine(dataDir, "state.json");
            state = File.Exists(statePath) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(statePath)) : new State();
            Port = port > 0 ? port : freePort();
            listener.Prefixes.Add(Url);
        }

        static int freePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void AddUser(string email, string password, bool twoFactor = false)
        {
            lock (sync)
            {
                state.users[email.ToLowerInvariant()] = new User { email = email.ToLowerInvariant(), password = password, twoFactor = twoFactor, uid = Guid.NewGuid().ToString("N") };
                save();
            }
        }

        /// <summary>Creates a project owned by owner (the server side of a project made on the website).</summary>
        public string AddProject(string title, string owner)
        {
            lock (sync)
            {
                var p = new Project { id = (++state.nextId).ToString(), uuid = Guid.NewGuid().ToString("N"), title = title, owner = owner.ToLowerInvariant(), created = now() };
                p.team.Add(new Member { id = ++state.nextId, email = p.owner, role = 5, access = 100 });
                // A project made on the web starts with an empty first revision: the client
                // opens a project at its last revision and commits on top of it.
                p.revisions.Add(new Revision { uuid = Guid.NewGuid().ToString("N"), number = 1, author = p.owner, created = p.created, committed = true, notes = "created", project_version = "v4.00" });
                state.projects[p.id] = p;
                Directory.CreateDirectory(Path.Combine(StorageDir, p.id));
                save();
                return p.id;
            }
        }

        /// <summary>Connects the user's account at a linked service ("box", "forge").</summary>
        public void ConnectService(string email, string service)
        {
            lock (sync)
            {
                state.users[email.ToLowerInvariant()].services[service] = email;
                save();
            }
        }

        /// <summary>The last code mailed to a user for two-factor sign-in.</summary>
        public string LastMailedCode(string email)
        {
            lock (sync)
            {
                var p = state.pending.Values.LastOrDefault(x => x.email == email.ToLowerInvariant());
                return p == null ? null : p.code;
            }
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(loop) { IsBackground = true, Name = "CloudServer" };
            thread.Start();
        }

        S3Server s3;

        /// <summary>Starts the S3-compatible content store (data folder's s3/) and gives clients its address.</summary>
        public string StartS3()
        {
            s3 = new S3Server(Path.Combine(DataDir, "s3"), freePort());
            s3.Start();
            return S3Url = s3.Url;
        }

        public void Dispose()
        {
            if (s3 != null)
                s3.Dispose();
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }

        void loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                // serve answers every error; what still throws is the answer's write to a client that has gone,
                // which must not end the server
                ThreadPool.QueueUserWorkItem(_ => { try { serve(ctx); } catch (Exception) { } });
            }
        }

        static long now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        void save()
        {
            File.WriteAllText(statePath + ".tmp", JsonConvert.SerializeObject(state));
            if (File.Exists(statePath)) File.Delete(statePath);
            File.Move(statePath + ".tmp", statePath);
        }

        void serve(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath.Trim('/');
            try
            {
                if (path.StartsWith("files/"))
                {
                    sendFile(ctx, Path.Combine(DataDir, path));
                    return;
                }
                if (path.StartsWith("box/") || path.StartsWith("forge/"))
                {
                    serveLinked(ctx, path);
                    return;
                }
                if (!path.StartsWith("api/"))
                    throw new ApiError(Code.NotFound, "no such page", HttpStatusCode.NotFound);
                var call = new Call(ctx.Request);
                JToken data;
                lock (sync)
                {
                    data = dispatch(path.Substring(4), call);
                    save();
                }
                send(ctx, HttpStatusCode.OK, new JObject { ["result"] = 0, ["data"] = data });
            }
            catch (ApiError e)
            {
                send(ctx, e.Status, new JObject { ["result"] = (int)e.Code, ["message"] = e.Message });
            }
            catch (Exception e)
            {
                send(ctx, HttpStatusCode.InternalServerError, new JObject { ["result"] = (int)Code.Error, ["message"] = e.ToString() });
            }
        }

        static void send(HttpListenerContext ctx, HttpStatusCode status, JToken body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            ctx.Response.StatusCode = (int)status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static void sendFile(HttpListenerContext ctx, string file)
        {
            if (!File.Exists(file))
                throw new ApiError(Code.NotFound, "no such file", HttpStatusCode.NotFound);
            var bytes = File.ReadAllBytes(file);
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>One API call: its form fields (url-encoded or multipart) and uploaded files.</summary>
        public class Call
        {
            public NameValueCollection form = new NameValueCollection();
            public Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            /// <summary>An uploaded file's name and MIME type, by its field.</summary>
            public Dictionary<string, Tuple<string, string>> heads = new Dictionary<string, Tuple<string, string>>();
            public User user;

            public Call(HttpListenerRequest req)
            {
                byte[] body;
                using (var mem = new MemoryStream())
                {
                    req.InputStream.CopyTo(mem);
                    body = mem.ToArray();
                }
                form.Add(System.Web.HttpUtility.ParseQueryString(req.Url.Query));
                var type = req.ContentType ?? "";
                if (type.StartsWith("multipart/form-data"))
                    Multipart.Parse(body, type.Substring(type.IndexOf("boundary=") + 9), form, files, heads);
                else
                    form.Add(System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
            }

            public string this[string name] { get { return form[name]; } }

            public string Need(string name)
            {
                var v = form[name];
                if (string.IsNullOrEmpty(v))
                    throw new ApiError(Code.InvalidParams, "missing " + name);
                return v;
            }

            public int Int(string name, int def)
            {
                int v;
                return int.TryParse(form[name], out v) ? v : def;
            }
        }
    }
}
