using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LitJson;

namespace amazon.lib
{
    public static partial class Web
    {
        /// <summary>(before, now) whenever IsConnected changes.</summary>
        public static event Action<bool?, bool?> OnIsConnectedChanged;
        /// <summary>When set, the connection check asks it instead of the server.</summary>
        public static Func<bool> checkConnectUpdateDelegate;
        /// <summary>True once the service's online state has been taken (ShareOnlineSetMsg).</summary>
        public static bool SharedOnlineStateUpdated { get; set; }

        public enum ProjectPage { OVERVIEW, TEAM, REPORTING }

        public static void init()
        {
            CheckConnectStart(true);
        }

        public static void CheckConnectUpdateStop()
        {
            if (checkConnectTimer != null)
                checkConnectTimer.Dispose();
            checkConnectTimer = null;
        }

        /// <summary>Checks the connection with the current ProxySettings; answer gets Ok or NoConnections.</summary>
        public static void ApplyChangesAndCheck(Action<Result> answer)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                checkConnect();
                if (answer != null)
                    answer(LastConnected ? Result.Ok : Result.NoConnections);
            });
        }

        public static void TurnProxyOff(Action<Result> answer)
        {
            ProxySettings.IsOn = false;
            ApplyChangesAndCheck(answer);
        }

        public static string GetProjectPageUrl(string projectId, ProjectPage page)
        {
            return EvvirelDomain + "projects/" + projectId + "/" + page.ToString().ToLowerInvariant();
        }

        /// <summary>Regions of the service (null when it cannot be asked).</summary>
        public static void GetServersList(ref vim.ServerNodes nodes)
        {
            try
            {
                ResultInfo res;
                var data = Request(Methods.regionList, out res);
                if (res.IsOk && data != null)
                    nodes = JsonMapper.ToObject<vim.ServerNodes>(data.ToJson());
            }
            catch (WebRequestWrapException e)
            {
                Log.Write("GetServersList : {0}", e.Message);
            }
        }

        // ------------------- cached downloads -------------------

        static string cachedDownloadFolder;

        /// <summary>Folder where downloaded links (avatars, previews) are kept, one file per URL.</summary>
        public static void SetCachedDownloadFolder(string folder)
        {
            cachedDownloadFolder = folder == null ? null : Path.Combine(folder, ".webcache");
        }

        static string cachePath(string url)
        {
            if (string.IsNullOrEmpty(url) || cachedDownloadFolder == null)
                return null;
            using (var md5 = MD5.Create())
            {
                var name = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "");
                return Path.Combine(cachedDownloadFolder, name + Path.GetExtension(new Uri(url).AbsolutePath));
            }
        }

        /// <summary>The local copy of url when it was downloaded before (or, with any, the path it would have).</summary>
        public static string CacheDowloadedUrl(string url, bool any)
        {
            var path = cachePath(url);
            return path != null && (any || File.Exists(path)) ? path : null;
        }

        /// <summary>Downloads url into the cache (again when force is set) and returns its local path.</summary>
        public static string cachedDownloadUrl(string url, ref Result res, bool force)
        {
            var path = cachePath(url);
            if (path == null)
            {
                res = Result.InvalidParameters;
                return null;
            }
            if (!force && File.Exists(path))
            {
                res = Result.Ok;
                return path;
            }
            Directory.CreateDirectory(cachedDownloadFolder);
            var wrap = WebRequestWrapFactory.New(MapUrl(url));
            wrap.ResponseFilePath = path + ".tmp";
            wrap.RequestSync();
            res = ResultOf(wrap).res;
            if (res != Result.Ok)
            {
                ralveto.Utils.TryDeleteFile(path + ".tmp");
                return null;
            }
            ralveto.Utils.TryDeleteFile(path);
            File.Move(path + ".tmp", path);
            return path;
        }

        public static string downloadUrl(string url, ref Result res)
        {
            return cachedDownloadUrl(url, ref res, true);
        }

        public static void RequestCachedDowloadUrl(string url, Action<Result, string> answer, bool force = false)
        {
            RequestCachedDowloadUrl(url, answer, force, null);
        }

        /// <summary>The file of url in the download cache (fetched when missing or with force); progress ends with the download.</summary>
        public static void RequestCachedDowloadUrl(string url, Action<Result, string> answer, bool force, ralveto.ProgressAsyncInterface progress)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Result res = Result.Ok;
                var path = cachedDownloadUrl(url, ref res, force);
                if (progress != null)
                    progress.TaskEnded = true;
                if (answer != null)
                    answer(res, path);
            });
        }
    }
}
