/*
 * Wraps the cloud web API for the rest of the client. Callers name a call from Methods and give
 * name/value pairs; send adds the ticket, builds a form-encoded or multipart body, runs it through
 * a WebRequestWrap and decodes the JSON answer with ParseServerRespond. A refusal inside the
 * answer comes back as a ResultInfo, while an HTTP error status or no connection throws
 * WebRequestWrapException. ResultOf, sendCaught and the async and retry helpers turn that
 * exception back into a ResultInfo. Requests and the timer-driven ping report reachability through
 * setConnected, which holds the shared connection state and raises its events only when that state
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using LitJson;

namespace amazon.lib
{
    /// <summary>
    /// Client of the cloud web API. A call is a POST of form fields to
    /// EvvirelDomain + "api/" + method name; the current ticket goes along as the "ticket" field.
    /// The server answers {"result": code, "message": text, "data": {...}}, where code is a
    /// ResultCode and 0 means success. EvvirelDomain comes from the setting
    /// EVVIREL_CLOUD_URL (environment), so every run points the client at a server it chose.
    /// </summary>
    public static partial class Web
    {
        /// <summary>
        /// Each member's name is sent verbatim as the last path segment, so Methods.projectGet
        /// calls "api/projectGet"; renaming a member changes the URL it reaches.
        /// </summary>
        public enum Methods
        {
            userLogin, userLogin2fa, userLogin2faResend, userLogout, userAuthCheck, userLicenses,
            userRegionSetDefault, regionServices, regionList, userGet, userEdit,
            projectCreate, projectGetList, projectGet, projectEdit, projectRemove, projectArchive, projectGetAccess,
            projectGetRevisions, projectAddRevision, projectCommitRevision,
            projectGetDocuments, projectAddDocuments, projectGetDocumentParts, projectAddDocumentParts,
            projectGetContents, projectAddContents, projectGetDocumentContents, projectAddDocumentContents,
            projectGetDocumentPartContents, projectAddDocumentPartContents,
            projectUnsubscribe, projectSettingsTransferShow, projectSettingsTransferNewProject, projectSettingsTransferRequest,
            projectTeam, projectTeamRoleInvite, projectTeamRoleEdit, projectTeamRoleDelete, projectChangeOwner,
            projectReportMembersGet, projectReportMembersEdit, projectReportMembersDelete, projectReportSend, projectReportHistorySend,
            projectUploadStatistic, projectAttachBox, projectDetachBox, projectChangeShortcutsBox, projectAttachForge, projectDetachForge,
            licenseTeam, licenseRole, licenseRoleList, licenseRoleCreate, licenseRoleEdit, licenseRoleDelete,
            viewpointAdd, viewpointAddBatch, viewpointEdit, viewpointEditMetaInfo, viewpointEditBatch, viewpointGetChanges,
            viewpointList, viewpointRemove, viewpointRemoveBatch, trackList,
            screenShotList, screenShotRemove, screenShotUploadPreview,
            boxLoggedIn, boxTokenInformation, forgeLoggedIn, forgeTokenInformation,
            procoreLoggedIn, procoreCompanies, procoreProjects, procoreFolder, projectAttachProcore, projectDetachProcore, projectChangeSettingsProcore, externalServiceConnections, externalServiceConnectionDelete,
            statisticsSyncProject, statisticsCrashFeedbackBatch, statisticsTrackEvent, errorReport,
            notifierJoin, notifierLeave,
            issueRfiAccess, issueRfiSearch, issueRfiElevate, issueRfiCreate,
            issueAdd, issueGet, issueEdit, issueRemove, issueGetChanges, issueCommentsAdd, issueGetComments, issueRead, issueTagsEdit,
        }

        /// <summary>
        /// Form field names the server expects; ISSUE_ID_TAG sends "issue_uuid", not "issue_id".
        /// </summary>
        public const string PROJECT_ID_TAG = "project_id";
        public const string LICENSE_ID_TAG = "license_id";
        public const string VIEWPOINT_ID_TAG = "viewpoint_id";
        public const string SCREENSHOT_ID_TAG = "screenshot_id";
        public const string ISSUE_ID_TAG = "issue_uuid";
        public const string TICKET_TAG = "ticket";
        /// <summary>
        /// In milliseconds, so 100 s; send falls back to it when given a timeout of zero or less.
        /// </summary>
        public const int DEFAULT_TIMEOUT = 100000;
        /// <summary>
        /// 50 MiB, that is 52,428,800 bytes.
        /// </summary>
        public const int MAX_UPLOAD_SIZE = 50 * 1024 * 1024;

        /// <summary>
        /// API_VerStr prefixes it with "v", so the value 4 gives "v4".
        /// </summary>
        public static int API_Ver = 4;
        public static string API_VerStr { get { return "v" + API_Ver; } }

        /// <summary>
        /// Null means not resolved yet, so the next read of EvvirelDomain loads it from the
        /// environment again.
        /// </summary>
        static string evvirelDomain;

        /// <summary>
        /// Base URL of the web API, always ending with '/'.
        /// </summary>
        public static string EvvirelDomain
        {
            get
            {
                // Assigning through the setter rather than the field normalises the environment
                // value's trailing slash too; with the variable unset the local default on port
                // 8750 is used.
                if (evvirelDomain == null)
                    EvvirelDomain = Environment.GetEnvironmentVariable("EVVIREL_CLOUD_URL") ?? "http://127.0.0.1:8750/";
                return evvirelDomain;
            }
            set { evvirelDomain = value == null ? null : value.TrimEnd('/') + "/"; }
        }

        public static ralveto.Utils.ProxySetting ProxySettings = new ralveto.Utils.ProxySetting();

        internal static IWebProxy GetWebProxy()
        {
            var p = ProxySettings;
            // Null leaves the request with its default proxy; that happens when settings are
            // missing, switched off or have no host.
            if (p == null || !p.IsOn || string.IsNullOrEmpty(p.host))
                return null;
            var proxy = new WebProxy(p.host, p.port) { BypassProxyOnLocal = p.BypassOnLocal };
            // Credentials are attached only when a user name is given; otherwise the proxy is used
            // without authentication.
            if (!string.IsNullOrEmpty(p.UserName))
                proxy.Credentials = new NetworkCredential(p.UserName, p.Password);
            return proxy;
        }

        // ------------------- connection state -------------------

        /// <summary>
        /// Outcome of the last contact with the server: true until a request fails to connect.
        /// </summary>
        public static bool LastConnected { get; private set; } = true;
        /// <summary>
        /// Null until the first check or request decides; setConnected compares against it, so that
        /// first decision also counts as a change.
        /// </summary>
        public static bool? IsConnected { get; private set; }
        public static bool? ShareOnlineMirror;
        public static Action sharedOnlineForceCheckTicketDelegate;

        public static event Action<bool> OnConnectionChanged;
        public static event Action OnConnectionEstablished;
        public static event Action OnConnectionLost;

        /// <summary>
        /// Both flags are stored before the comparison, so they are current even when no event
        /// fires. Events run only on a change, in the order OnIsConnectedChanged,
        /// OnConnectionChanged, then OnConnectionEstablished or OnConnectionLost, on the thread
        /// that made the request. All sit in one try, so a listener that throws is logged and the
        /// events after it are skipped for that change.
        /// </summary>
        static void setConnected(bool connected)
        {
            bool? before = IsConnected;
            LastConnected = connected;
            IsConnected = connected;
            if (before == connected)
                return;
            try
            {
                if (OnIsConnectedChanged != null) OnIsConnectedChanged(before, connected);
                if (OnConnectionChanged != null) OnConnectionChanged(connected);
                var ev = connected ? OnConnectionEstablished : OnConnectionLost;
                if (ev != null) ev();
            }
            catch (Exception e)
            {
                Log.Write("Web connection listener : {0}", e.Message);
            }
        }

        /// <summary>
        /// CheckConnectStart calls CheckConnectUpdateStop before it replaces this timer.
        /// </summary>
        static Timer checkConnectTimer;

        /// <summary>
        /// Asks the server once, in the background, whether it can be reached.
        /// </summary>
        public static void CheckConnectForceUpdate()
        {
            ThreadPool.QueueUserWorkItem(_ => checkConnect());
        }

        /// <summary>
        /// Checks the connection now and, when repeat is set, every 30 seconds after.
        /// </summary>
        public static void CheckConnectStart(bool repeat)
        {
            CheckConnectUpdateStop();
            // Due time 0 runs the first check at once on a timer thread; a period of
            // Timeout.Infinite makes it a single check.
            checkConnectTimer = new Timer(_ => checkConnect(), null, 0, repeat ? 30000 : Timeout.Infinite);
        }

        static void checkConnect()
        {
            // When a check delegate is set, its answer alone decides the state and no ping is
            // sent.
            if (checkConnectUpdateDelegate != null)
            {
                setConnected(checkConnectUpdateDelegate());
                return;
            }
            var wrap = WebRequestWrapFactory.New(EvvirelDomain + "api/ping");
            wrap.Timeout = 10000;
            wrap.RequestSync();
            // Any HTTP status counts as reachable, even 404 or 500, because the server did answer;
            // only a failure with status 0 means disconnected.
            setConnected(wrap.Error == WebRequestWrapErrorEnum.None || wrap.ResponseStatusCode != 0);
        }

        // ------------------- requests -------------------

        /// <summary>
        /// Path of a method relative to EvvirelDomain; with withTicket the current ticket is
        /// added, so the link can be opened in a browser as the signed-in user.
        /// </summary>
        public static string MakeMethodString(Methods method, bool withTicket)
        {
            // The enum name is used as it stands, e.g. "api/userGet"; the ticket value is escaped
            // because it goes into a query string.
            string s = "api/" + method;
            var ticket = vim.UserInfo.CurrentTicket;
            if (withTicket && ticket != null)
                s += "?" + TICKET_TAG + "=" + Uri.EscapeDataString(ticket.Value);
            return s;
        }

        /// <summary>
        /// Name/value pairs for a request, written as a collection initializer.
        /// </summary>
        public class RequestParams : IEnumerable<string>
        {
            readonly List<string> list = new List<string>();
            public void Add(params string[] items) { list.AddRange(items); }
            public string[] Get() { return list.ToArray(); }
            public IEnumerator<string> GetEnumerator() { return list.GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
        }

        public class MultipartFormDataItem
        {
            public string name;
            public string filename;
            public string content_type;
            public Stream content;
            public string content_file_path;
            public string value;

            /// <summary>
            /// The whole body is built in memory. Each item opens its own part with "--boundary".
            /// An item with no filename, content or file path becomes a plain field holding value.
            /// Any other item becomes a file part whose bytes come from content, or else from the
            /// file at content_file_path. The body closes with "--boundary--".
            /// </summary>
            internal static byte[] Build(List<MultipartFormDataItem> items, string boundary)
            {
                using (var mem = new MemoryStream())
                {
                    Action<string> text = s => { var b = Encoding.UTF8.GetBytes(s); mem.Write(b, 0, b.Length); };
                    foreach (var item in items)
                    {
                        text("--" + boundary + "\r\n");
                        if (item.filename == null && item.content == null && item.content_file_path == null)
                        {
                            text(string.Format("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}\r\n", item.name, item.value));
                            continue;
                        }
                        // The part's file name falls back to the name of content_file_path, and
                        // its type falls back to application/octet-stream.
                        text(string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n", item.name, item.filename ?? Path.GetFileName(item.content_file_path)));
                        text(string.Format("Content-Type: {0}\r\n\r\n", item.content_type ?? "application/octet-stream"));
                        if (item.content != null)
                        {
                            // Copied from the stream's current position to its end; the stream is
                            // not closed here, so the caller still owns it.
                            item.content.CopyTo(mem);
                        }
                        else if (item.content_file_path != null)
                        {
                            using (var f = File.OpenRead(item.content_file_path))
                                f.CopyTo(mem);
                        }
                        text("\r\n");
                    }
                    text("--" + boundary + "--\r\n");
                    return mem.ToArray();
                }
            }
        }

        /// <summary>
        /// Joins the pairs as name=value with '&amp;', escaping both sides, e.g. { "a", "x y" }
        /// gives "a=x%20y"; a null value becomes empty and a trailing name without a value is
        /// dropped.
        /// </summary>
        static string formEncode(string[] nameValueStringPairs)
        {
            var sb = new StringBuilder();
            for (int i = 0; i + 1 < nameValueStringPairs.Length; i += 2)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(nameValueStringPairs[i])).Append('=')
                  .Append(Uri.EscapeDataString(nameValueStringPairs[i + 1] ?? ""));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Copies the pairs, treating null as none, and appends the ticket pair at the end when
        /// there is a current ticket; the caller's array is left unchanged.
        /// </summary>
        static string[] withTicket(string[] nameValueStringPairs)
        {
            var ticket = vim.UserInfo.CurrentTicket;
            var list = new List<string>(nameValueStringPairs ?? new string[0]);
            if (ticket != null)
            {
                list.Add(TICKET_TAG);
                list.Add(ticket.Value);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Sends one call and decodes the answer. A server-side refusal comes back in resp; a
        /// timeout gives Result.Timeout; an HTTP error status or a failed connection throws
        /// WebRequestWrapException (RevisionControl.Try turns it into a result).
        /// </summary>
        static JsonData send(Methods method, out ResultInfo resp, int timeout, string[] pairs, List<MultipartFormDataItem> items)
        {
            // The URL is built without the ticket because the ticket travels in the body.
            var wrap = WebRequestWrapFactory.New(EvvirelDomain + MakeMethodString(method, false));
            wrap.Timeout = timeout > 0 ? timeout : DEFAULT_TIMEOUT;
            pairs = withTicket(pairs);
            // With items the request becomes multipart: the pairs, ticket included, turn into
            // plain fields placed ahead of the file parts.
            if (items != null)
            {
                var all = new List<MultipartFormDataItem>();
                for (int i = 0; i + 1 < pairs.Length; i += 2)
                    all.Add(new MultipartFormDataItem { name = pairs[i], value = pairs[i + 1] });
                all.AddRange(items);
                wrap.ContentData = all;
            }
            else
            {
                wrap.ContentString = formEncode(pairs);
            }
            wrap.RequestSync();
            // A timeout is reported as a result rather than thrown, and it leaves the connection
            // state as it was.
            if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.webExceptionStatus == WebExceptionStatus.Timeout)
            {
                resp = new ResultInfo(Result.Timeout, wrap.ErrorMessage);
                return null;
            }
            if (wrap.Error != WebRequestWrapErrorEnum.None)
            {
                // Status 0 means no HTTP answer came at all, so the client is marked disconnected.
                // With an error status the server was reached, and the state is left untouched
                // before throwing.
                if (wrap.ResponseStatusCode == 0)
                    setConnected(false);
                throw new WebRequestWrapException(wrap);
            }
            setConnected(true);
            // Only a request with a successful HTTP answer gets here, so the client counts as
            // connected even when the JSON then carries a refusal.
            return ParseServerRespond(wrap.Url, wrap.ResponseType, wrap.Response, out resp);
        }

        public static JsonData Request(Methods method, out ResultInfo resp, params string[] nameValueStringPairs)
        {
            return send(method, out resp, DEFAULT_TIMEOUT, nameValueStringPairs, null);
        }

        public static JsonData Request(Methods method, out ResultInfo resp, int timeout, params string[] nameValueStringPairs)
        {
            return send(method, out resp, timeout, nameValueStringPairs, null);
        }

        /// <summary>
        /// Same call, but it hands back only the Result code and drops the server's message.
        /// </summary>
        public static JsonData Request(Methods method, out Result resp, params string[] nameValueStringPairs)
        {
            return Request(method, out resp, DEFAULT_TIMEOUT, nameValueStringPairs);
        }

        public static JsonData Request(Methods method, out Result resp, int timeout, params string[] nameValueStringPairs)
        {
            ResultInfo info;
            var data = send(method, out info, timeout, nameValueStringPairs, null);
            resp = info.res;
            return data;
        }

        /// <summary>
        /// Uses the default timeout; the pairs and the ticket become leading text fields ahead of
        /// items.
        /// </summary>
        public static JsonData Upload(Methods method, List<MultipartFormDataItem> items, out ResultInfo resp, params string[] nameValueStringPairs)
        {
            return send(method, out resp, DEFAULT_TIMEOUT, nameValueStringPairs, items);
        }

        public static JsonData Upload(Methods method, List<MultipartFormDataItem> items, out Result resp, params string[] nameValueStringPairs)
        {
            ResultInfo info;
            var data = send(method, out info, DEFAULT_TIMEOUT, nameValueStringPairs, items);
            resp = info.res;
            return data;
        }

        /// <summary>
        /// The result of a failed request: the server's own refusal when it sent one with the
        /// error status, else what the failure was.
        /// </summary>
        internal static ResultInfo ResultOf(IWebRequestWrap wrap)
        {
            switch (wrap.Error)
            {
                case WebRequestWrapErrorEnum.None:
                    return ResultInfo.Ok;
                case WebRequestWrapErrorEnum.UserCancel:
                    return new ResultInfo(Result.Cancelled, wrap.ErrorMessage);
                case WebRequestWrapErrorEnum.IOException:
                    return new ResultInfo(Result.IOError, wrap.ErrorMessage);
                // Checks run in order. A timeout comes first, and any 5xx is ErrorServer whatever
                // its body. Another status has its body parsed so the server's own refusal wins;
                // when that body is not a JSON object the result is DataNotFound for 404, else
                // Unexpected. No status at all means NoConnections.
                case WebRequestWrapErrorEnum.WebException:
                    if (wrap.webExceptionStatus == WebExceptionStatus.Timeout)
                        return new ResultInfo(Result.Timeout, wrap.ErrorMessage);
                    if (wrap.ResponseStatusCode >= HttpStatusCode.InternalServerError)
                        return new ResultInfo(Result.ErrorServer, wrap.ErrorMessage);
                    if (wrap.ResponseStatusCode != 0)
                    {
                        ResultInfo res;
                        ParseServerRespond(wrap.Url, wrap.ResponseType, wrap.Response, out res, true);
                        if (res.res == Result.InvalidResponseJson)
                            res = new ResultInfo(wrap.ResponseStatusCode == HttpStatusCode.NotFound ? Result.DataNotFound : Result.Unexpected, wrap.ErrorMessage);
                        return res;
                    }
                    return new ResultInfo(Result.NoConnections, wrap.ErrorMessage);
                case WebRequestWrapErrorEnum.SocketException:
                    return new ResultInfo(Result.NoConnections, wrap.ErrorMessage);
                // Kinds without a case of their own, such as OutOfMemoryException and ServerDown,
                // become Unexpected.
                default:
                    return new ResultInfo(Result.Unexpected, wrap.ErrorMessage);
            }
        }

        /// <summary>
        /// Runs send without throwing. WebRequestWrapException is turned into a result by ResultOf,
        /// and any other exception into Unexpected carrying the exception; data is null on every
        /// failure.
        /// </summary>
        static ResultInfo sendCaught(Methods method, out JsonData data, string[] pairs)
        {
            ResultInfo res;
            try
            {
                data = send(method, out res, DEFAULT_TIMEOUT, pairs, null);
            }
            catch (WebRequestWrapException e)
            {
                data = null;
                res = ResultOf(e.Wrap);
            }
            catch (Exception e)
            {
                data = null;
                res = new ResultInfo(Result.Unexpected, e.Message, e);
            }
            return res;
        }

        /// <summary>
        /// Sends the call on a pool thread; answer gets the result, the data and false (the answer
        /// never comes synchronously).
        /// </summary>
        public static void RequestAsync(Methods method, Action<ResultInfo, JsonData, bool> answer, params string[] nameValueStringPairs)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                JsonData data;
                var res = sendCaught(method, out data, nameValueStringPairs);
                if (answer != null)
                    answer(res, data, false);
            });
        }

        /// <summary>
        /// Like RequestAsync, but a call that could not reach the server is tried again, up to
        /// three times with a growing pause.
        /// </summary>
        public static void RequestTry(Methods method, Action<ResultInfo, JsonData, bool> answer, params string[] nameValueStringPairs)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                JsonData data = null;
                ResultInfo res = new ResultInfo();
                // Only NoConnections and Timeout lead to another attempt; success or a refusal
                // ends the loop at once. Each such failed attempt is followed by a pause of 500 ms
                // times the attempt number: 500, 1000, then 1500 ms.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    res = sendCaught(method, out data, nameValueStringPairs);
                    if (res.res != Result.NoConnections && res.res != Result.Timeout)
                        break;
                    Thread.Sleep(500 * attempt);
                }
                if (answer != null)
                    answer(res, data, false);
            });
        }

        /// <summary>
        /// Runs func again (up to three times in all) while the server answers with an internal
        /// error (5xx).
        /// </summary>
        public static ResultInfo TryWithHandle500(Func<ResultInfo> func, string name)
        {
            // A returned ResultInfo, even a failed one, ends the loop without a retry. Only a
            // thrown WebRequestWrapException with status 500 or above is retried, after pauses of
            // 1000 and then 2000 ms, and the third such exception is rethrown. Lower statuses and
            // other exceptions propagate at once.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return func();
                }
                catch (WebRequestWrapException e)
                {
                    if (attempt >= 3 || e.Wrap.ResponseStatusCode < HttpStatusCode.InternalServerError)
                        throw;
                    Log.Write("{0} : server error {1}, retry {2}", name, (int)e.Wrap.ResponseStatusCode, attempt);
                    Thread.Sleep(1000 * attempt);
                }
            }
        }

        /// <summary>
        /// Decodes an answer of the web API. The returned value is its "data" member (null when
        /// there is none or the call was refused).
        /// </summary>
        public static JsonData ParseServerRespond(string url, string responseType, string response, out ResultInfo resInfo, bool isError = false)
        {
            JsonData json;
            try
            {
                // An empty answer or one that is not JSON becomes InvalidResponseJson with the URL
                // as its message; a parse error is logged first.
                json = string.IsNullOrEmpty(response) ? null : JsonMapper.ToObject(response);
            }
            catch (Exception e)
            {
                json = null;
                Log.Write("ParseServerRespond {0} : {1}", url, e.Message);
            }
            if (json == null || !json.IsObject)
            {
                resInfo = new ResultInfo(Result.InvalidResponseJson, url);
                return null;
            }
            // A missing or non-integer "result" counts as 0, so an object such as {"data": {...}}
            // alone is taken as success.
            int code = json.Keys.Contains("result") && json["result"].IsInt ? (int)json["result"] : 0;
            if (code != (int)ResultCode.kOk)
            {
                // The message is optional; it stays null when it is absent or is not a string.
                string message = json.Keys.Contains("message") && json["message"].IsString ? (string)json["message"] : null;
                resInfo = new ResultInfo(convertResult(code), message);
                return null;
            }
            resInfo = ResultInfo.Ok;
            return json.Keys.Contains("data") ? json["data"] : null;
        }

        /// <summary>
        /// The client result for a ResultCode of the server.
        /// </summary>
        public static Result convertResult(int code)
        {
            // Codes without a case, kError among them, and any number outside ResultCode map to
            // ErrorServer.
            switch ((ResultCode)code)
            {
                case ResultCode.kOk: return Result.Success;
                case ResultCode.kInvalidParams: return Result.InvalidParameters;
                case ResultCode.kNotAuthorized: return Result.INCORRECT_AUTH;
                case ResultCode.kTicketExpired: return Result.OLD_TICKET;
                case ResultCode.kNotFound: return Result.DataNotFound;
                case ResultCode.kForbidden: return Result.Forbidden;
                case ResultCode.kConflict: return Result.ChangedOnStorage;
                case ResultCode.kVpsExist: return Result.already_exist;
                case ResultCode.kLicenseDenied: return Result.UserRoleDenied;
                case ResultCode.kTwoFactorRequired: return Result.NO_AUTH_DATA;
                default: return Result.ErrorServer;
            }
        }

        /// <summary>
        /// Result.None while the ticket is still accepted by the server; otherwise why not.
        /// </summary>
        public static Result CheckTicket(string ticketValue)
        {
            // Checks the given ticket value rather than the current one; it neither throws nor
            // changes the connection state.
            var wrap = WebRequestWrapFactory.New(EvvirelDomain + MakeMethodString(Methods.userAuthCheck, false));
            wrap.ContentString = formEncode(new[] { TICKET_TAG, ticketValue });
            wrap.RequestSync();
            var res = ResultOf(wrap);
            // A successful HTTP answer can still carry a refusal in its result code; for example
            // kTicketExpired gives OLD_TICKET.
            if (res.IsOk)
                ParseServerRespond(wrap.Url, wrap.ResponseType, wrap.Response, out res);
            return res.IsOk ? Result.None : res.res;
        }

        public static class Stats
        {
            /// <summary>
            /// Sends a list of usage events ({"id": name, ...}).
            /// </summary>
            public static ResultInfo TrackEvent(JsonData eventItems)
            {
                ResultInfo res;
                // The events go as one JSON text in the "events" field; as with Request, an HTTP
                // error status or a lost connection throws instead of returning.
                Request(Methods.statisticsTrackEvent, out res, "events", eventItems.ToJson());
                return res;
            }
        }
    }

    /// <summary>
    /// Codes of the web API's "result" member.
    /// </summary>
    public enum ResultCode
    {
        kOk = 0,
        kError = 1,
        kInvalidParams = 2,
        kNotAuthorized = 3,
        kTicketExpired = 4,
        kNotFound = 5,
        kForbidden = 6,
        kConflict = 7,
        kVpsExist = 8,
        kLicenseDenied = 9,
        kTwoFactorRequired = 10,
    }
}
