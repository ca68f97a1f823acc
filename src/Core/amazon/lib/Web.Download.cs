using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace amazon.lib
{
    public static partial class Web
    {
        /// <summary>
        /// One plain HTTP request to any address (storage links, linked services).
        /// </summary>
        public class SendRequestAsyncArgs
        {
            public enum CrcEnum { None, Md5, Sha1 }

            public string requestString;
            public NameValueCollection metadata;
            public int timeout = DEFAULT_TIMEOUT;
            public ralveto.ProgressAsyncInterface progress;
            public int numAttemps = -1;
            public int priority = 1;
            public CrcEnum crcMethod = CrcEnum.None;
            public string crc;
        }

        /// <summary>
        /// Hosts of linked services ("api.box.com") and the base URL that serves them instead.
        /// By default each is served under EvvirelDomain ("box/", "forge/"), so the cloud
        /// server of the run answers them too.
        /// </summary>
        public static readonly Dictionary<string, string> ServiceHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "api.box.com", "box/" },
            { "developer.api.autodesk.com", "forge/" },
        };

        /// <summary>
        /// The address a request really goes to: a linked service's host is replaced by its
        /// base from ServiceHosts (relative bases are taken under EvvirelDomain).
        /// </summary>
        public static string MapUrl(string url)
        {
            Uri uri;
            string bas;
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out uri) || !ServiceHosts.TryGetValue(uri.Host, out bas))
                return url;
            if (!bas.Contains("://"))
                bas = EvvirelDomain + bas;
            return bas.TrimEnd('/') + uri.PathAndQuery;
        }

        static IWebRequestWrap makeWrap(SendRequestAsyncArgs args)
        {
            var wrap = WebRequestWrapFactory.New(MapUrl(args.requestString));
            wrap.Timeout = args.timeout > 0 ? args.timeout : int.MaxValue;
            wrap.Metadata = args.metadata;
            wrap.Progress = args.progress;
            return wrap;
        }

        /// <summary>
        /// Sends the request on a pool thread. answer gets null and the wrap (its Response is the
        /// body) on success, or the WebRequestWrapException, the wrap and false on failure.
        /// </summary>
        public static void SendRequestInvoke(SendRequestAsyncArgs args, Action<Exception, IWebRequestWrap, bool> answer)
        {
            var wrap = makeWrap(args);
            wrap.RequestAsync(w =>
            {
                var ex = w.Error == WebRequestWrapErrorEnum.None ? null : new WebRequestWrapException(w);
                answer(ex, w, false);
            });
        }

        public static SendRequestAsyncArgs DownloadFileTryArgs()
        {
            return new SendRequestAsyncArgs();
        }

        /// <summary>
        /// Downloads to filePath on a pool thread, trying again on failures to connect
        /// (args.numAttemps times, 3 when not set). With args.crcMethod the file is checked against
        /// args.crc (hex) and removed when it differs. answer gets the result, the response headers
        /// and false.
        /// </summary>
        public static void DownloadFileTry(SendRequestAsyncArgs args, string filePath, Action<ResultInfo, NameValueCollection, bool> answer)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                ResultInfo res = new ResultInfo();
                IWebRequestWrap wrap = null;
                int attempts = args.numAttemps > 0 ? args.numAttemps : 3;
                for (int attempt = 1; attempt <= attempts; attempt++)
                {
                    wrap = makeWrap(args);
                    wrap.ResponseFilePath = filePath;
                    wrap.ResponseMetadata = new NameValueCollection();
                    wrap.RequestSync();
                    res = ResultOf(wrap);
                    if (res.res != Result.NoConnections && res.res != Result.Timeout && res.res != Result.IOError)
                        break;
                    Thread.Sleep(500 * attempt);
                }
                if (res.IsOk && args.crcMethod != SendRequestAsyncArgs.CrcEnum.None && !string.IsNullOrEmpty(args.crc))
                {
                    string actual = fileHash(filePath, args.crcMethod);
                    if (!string.Equals(actual, args.crc, StringComparison.OrdinalIgnoreCase))
                        res = new ResultInfo(Result.DataCorruption, string.Format("{0} {1} != {2}", args.crcMethod, actual, args.crc));
                }
                if (!res.IsOk)
                {
                    try { File.Delete(filePath); } catch (Exception) { }
                }
                if (answer != null)
                    answer(res, wrap.ResponseMetadata, false);
            });
        }

        public static void DownloadFileTry(string url, string filePath, Action<ResultInfo, NameValueCollection, bool> answer)
        {
            DownloadFileTry(new SendRequestAsyncArgs { requestString = url }, filePath, answer);
        }

        public static void DownloadFileTry(string url, string filePath, int timeout, Action<ResultInfo, NameValueCollection, bool> answer,
            ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            DownloadFileTry(new SendRequestAsyncArgs { requestString = url, timeout = timeout, progress = progress, numAttemps = numAttemps, priority = priority }, filePath, answer);
        }

        static string fileHash(string filePath, SendRequestAsyncArgs.CrcEnum method)
        {
            using (HashAlgorithm alg = method == SendRequestAsyncArgs.CrcEnum.Sha1 ? (HashAlgorithm)SHA1.Create() : MD5.Create())
            using (var f = File.OpenRead(filePath))
                return BitConverter.ToString(alg.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Downloads url into stream, synchronously.
        /// </summary>
        public static Result downloadStream(string url, Stream stream)
        {
            var wrap = WebRequestWrapFactory.New(MapUrl(url));
            wrap.ResponseStream = stream;
            wrap.RequestSync();
            return ResultOf(wrap).res;
        }
    }
}
