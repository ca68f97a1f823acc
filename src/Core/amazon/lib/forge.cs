/*
 * Talks to the Forge Data Management REST service for a cloud project: sign-in state, hub and
 * project lists, folder, item and version listings, file and thumbnail downloads, and upkeep of
 * files kept offline. Listing calls run through requestApi, which checks project, connectivity and
 * login, attaches a bearer token from the shared Token cache and retries on 401 and 429. Each
 * successful listing body is upserted into the project's CDEs cache and read back when a useCache
 * error says the service cannot be used. TaskDownloadFilesMAO walks MAO-flagged folders and files
 * and downloads them, and GC later deletes cached files that no content link, marker or MAO flag
 * still keeps.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Web;
using System.Globalization;
using SQLite;
using LitJson;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using JsonSerializerSettings = Newtonsoft.Json.JsonSerializerSettings;
using Newtonsoft.Json.Linq;


using vim;
using ralveto;

namespace amazon.lib
{
    /// <summary>
    /// Apart from the nested types every member is static, so all projects and callers share one
    /// sign-in state and one cached token; per-call state such as the 429 retry count lives in
    /// closures.
    /// </summary>
    public class Forge
    {
        /// <summary>
        /// The same string has three roles: the external-service name deleted by RequestLoggedOut,
        /// the provider name that links must carry in RequestLinkDownload and GC, and the subfolder
        /// under the cache folder that holds downloaded files and thumbnails. Changing it moves the
        /// download folder, so GC would scan the new folder and leave files stored under the old
        /// one.
        /// </summary>
        public const string ExternalServiceName = "forge";

        /// <summary>
        /// Caps the 429 retries of one requestApi call. With GetRetryTimeout the five waits fall in
        /// 1-3, 2-6, 4-12, 8-24 and 16-48 seconds, so a call can spend between 31 and 93 seconds
        /// waiting before the next 429 is reported as an error.
        /// </summary>
        private const int RetryLimit = 5;

        /// <summary>
        /// Lets Newtonsoft.Json build objects through a non-public parameterless constructor when
        /// deserializing with these settings.
        /// </summary>
        private static JsonSerializerSettings serializerSettings = new JsonSerializerSettings() { ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor };

        /// <summary>
        /// Base address ending in a slash; every request path below is appended to it directly, as
        /// in URL + "project/v1/hubs", so the slash must stay.
        /// </summary>
        public static string URL { get { return "https://developer.api.autodesk.com/"; } }

        /// <summary>
        /// Read by checkLogin before requests; the private setter means only code in this class,
        /// namely setLogged, changes it.
        /// </summary>
        public static bool IsLoggedIn { get; private set; }
        /// <summary>
        /// Raised from setLogged on the thread that called it, after IsLoggedIn, UserName and
        /// UserLogin already hold the new values.
        /// </summary>
        public static event Action OnLoggedIn;
        public static event Action OnLoggedOut;

        /// <summary>
        /// Public setters, but setLogged overwrites both on each real login transition, so values
        /// set from outside last only until the next transition.
        /// </summary>
        public static string UserName { get; set; }
        public static string UserLogin { get; set; }

        /// <summary>
        /// Does nothing when the state is unchanged, so the events fire only on a real transition.
        /// The cached token is cleared on every transition so the next request fetches one for the
        /// new account state.
        /// </summary>
        internal static void setLogged(bool In, string name, string login)
        {
            // A repeated call with the same state returns here before touching anything, so for
            // example setLogged(true, "b", ...) after a login as "a" keeps UserName as "a" and
            // keeps the cached Token.
            if (IsLoggedIn == In)
            {
                return;
            }

            // Assigned before the events fire, so handlers that read IsLoggedIn, UserName or
            // UserLogin see the new state.
            IsLoggedIn = In;
            UserName = name;
            UserLogin = login;

            // A throwing subscriber is logged and must not stop Token from being reset below.
            try
            {
                // Exactly one of the two events fires per transition, chosen by the new state.
                if (IsLoggedIn)
                {
                    if (OnLoggedIn != null) OnLoggedIn();
                }
                else
                {
                    if (OnLoggedOut != null) OnLoggedOut();
                }
            }
            catch (Exception e)
            {
                // Only the exception is logged; because a multicast delegate stops at the first
                // throwing handler, later subscribers of that event are not called for this
                // transition.
                Log.Write(e.ToString());
            }

            // Cleared after the events run, so a request started from an event handler may still
            // get the old token.
            Token = null;
        }

        #region Login, Token
        /// <summary>
        /// Builds the URL the sign-in page should open: the web API is first asked to set the
        /// user's default region, and only if that succeeds is the URL composed from EvvirelDomain
        /// and the forgeLoggedIn method string.
        /// </summary>
        public static void RequestLoggedInUrl(Action<ResultInfo, string> answer)
        {
            // The sign-in URL is built only after the default region is set. The answer always
            // arrives on the main thread and is null on failure.
            Web.RequestTry(Web.Methods.userRegionSetDefault, (resInfo, data, CompletedSynchronously) =>
                {
                    // With a null answer the region request still runs, but nothing is posted to
                    // the main thread.
                    if (answer != null)
                    MainThreadActions.Add(() => {
                        // resInfo is passed on unchanged, so a failure of the region request
                        // reaches the caller with its own error code.
                        answer(resInfo, resInfo.IsOk ? Web.EvvirelDomain + Web.MakeMethodString(Web.Methods.forgeLoggedIn, true) : null);
                    });
                }
            );
        }

        /// <summary>
        /// answer is handed to AccountManager as is, so when and on which thread it runs is decided
        /// there; this method only makes sure the delete starts from the main thread.
        /// </summary>
        public static void RequestLoggedOut(Action<ResultInfo> answer)
        {
            // Disconnecting is done by deleting the account's external-service connection.
            // IsLoggedIn changes only through setLogged.
            MainThreadActions.Add(() => { AccountManager.RequestExternalServiceConnectionDelete(ExternalServiceName, answer); });
        }
        #endregion

        /// <summary>
        /// Looks at the local flag only; no request is made. RequestHubs, RequestProjects and the
        /// attach and detach calls test it themselves before requestApi tests it again.
        /// </summary>
        private static ResultInfo checkLogin()
        {
            if (IsLoggedIn)
            {
                return ResultInfo.Ok;
            }
            // LoggedOut is one of the useCache errors, so a listing request made while signed out
            // still answers with the last cached body alongside this error.
            return new ResultInfo(Result.LoggedOut, "LoggedOut Forge");
        }

        #region Token
        /// <summary>
        /// Bearer token shared by all requests; null means the next request fetches one.
        /// requestToken writes it, while setLogged and the attach and detach answers clear it.
        /// </summary>
        private static string Token;
        /// <summary>
        /// Answers synchronously, on the caller's thread, when a cached token can be used;
        /// otherwise the answer comes later from the web API callback of forgeTokenInformation.
        /// </summary>
        private static void requestToken(string prev_token, Action<ResultInfo, string> answer)
        {
            // Copied to a local so the decision and the answer below use one value even if Token
            // is changed elsewhere meanwhile.
            string token = Token;
            // A non-empty prev_token means the caller saw that token rejected, so the cached Token
            // is ignored even if it is set.
            if (!string.IsNullOrEmpty(prev_token))
            {
                token = null;
            }

            // Reached with a token only when prev_token was empty and a token was cached.
            if (token != null)
            {
                answer(ResultInfo.Ok, token);
            }
            else
            {
                // The token comes from the "token" field of the web API's response, not from the
                // Forge service itself.
                Web.RequestTry(Web.Methods.forgeTokenInformation, (resInfo, response, CompletedSynchronously) =>
                    {
                        if (resInfo.IsOk)
                        {
                            response.TryGetValue("token", out token);
                            // If the server hands back the same token that was just rejected, the
                            // refresh cannot help. Reporting TokenInvalid here stops the 401 retry
                            // in requestApi from looping forever.
                            if (string.Equals(token, prev_token))
                            {
                                // string.Equals is also true when both values are null, so a first
                                // fetch (prev_token null) whose response leaves token null ends
                                // here as TokenInvalid instead of Ok with no token.
                                Token = null;
                                answer(new ResultInfo(Result.TokenInvalid, "token invalid"), null);
                                return;
                            }
                            // Only a token that differs from the rejected one is cached and used.
                            Token = token;
                        }
                        else
                        {
                            // A failed fetch empties the cache, so the next request asks again
                            // instead of reusing the old token.
                            Token = null;
                        }
                        // After a failed fetch token may still hold the old cached value; callers
                        // test resInfo before using the token, as requestApi does.
                        answer(resInfo, token);
                    }
                );
            }
        }

        /// <summary>
        /// Exponential backoff with jitter. Wait = ceil(2^(n-1) * 2 * r) seconds, with r uniform in
        /// [0.5, 1.5). For n=1 that gives 1 to 3 s. For n=3, 4 * 2 * r gives 4 to 12 s. For n=5, 16
        /// * 2 * r gives 16 to 48 s.
        /// </summary>
        private static float GetRetryTimeout(int numRetries)
        {
            float slotTime = 2;
            double lowerBound = 0.5;
            double upperBound = 1.5;

            Random random = new Random();
            // NextDouble gives x in [0, 1); x * 1.0 + 0.5 shifts it to r in [0.5, 1.5), so each
            // wait is between half and one and a half times the nominal slot.
            double myRandom = random.NextDouble() * (upperBound - lowerBound) + lowerBound;

            // requestApi passes 1 for the first retry, so the nominal waits are 2, 4, 8, 16 and 32
            // seconds for retries 1 to 5.
            double base_value = Math.Pow(2, (numRetries - 1));
            // Ceiling rounds up to whole seconds, so the shortest possible wait is 1 second; for n
            // = 2 and r = 0.6 the result is ceil(2 * 2 * 0.6) = ceil(2.4) = 3.
            double waitTime = Math.Ceiling(base_value * slotTime * myRandom);

            // requestApi logs the value with an "s" suffix and passes it to MainThreadActions.Add
            // as the delay.
            return (float) waitTime;
        }

        /// <summary>
        /// Common path for every authenticated Data API call. project may be null for calls not
        /// tied to a cloud project, such as hubs and projects. Checks run in this order: project
        /// state, then connectivity, then login. No request is sent unless all pass.
        /// </summary>
        private static void requestApi(ralveto.Project project, Func<Web.SendRequestAsyncArgs, Web.SendRequestAsyncArgs> makeArgs, Action<ResultInfo, string> answer)
        {
            // A null project passes this check, so hubs and projects can be listed without any
            // cloud project open.
            ResultInfo resInfo_project = checkProject(project);
            if (!resInfo_project.IsOk)
            {
                answer(resInfo_project, null);
                return;
            }
            // Reads the Web.LastConnected flag instead of probing the network; when it is false no
            // token or HTTP request is attempted, and HostUnreachable, a useCache error, lets
            // listing callers fall back to their cache.
            if (!Web.LastConnected)
            {
                answer(new ResultInfo(Result.HostUnreachable), null);
                return;
            }

            // Tested after connectivity, so an offline signed-out user gets HostUnreachable rather
            // than LoggedOut; both are useCache errors.
            ResultInfo resInfo_login = checkLogin();
            if (!resInfo_login.IsOk)
            {
                answer(resInfo_login, null);
                return;
            }

            // Incremented before GetRetryTimeout is called, so the first 429 waits with n = 1 and
            // the fifth with n = 5.
            int retryCounter = 0;

            // Assigned null first so the lambda below can refer to itself when it schedules a
            // retry.
            Action<string> request = null;

            // Each attempt asks for a token first. A null prev_token accepts the cached one.
            // Passing the token that was just rejected forces a fresh one to be fetched.
            request = (prev_token) => 
            {
                // The answer of requestToken may arrive synchronously, inside this call, when a
                // cached token is used.
                requestToken(prev_token, (resInfo, token) =>
                    {
                        // Token errors end the call here, including the TokenInvalid that follows
                        // a 401 when the web API hands back the same token again.
                        if (!resInfo.IsOk)
                        {
                            answer(resInfo, null);
                            return;
                        }

                        // The project can be disposed while the token request is in flight. The
                        // check is repeated after the HTTP call for the same reason.
                        if (project != null && project.IsDisposed)
                        {
                            answer(new ResultInfo(Result.BadResponse, "Project disposed"), null);
                            return;
                        }

                        // New args per attempt, so a retry does not carry the previous attempt's
                        // Authorization header or request string.
                        Web.SendRequestAsyncArgs args = new Web.SendRequestAsyncArgs();
                        args.metadata = new NameValueCollection();
                        // The header value is "Bearer " followed by the token.
                        args.metadata.Add("Authorization", string.Format("Bearer {0}", token));
                        // makeArgs runs after the Authorization header is added, so it must add to
                        // args.metadata rather than replace it.
                        args = makeArgs(args);

                        // Times the HTTP exchange only, not the token fetch; the milliseconds
                        // appear in the retry, NotModified and error log lines.
                        Stopwatch sw = Stopwatch.StartNew();
                        // ex is null on success; on failure wrap carries the error kind and the
                        // HTTP status code tested below.
                        Web.SendRequestInvoke(args, (ex, wrap, asSync) =>
                            {
                                long time = sw.ElapsedMilliseconds;
                                if (project != null && project.IsDisposed)
                                {
                                    answer(new ResultInfo(Result.BadResponse, "Project disposed"), null);
                                    return;
                                }

                                if (ex != null)
                                {
                                    // A 401 retries at once with the rejected token, which forces
                                    // a token refresh. This path does not count against
                                    // RetryLimit; it ends only when requestToken returns
                                    // TokenInvalid or another error.
                                    if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == HttpStatusCode.Unauthorized)
                                    {
                                        // Logged with the request URL and the time the rejected
                                        // attempt took.
                                        Log.Write("Forge.ReTry : {0} {1}ms", args.requestString, time);

                                        // Passing the rejected token makes requestToken skip the
                                        // cache and compare the fresh token with it.
                                        request(token);
                                        return;
                                    }

                                    // A 429 is retried after a randomised, growing delay, at most
                                    // RetryLimit (5) times per requestApi call. retryCounter is
                                    // shared by every attempt in this closure, so 401 retries do
                                    // not reset it. After the fifth 429 the error falls through to
                                    // the generic handling below.
                                    if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == (HttpStatusCode) 429) // Too Many Requests
                                    {
                                        if (retryCounter < RetryLimit)
                                        {
                                            retryCounter += 1;
                                            // For example the third 429 in one call gives n = 3, a
                                            // nominal 8 seconds, and an actual wait of 4 to 12
                                            // seconds.
                                            float retryTimeout = GetRetryTimeout(retryCounter);
                                            Log.Write("Forge.ReTry (429) : {0} after {1}s", args.requestString, retryTimeout);

                                            // Passing null reuses the cached token, since a 429
                                            // says nothing about the token being bad.
                                            MainThreadActions.Add(retryTimeout, () => request(null));
                                            // The retry is queued on the main-thread action list
                                            // with the delay; this attempt ends without answering.
                                            return;
                                        }
                                    }

                                    // A 304 is passed up as Result.NotModified with no body, not
                                    // as a failure with exception details.
                                    if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == HttpStatusCode.NotModified)
                                    {
                                        Log.Write("Forge.NotModified : {0} {1}ms", args.requestString, time);

                                        // The body is null, so callers that parse only on IsOk
                                        // skip parsing; NotModified is not a useCache error, so
                                        // listing callers answer it without cached data.
                                        answer(new ResultInfo(Result.NotModified, null), null);
                                        return;
                                    }

                                    // Every other failure, including a 429 once the five retries
                                    // are used up, is turned into a ResultInfo by
                                    // RevisionControl.ProcessAsyncExceptonInfo.
                                    ResultInfo resInfo_ex = RevisionControl.ProcessAsyncExceptonInfo(ex);
                                    // The log shows the info text when there is one, else the
                                    // result code.
                                    Log.Write("Forge.Error : {0} {1} {2}ms", args.requestString, string.IsNullOrEmpty(resInfo_ex.info) ? resInfo_ex.res.ToString() : resInfo_ex.info, time);

                                    answer(resInfo_ex, null);
                                }
                                else
                                {
                                    // wrap.Response is the response body as a string; the caller's
                                    // Answer type parses it.
                                    answer(ResultInfo.Ok, wrap.Response);
                                }
                            }
                        );
                    }
                );
            };

            // The first attempt passes null and so accepts a cached token.
            request(null);
        }
        #endregion

        #region Forge API

        /// <summary>
        /// One element of the hubs list. type, id and attributes.name are read once in the
        /// constructor; the raw element stays in json for any other field.
        /// </summary>
        public class Hub
        {
            public JToken json { get; private set; }
            public string type { get; private set; }
            public string id { get; private set; }
            public string name { get; private set; }
            /// <summary>
            /// Computed from id, so a hub whose id could not be read is dropped by AnswerHubs.
            /// </summary>
            public bool IsValid { get { return id != null; } }

            public Hub(JToken json)
            {
                this.json = json;
                type = JsonHelper.tryGetString(json, "type");
                name = JsonHelper.tryGetString(json, "attributes", "name");
                id = JsonHelper.tryGetString(json, "id");
            }
        }

        /// <summary>
        /// Parses the whole hubs response; construction throws on bad JSON, and RequestHubs turns
        /// that into BadResponse.
        /// </summary>
        public class AnswerHubs
        {
            public JToken json { get; private set; }
            public List<Hub> hubs;

            public AnswerHubs(string response)
            {
                // JToken.Parse throws on malformed JSON, which RequestHubs catches.
                json = JToken.Parse(response);

                hubs = new List<Hub>();
                // Hubs without an id are dropped. A response with no "data" throws and is reported
                // as BadResponse.
                JToken jdata = json["data"];
                foreach (JToken jhub in jdata)
                {
                    Hub hub = new Hub(jhub);
                    if (hub.IsValid)
                    {
                        hubs.Add(hub);
                    }
                }
            }
        }

        /// <summary>
        /// Lists the hubs the signed-in account can see. No project is involved, so nothing is
        /// cached and requestApi gets a null project.
        /// </summary>
        public static void RequestHubs(Action<ResultInfo, AnswerHubs> answer)
        {
            Action<ResultInfo, AnswerHubs> doAnswer = (resInfo, answerHubs) =>
            {
                // A null answer is allowed; the request still runs and its result is dropped.
                if (answer != null) MainThreadActions.Add(() => { answer(resInfo, answerHubs); });
            };

            // Fails before any URL is built; the answer still goes to the main thread through
            // doAnswer.
            ResultInfo resInfo = checkLogin();
            if (!resInfo.IsOk)
            {
                doAnswer(resInfo, null);
                return;
            }

            requestApi(null, (args) =>
                {
                    // https://forge.autodesk.com/en/docs/data/v2/reference/http/hubs-GET/
                    var sb = new System.Text.StringBuilder();
                    sb.Append(URL);
                    sb.Append("project/v1/hubs");

                    // No page parameters are added, so the hubs come from a single response.
                    args.requestString = sb.ToString();

                    return args;
                }, (resInfo_, response) =>
                {
                    if (resInfo_.IsOk)
                    {
                        try
                        {
                            // Parsing happens inside the try so a malformed body becomes
                            // BadResponse with the body written to the log.
                            AnswerHubs result = new AnswerHubs(response);
                            doAnswer(resInfo_, result);
                        }
                        catch (Exception e)
                        {
                            Log.Write("Forge.RequestHubs.Error: {0} parse response: {1}", e.Message, response);
                            doAnswer(new ResultInfo(Result.BadResponse, "Forge.RequestHubs.Error parse response", e), null);
                        }
                    }
                    else
                    {
                        doAnswer(resInfo_, null);
                    }
                }
            );
        }

        /// <summary>
        /// One element of a hub's project list; its id is the Forge project id that
        /// RequestAttachCurrentProjectToForge stores in the project's link.
        /// </summary>
        public class Project
        {
            public JToken json { get; private set; }
            public string type { get; private set; }
            public string id { get; private set; }
            public string name { get; private set; }
            public bool IsValid { get { return id != null; } }

            public Project(JToken json)
            {
                this.json = json;
                type = JsonHelper.tryGetString(json, "type");
                name = JsonHelper.tryGetString(json, "attributes", "name");
                id = JsonHelper.tryGetString(json, "id");
            }
        }

        public class AnswerProjects
        {
            public JToken json { get; private set; }
            public List<Project> projects;

            public AnswerProjects(string response)
            {
                json = JToken.Parse(response);

                projects = new List<Project>();
                // As with hubs, a response without a data array throws in the foreach, and entries
                // without an id are left out.
                JToken jdata = json["data"];
                foreach (JToken jprj in jdata)
                {
                    Project prj = new Project(jprj);
                    if (prj.IsValid)
                    {
                        projects.Add(prj);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike RequestHubs, answer must not be null here: doAnswer queues a call to it without a
        /// check.
        /// </summary>
        public static void RequestProjects(string hub_id, Action<ResultInfo, AnswerProjects> answer)
        {
            Action<ResultInfo, AnswerProjects> doAnswer = (resInfo, projects) =>
            {
                MainThreadActions.Add(() => { answer(resInfo, projects); });
            };

            ResultInfo resInfo = checkLogin();
            if (!resInfo.IsOk)
            {
                doAnswer(resInfo, null);
                return;
            }

            requestApi(null, (args) =>
                {
                    // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-GET/
                    args.requestString = URL + string.Format("project/v1/hubs/{0}/projects", hub_id);

                    return args;
                }, (resInfo1, response) =>
                {
                    if (resInfo1.IsOk)
                    {
                        try
                        {
                            AnswerProjects result = new AnswerProjects(response);
                            doAnswer(resInfo1, result);
                        }
                        catch (Exception e)
                        {
                            Log.Write("Forge.RequestProjects.Error: {0} parse response: {1}", e.Message, response);
                            doAnswer(new ResultInfo(Result.BadResponse, "Forge.RequestProjects.Error parse response", e), null);
                        }
                    }
                    else
                    {
                        doAnswer(resInfo1, null);
                    }
                }
            );
        }

        /// <summary>
        /// Records the chosen hub and Forge project as the current cloud project's forge link,
        /// first on the server and then in the local project parameters.
        /// </summary>
        public static void RequestAttachCurrentProjectToForge(Hub hub, Project project, Action<ResultInfo> answer)
        {
            Action<ResultInfo> doAnswer = (_resInfo) =>
            {
                // Not posted to the main thread itself; every call below already runs inside a
                // main-thread action.
                if (answer != null) answer(_resInfo);
            };

            // Runs on the main thread because it reads and changes the current project. It needs a
            // cloud project whose role allows changing external links.
            vim.MainThreadActions.Add(() =>
            {
                // Done inside the queued action, so even the signed-out answer is given on the
                // main thread.
                ResultInfo resInfo = checkLogin();
                if (!resInfo.IsOk)
                {
                    doAnswer(resInfo);
                    return;
                }

                // The current project is read when the action runs, not when the method was
                // called.
                ralveto.Project prj = vim.UserInfo.Project;
                if (prj == null || prj.IsLocal || !prj.IsEnable(Marker.OP.ExternalLinksChanged))
                {
                    // A missing or local project is reported with the same UserRoleDenied as a
                    // role that lacks the ExternalLinksChanged operation.
                    doAnswer(new ResultInfo(Result.UserRoleDenied));
                    return;
                }

                // Sends the bucket name as the project tag, then the Forge project id, hub id, hub
                // name and project name as name/value pairs.
                Web.RequestTry(Web.Methods.projectAttachForge, (resInfo1, response, CompletedSynchronously) =>
                    {
                        // The web callback may arrive on another thread, so the link update is
                        // queued back to the main thread.
                        MainThreadActions.Add(() =>
                            {
                                if (resInfo1.IsOk)
                                {
                                    // The link is updated only after the server accepts the
                                    // attach. A project with no links yet gets a new set holding
                                    // the current user's email.
                                    vim.ProjectExternalLinks links = vim.ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
                                    if (links == null)
                                    {
                                        links = new ProjectExternalLinks() { email = UserInfo.CurrentUserEMail };
                                    }

                                    // relatedIdString holds the Forge project id and
                                    // externalCompanyIdString the hub id; checkProjectId and
                                    // checkHubId read these back when callers pass no ids.
                                    ProjectExternalLinks.Forge forge_link = new ProjectExternalLinks.Forge() { relatedIdString = project.id, externalCompanyName = hub.name, externalCompanyIdString = hub.id, externalProjectName = project.name };
                                    links.forge = forge_link;

                                    // The project is told about the new link set only after the
                                    // server accepted it; on failure the local links stay as they
                                    // were.
                                    prj.onExternalLinksChanged(links);
                                }

                                // The token is reset after attach, even on failure, so the next
                                // call fetches a new one.
                                Token = null;
                                // answer gets the attach request's own result.
                                doAnswer(resInfo1);
                            }
                        );
                    }, Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName,
                    "relatedId", project.id, "externalCompanyId", hub.id, "externalCompanyName", hub.name, "externalProjectName", project.name);
            });
        }

        /// <summary>
        /// Removes the forge link of the current cloud project, first on the server and then
        /// locally; it needs the ExternalLinksDeleted operation rather than ExternalLinksChanged.
        /// </summary>
        public static void RequestDetachCurrentProjectToForge(Action<ResultInfo> answer)
        {
            Action<ResultInfo> doAnswer = (_resInfo) =>
            {
                if (answer != null) answer(_resInfo);
            };

            vim.MainThreadActions.Add(() =>
            {
                ResultInfo resInfo = checkLogin();
                if (!resInfo.IsOk)
                {
                    doAnswer(resInfo);
                    return;
                }

                ralveto.Project prj = vim.UserInfo.Project;
                // Same rules as attach: no project, a local project and a missing permission all
                // answer UserRoleDenied.
                if (prj == null || prj.IsLocal || !prj.IsEnable(Marker.OP.ExternalLinksDeleted))
                {
                    doAnswer(new ResultInfo(Result.UserRoleDenied));
                    return;
                }

                // Only the bucket name is sent; no Forge ids go with the detach.
                Web.RequestTry(Web.Methods.projectDetachForge, (resInfo1, response, CompletedSynchronously) =>
                    {
                        MainThreadActions.Add(() =>
                            {
                                if (resInfo1.IsOk)
                                {
                                    // On success with existing links, a new link set holding only
                                    // the current user's email is passed on. With no links, null
                                    // is passed.
                                    vim.ProjectExternalLinks links = vim.ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
                                    if (links != null)
                                    {
                                        links = new ProjectExternalLinks() { email = UserInfo.CurrentUserEMail };
                                        links.forge = null;
                                    }

                                    prj.onExternalLinksChanged(links);
                                }

                                // As after attach, the cached token is dropped whatever the
                                // result.
                                Token = null;
                                doAnswer(resInfo1);
                            }
                        );
                    }, Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName);
            });
        }

        /// <summary>
        /// Common fields of a Data API resource. The subclasses add type-specific attributes, and
        /// all of them keep the raw element in json so the answers can be written back to the cache
        /// unchanged.
        /// </summary>
        public class BaseInfo
        {
            public JToken json { get; private set; }
            public string type { get; private set; }
            public string id { get; private set; }
            public string name { get; private set; }
            public string displayName { get; private set; }
            public DateTime createTime { get; private set; }
            public string createUserId { get; private set; }
            public string createUserName { get; private set; }
            public DateTime lastModifiedTime { get; private set; }
            public string lastModifiedUserId { get; private set; }
            public string lastModifiedUserName { get; private set; }
            /// <summary>
            /// Id of the parent folder from relationships.parent.data.id. GC and the MAO parent
            /// walks move up the tree through it and stop when it is null.
            /// </summary>
            public string parent_folder_id { get; private set; }

            /// <summary>
            /// Returns DateTime.MinValue when the value is missing or cannot be parsed, so a
            /// missing date counts as very old in age comparisons.
            /// </summary>
            public static DateTime @from(string str)
            {
                // TryParse writes DateTime.MinValue to result when parsing fails, so this starting
                // value only matters for a null string.
                DateTime result = DateTime.MinValue;
                if (str != null)
                {
                    // The invariant culture fixes the date format whatever the user's locale; with
                    // DateTimeStyles.None a string carrying Z or an offset is converted to local
                    // time.
                    DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
                }
                return result;
            }

            /// <summary>
            /// Called by every constructor; ItemInfo(string) calls it directly on the data element
            /// after parsing the root itself.
            /// </summary>
            protected void init(JToken json)
            {
                this.json = json;
                type = JsonHelper.tryGetString(json, "type");
                id = JsonHelper.tryGetString(json, "id");
                name = JsonHelper.tryGetString(json, "attributes", "name");
                displayName = JsonHelper.tryGetString(json, "attributes", "displayName");
                createTime = @from(JsonHelper.tryGetString(json, "attributes", "createTime"));
                createUserId = JsonHelper.tryGetString(json, "attributes", "createUserId");
                createUserName = JsonHelper.tryGetString(json, "attributes", "createUserName");
                lastModifiedTime = @from(JsonHelper.tryGetString(json, "attributes", "lastModifiedTime"));
                lastModifiedUserId = JsonHelper.tryGetString(json, "attributes", "lastModifiedUserId");
                lastModifiedUserName = JsonHelper.tryGetString(json, "attributes", "lastModifiedUserName");
                parent_folder_id = JsonHelper.tryGetString(json, "relationships", "parent", "data", "id");
            }

            /// <summary>
            /// For subclasses that parse the root themselves, like ItemInfo(string).
            /// </summary>
            protected BaseInfo()
            {
            }

            /// <summary>
            /// For single-resource responses, where the resource sits under the top-level data.
            /// </summary>
            public BaseInfo(string sjson)
            {
                JToken jroot = JToken.Parse(sjson);
                init(jroot["data"]);
            }

            /// <summary>
            /// For elements taken from a list, such as the entries of data or included.
            /// </summary>
            public BaseInfo(JToken json)
            {
                init(json);
            }
        }

        /// <summary>
        /// Folder resource with the rollup time, the object count and the hidden flag added.
        /// </summary>
        public class FolderInfo : BaseInfo
        {
            public DateTime lastModifiedTimeRollup { get; private set; }
            public long objectCount { get; private set; }
            public bool hidden { get; private set; }
            /// <summary>
            /// Read from json on each access, so every call builds a new list.
            /// </summary>
            public List<string> visibleTypes { get { return JsonHelper.tryGetListString(json, "attributes", "extension", "data", "visibleTypes"); } }

            /// <summary>
            /// Runs after the base constructor, so json is already set.
            /// </summary>
            private void init()
            {
                lastModifiedTimeRollup = BaseInfo.@from(JsonHelper.tryGetString(json, "attributes", "lastModifiedTimeRollup"));
                objectCount = JsonHelper.tryGetLong(json, "attributes", "objectCount");
                hidden = JsonHelper.tryGetBool(json, "attributes", "hidden");
            }

            public FolderInfo(string sjson) : base(sjson)
            {
                init();
            }

            public FolderInfo(JToken json) : base(json)
            {
                init();
            }
        }

        /// <summary>
        /// A version resource; its storage and thumbnail links are what the download methods fetch,
        /// and item_id ties it to its item.
        /// </summary>
        public class VersionInfo : BaseInfo
        {
            public long versionNumber { get; private set; }
            public string mimeType { get; private set; }
            public long storageSize { get; private set; }
            public string fileType { get; private set; }
            /// <summary>
            /// Link the file bytes are downloaded from; a version without it is answered NotExist
            /// by the download methods.
            /// </summary>
            public string storage_href { get; private set; }
            public string thumbnals_href { get; private set; }
            /// <summary>
            /// From relationships.item.data.id; matches versions to items and selects the cache row
            /// whose timestamps a download stamps.
            /// </summary>
            public string item_id { get; private set; }

            private void init()
            {
                // Compared in the download callbacks with the cached item's tip version to decide
                // whether the item row is stamped.
                versionNumber = JsonHelper.tryGetLong(json, "attributes", "versionNumber");
                mimeType = JsonHelper.tryGetString(json, "attributes", "mimeType");
                storageSize = JsonHelper.tryGetLong(json, "attributes", "storageSize");
                fileType = JsonHelper.tryGetString(json, "attributes", "fileType");
                storage_href = JsonHelper.tryGetString(json, "relationships", "storage", "meta", "link", "href");
                thumbnals_href = JsonHelper.tryGetString(json, "relationships", "thumbnails", "meta", "link", "href");
                item_id = JsonHelper.tryGetString(json, "relationships", "item", "data", "id");
            }

            public VersionInfo(string sjson) : base(sjson)
            {
                init();
            }

            public VersionInfo(JToken json) : base(json)
            {
                init();
            }
        }

        /// <summary>
        /// File resource. version is filled only by the parsers that find the item's version in the
        /// same response.
        /// </summary>
        public class ItemInfo : BaseInfo
        {
            public bool hidden { get; private set; }
            /// <summary>
            /// Settable because the version is attached after the item is parsed, by
            /// AnswerItemInfo, AnswerFolderContents and the string constructor.
            /// </summary>
            public VersionInfo version { get; set; }

            private void init()
            {
                hidden = JsonHelper.tryGetBool(json, "attributes", "hidden");
            }

            /// <summary>
            /// Uses the protected base constructor and calls init on "data" itself. The top-level
            /// "included" then supplies the tip version, matched by item id.
            /// </summary>
            public ItemInfo(string sjson)
            {
                // Parses the full response itself, because the base string constructor would not
                // look at included.
                JToken jroot = JToken.Parse(sjson);
                init(jroot["data"]);

                // Without an included section version stays null.
                if (jroot["included"] != null)
                {
                    foreach (JToken jincluded in jroot["included"])
                    {
                        if (JsonHelper.tryGetString(jincluded, "type") == "versions")
                        {
                            string version_item_id = JsonHelper.tryGetString(jincluded, "relationships", "item", "data", "id");
                            if (version_item_id == id)
                            {
                                // If several included versions point at this item, the last one
                                // wins.
                                version = new VersionInfo(jincluded);
                            }
                        }
                    }
                }

                // The subclass init runs last, after json was set by the base init call above.
                init();
            }

            /// <summary>
            /// Leaves version null; AnswerFolderContents and AnswerItemInfo attach it.
            /// </summary>
            public ItemInfo(JToken json) : base(json)
            {
                init();
            }
        }

        /// <summary>
        /// Answer of the topFolders request; ToJson returns the whole response, which is what the
        /// cache stores.
        /// </summary>
        public class AnswerTopFolders
        {
            public JToken json { get; private set; }
            public List<FolderInfo> folders { get; private set; }

            /// <summary>
            /// Serialised body stored in the cache; the constructor reads it back unchanged, so a
            /// cached answer parses the same way as a fresh one.
            /// </summary>
            public string ToJson()
            {
                return json.ToString();
            }

            public AnswerTopFolders(string response)
            {
                json = JToken.Parse(response);

                folders = new List<FolderInfo>();
                // Unlike hubs and projects there is no IsValid filter; every element becomes a
                // FolderInfo.
                foreach (JToken jfolder in json["data"])
                {
                    folders.Add(new FolderInfo(jfolder));
                }
            }
        }

        /// <summary>
        /// Answer of a single-folder request; the folder sits under data.
        /// </summary>
        public class AnswerFolderInfo
        {
            public JToken json { get; private set; }
            public FolderInfo folder { get; private set; }

            public string ToJson()
            {
                return json.ToString();
            }

            /// <summary>
            /// json keeps the whole response for ToJson, while folder wraps only its data element.
            /// </summary>
            public AnswerFolderInfo(string response)
            {
                json = JToken.Parse(response);
                folder = new FolderInfo(json["data"]);
            }
        }

        /// <summary>
        /// Answer of a folder listing or search, possibly merged from several pages.
        /// </summary>
        public class AnswerFolderContents
        {
            public JToken json { get; private set; }
            public List<FolderInfo> folders { get; private set; }
            public List<ItemInfo> items { get; private set; }

            public string ToJson()
            {
                return json.ToString();
            }

            /// <summary>
            /// Merges a later page into this answer's JSON as well as its lists. The cached body
            /// then holds every page and can be re-parsed into the same lists.
            /// </summary>
            public void Append(AnswerFolderContents page)
            {
                // Each page's entries go after the current last entry, so the merged data keeps
                // page order.
                foreach (JToken jdata in page.json["data"])
                {
                    json["data"].Last.AddAfterSelf(jdata);
                }

                if (page.json["included"] != null)
                {
                    if (json["included"] == null)
                    {
                        // When this answer had no included section yet, the page's whole array is
                        // taken over.
                        json["included"] = page.json["included"];
                    }
                    else
                    {
                        foreach (JToken jincluded in page.json["included"])
                        {
                            json["included"].Last.AddAfterSelf(jincluded);
                        }
                    }
                }

                // The lists are merged as each page built them: a version was attached only when
                // its item was on the same page. Parsing the merged body again, as the cache
                // readers do, matches across all pages.
                folders.AddRange(page.folders);
                items.AddRange(page.items);
            }

            /// <summary>
            /// Items and folders may appear in "data" or "included", and versions are matched to
            /// their item by relationship id in a second pass. That way a version placed before its
            /// item still attaches.
            /// </summary>
            public AnswerFolderContents(string response, bool ignore_hidden = false)
            {
                // data and included are read in that order in both passes.
                json = JToken.Parse(response);

                folders = new List<FolderInfo>();
                List<ItemInfo> all_items = new List<ItemInfo>();

                // A missing section leaves a null entry, skipped by both loops.
                JToken[] sections = new JToken[] { json["data"], json["included"] };

                foreach (JToken section in sections)
                {
                    if (section == null)
                    {
                        continue;
                    }
                    foreach (JToken jnode in section)
                    {
                        string type = JsonHelper.tryGetString(jnode, "type");
                        if (type == "folders")
                        {
                            // Folders are listed whether or not they are hidden.
                            folders.Add(new FolderInfo(jnode));
                        }
                        else if (type == "items")
                        {
                            all_items.Add(new ItemInfo(jnode));
                        }
                    }
                }

                foreach (JToken section in sections)
                {
                    if (section == null)
                    {
                        continue;
                    }
                    foreach (JToken jnode in section)
                    {
                        if (JsonHelper.tryGetString(jnode, "type") == "versions")
                        {
                            string item_id = JsonHelper.tryGetString(jnode, "relationships", "item", "data", "id");
                            // Linear search over the items; a second version for the same item,
                            // later in data-then-included order, replaces the first.
                            ItemInfo owner = all_items.Find(it => it.id == item_id);
                            if (owner != null)
                            {
                                owner.version = new VersionInfo(jnode);
                            }
                        }
                    }
                }

                // Only items that pass the filter below are exposed; all_items is discarded
                // afterwards.
                items = new List<ItemInfo>();
                foreach (ItemInfo item in all_items)
                {
                    // An item is listed only if its version was found. Hidden items are dropped
                    // only when ignore_hidden is set.
                    if (item.version != null && (!ignore_hidden || !item.hidden))
                    {
                        items.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Answer of a single-item request; item gets its tip version from the included section.
        /// </summary>
        public class AnswerItemInfo
        {
            public JToken json { get; private set; }
            public ItemInfo item { get; private set; }

            public string ToJson()
            {
                return json.ToString();
            }

            public AnswerItemInfo(string response)
            {
                json = JToken.Parse(response);
                // ItemInfo(JToken) leaves version null, so it is matched from included below the
                // same way ItemInfo(string) does it; json keeps the whole response for the cache.
                item = new ItemInfo(json["data"]);

                if (json["included"] != null)
                {
                    foreach (JToken jincluded in json["included"])
                    {
                        if (JsonHelper.tryGetString(jincluded, "type") == "versions")
                        {
                            string version_item_id = JsonHelper.tryGetString(jincluded, "relationships", "item", "data", "id");
                            if (version_item_id == item.id)
                            {
                                item.version = new VersionInfo(jincluded);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Answer of an item's version list, possibly merged from several pages.
        /// </summary>
        public class AnswerItemVersions
        {
            public JToken json { get; private set; }
            public List<VersionInfo> versions { get; private set; }

            public string ToJson()
            {
                return json.ToString();
            }

            /// <summary>
            /// Only data is merged, which is all this answer reads.
            /// </summary>
            public void Append(AnswerItemVersions page)
            {
                foreach (JToken jdata in page.json["data"])
                {
                    json["data"].Last.AddAfterSelf(jdata);
                }

                versions.AddRange(page.versions);
            }

            public AnswerItemVersions(string response)
            {
                json = JToken.Parse(response);

                versions = new List<VersionInfo>();
                // A missing data gives an empty list here, while AnswerTopFolders throws in the
                // same case.
                if (json["data"] != null)
                {
                    foreach (JToken jversion in json["data"])
                    {
                        versions.Add(new VersionInfo(jversion));
                    }
                }
            }
        }
        #endregion

        #region CDES

        /// <summary>
        /// Stricter than checkProject: the cache is touched only for a live cloud project. A null
        /// project never reads or writes the cache.
        /// </summary>
        private static bool isProjectOk(ralveto.Project project)
        {
            return project != null && !project.IsDisposed && !project.IsLocal;
        }

        /// <summary>
        /// These errors mean the service could not be used, not that the data is wrong. For these,
        /// the last cached listing is returned alongside the error so the UI can work offline.
        /// Other failures return no data.
        /// </summary>
        private static bool useCache(ResultInfo resInfo)
        {
            return resInfo.res == Result.HostUnreachable || resInfo.res == Result.AccessDenied || resInfo.res == Result.UserRoleDenied || resInfo.res == Result.LoggedOut;
        }

        /// <summary>
        /// A null project passes, which lets non-project calls share requestApi. Only a disposed or
        /// local project is rejected.
        /// </summary>
        private static ResultInfo checkProject(ralveto.Project project)
        {
            if (project != null)
            {
                if (project.IsDisposed)
                {
                    // LocalAssert is not a useCache error, so no cached body is returned with it.
                    return new ResultInfo(Result.LocalAssert, "Project disposed");
                }
                if (project.IsLocal)
                {
                    return new ResultInfo(Result.LocalAssert, "Not cloud project");
                }
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Only fills hub_id when it is empty and a project is given. With a null project and no
        /// id, it returns Ok and hub_id stays empty.
        /// </summary>
        private static ResultInfo checkHubId(ralveto.Project project, ref string hub_id)
        {
            // An empty string from the caller counts as missing, so "" and null both take the id
            // from the link.
            if (string.IsNullOrEmpty(hub_id) && project != null)
            {
                ProjectExternalLinks links = project.Params.ExternalLinks;
                // A link without a hub id counts as no link.
                if (links == null || links.forge == null || links.forge.externalCompanyIdString == null)
                {
                    // UserRoleDenied is a useCache error, so listing callers still look in the
                    // cache, using the ids as they stood when the check failed.
                    return new ResultInfo(Result.UserRoleDenied, "Not exist forge link");
                }

                hub_id = links.forge.externalCompanyIdString;
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Same rule as checkHubId for the Forge project id. The project state is checked only when
        /// the id has to come from its link.
        /// </summary>
        private static ResultInfo checkProjectId(ralveto.Project project, ref string project_id)
        {
            if (string.IsNullOrEmpty(project_id) && project != null)
            {
                // Repeated here for callers such as GetCachedFolderByFileId and GC that do not
                // call checkProject first.
                ResultInfo resInfo2 = checkProject(project);
                    if (!resInfo2.IsOk)
                    {
                        return resInfo2;
                    }

                ProjectExternalLinks links = project.Params.ExternalLinks;
                if (links == null || links.forge == null || links.forge.relatedIdString == null)
                {
                    return new ResultInfo(Result.UserRoleDenied, "Not exist forge link");
                }

                project_id = links.forge.relatedIdString;
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Takes both ids from the project's forge link.
        /// </summary>
        public static void RequestTopFolders(ralveto.Project project, Action<ralveto.Project, ResultInfo, AnswerTopFolders> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            RequestTopFolders(project, null, null, answer, answerToMainThread, from_cache);
        }

        /// <summary>
        /// Lists the top folders of a Forge project, from the network or, with from_cache, only
        /// from the project's cache.
        /// </summary>
        public static void RequestTopFolders(ralveto.Project project, string hub_id, string project_id, Action<ralveto.Project, ResultInfo, AnswerTopFolders> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            Action<ResultInfo, AnswerTopFolders> doAnswer = (resInfo, topFolders) =>
            {
                // Cache policy shared by all listing requests. On success the fresh body is
                // upserted, keyed by (hub_id, project_id). On a useCache error the stored body is
                // read back, but resInfo keeps the error, so callers can get both an error and
                // data. Nothing is written when the answer itself came from the cache.
                if (isProjectOk(project) && !from_cache)
                {
                    if (resInfo.IsOk)
                    {
                        // Reached only for a live cloud project, as isProjectOk tested.
                        ralveto.Project.CDEsCache cache = project.cdesCache;
                        // The transaction's own result is ignored, so a failed cache write does
                        // not change what the caller gets.
                        cache.try_transaction_commit(dbc =>
                        {
                            // topFolders is set whenever resInfo is Ok here, because the Ok
                            // answers below all pass a parsed object.
                            string json = topFolders.ToJson();

                            // Lookup and then insert or update in one transaction, so there is at
                            // most one row per key from this path.
                            ralveto.Project.CDEsCache.forgeTopFolders row = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(row_ => row_.hub_id == hub_id && row_.project_id == project_id).FirstOrDefault();
                            if (row != null)
                            {
                                row.body = json;
                                // UtcNow, matching the UTC comparisons made against stored times
                                // in GC.
                                row.updated_at = DateTime.UtcNow;
                                dbc.Update(row);
                            }
                            else
                            {
                                row = new ralveto.Project.CDEsCache.forgeTopFolders() { hub_id = hub_id, project_id = project_id, body = json, updated_at = DateTime.UtcNow };
                                dbc.Insert(row);
                            }
                            return ResultInfo.Ok;
                        }
                        );
                    }
                    else if (useCache(resInfo))
                    {
                        ralveto.Project.CDEsCache cache = project.cdesCache;
                        // A rollback transaction: the lookup only reads, nothing is kept.
                        cache.try_transaction_rollback(dbc =>
                            {
                                ralveto.Project.CDEsCache.forgeTopFolders row = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(row_ => row_.hub_id == hub_id && row_.project_id == project_id).FirstOrDefault();
                                if (row != null && !string.IsNullOrEmpty(row.body))
                                {
                                    // Replaces the null answer; resInfo keeps its error.
                                    topFolders = new AnswerTopFolders(row.body);
                                }
                                return ResultInfo.Ok;
                            }
                        );
                    }
                }
                // answer may be null; the cache work above still happens.
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        // project is passed back so a caller with several projects can tell the
                        // answers apart.
                        MainThreadActions.Add(() => { answer(project, resInfo, topFolders); });
                    }
                    else
                    {
                        answer(project, resInfo, topFolders);
                    }
                }
            };

            // Checks run in this order because checkHubId and checkProjectId fill empty ids from
            // the project's forge link. Ids passed in explicitly are used as given, even if the
            // link differs.
            ResultInfo resInfo1 = checkProject(project);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }

            resInfo1 = checkHubId(project, ref hub_id);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }

            resInfo1 = checkProjectId(project, ref project_id);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }

            // Cache-only read: no network and no cache write. A missing or empty row yields
            // resInfo Ok with null data.
            if (from_cache)
            {
                // checkProject accepts a null project, but the cache lives on the project, so a
                // cache-only read needs one.
                if (project == null)
                {
                    // Answered through doAnswer, whose cache block is skipped because from_cache
                    // is true.
                    doAnswer(new ResultInfo(Result.LocalAssert, "Not cloud project"), null);
                    return;
                }

                AnswerTopFolders topFolders = null;

                ralveto.Project.CDEsCache cache = project.cdesCache;
                // The transaction result becomes the answer's resInfo, so a failed read is
                // reported as is, and a missing row is Ok with null data.
                ResultInfo resInfo = cache.try_transaction_rollback(dbc =>
                    {

                        ralveto.Project.CDEsCache.forgeTopFolders row = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(row_ => row_.hub_id == hub_id && row_.project_id == project_id).FirstOrDefault();
                        if (row != null && !string.IsNullOrEmpty(row.body))
                        {
                            topFolders = new AnswerTopFolders(row.body);
                        }
                        return ResultInfo.Ok;
                    }
                );

                // from_cache is true, so doAnswer neither writes nor re-reads the cache.
                doAnswer(resInfo, topFolders);
                return;
            }

            // The lambdas capture hub_id and project_id after the checks above filled them.
            requestApi(project, (args) =>
                {
                    //  https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-topFolders-GET/
                    var sb = new System.Text.StringBuilder();
                    sb.Append(URL);
                    // For hub H and project P the path is project/v1/hubs/H/projects/P/topFolders.
                    sb.Append(string.Format("project/v1/hubs/{0}/projects/{1}/topFolders", hub_id, project_id));

                    args.requestString = sb.ToString();
                    return args;
                }, (resInfo, response) =>
                {
                    if (resInfo.IsOk)
                    {
                        try
                        {
                            // A parse failure becomes BadResponse, which is not a useCache error,
                            // so no cached body is returned with it.
                            AnswerTopFolders topFolders = new AnswerTopFolders(response);
                            doAnswer(resInfo, topFolders);
                        }
                        catch (Exception e)
                        {
                            Log.Write("Forge.RequestTopFolders.Error: {0} parse response: {1}", e.Message, response);
                            doAnswer(new ResultInfo(Result.BadResponse, "Forge.RequestTopFolders.Error parse response", e), null);
                        }
                    }
                    else
                    {
                        doAnswer(resInfo, null);
                    }
                }
            );
        }

        public static void RequestFolderInfo(ralveto.Project project, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            RequestFolderInfo(project, null, folder_id, answer, answerToMainThread, from_cache);
        }

        /// <summary>
        /// Folder info is keyed by project_id and folder_id only; the folder endpoints need no hub
        /// id.
        /// </summary>
        public static void RequestFolderInfo(ralveto.Project project, string project_id, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            Action<ResultInfo, AnswerFolderInfo> doAnswer = (resInfo, folder) =>
            {
                if (isProjectOk(project) && !from_cache)
                {
                    if (resInfo.IsOk)
                    {
                        ralveto.Project.CDEsCache cache = project.cdesCache;
                        cache.try_transaction_commit(dbc =>
                        {
                            string json = folder.ToJson();

                            ralveto.Project.CDEsCache.forgeFolderInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
                            if (row != null)
                            {
                                // Only body and updated_at change, so a mao flag set earlier by
                                // SetMAO survives the refresh.
                                row.body = json;
                                row.updated_at = DateTime.UtcNow;
                                // updated_at of folder rows is also the age GC uses to drop rows
                                // of other projects.
                                dbc.Update(row);
                            }
                            else
                            {
                                row = new ralveto.Project.CDEsCache.forgeFolderInfo() { project_id = project_id, folder_id = folder_id, body = json, updated_at = DateTime.UtcNow };
                                dbc.Insert(row);
                            }
                            return ResultInfo.Ok;
                        }
                        );
                    }
                    else if (useCache(resInfo))
                    {
                        ralveto.Project.CDEsCache cache = project.cdesCache;
                        cache.try_transaction_rollback(dbc =>
                            {
                                ralveto.Project.CDEsCache.forgeFolderInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
                                if (row != null && !string.IsNullOrEmpty(row.body))
                                {
                                    folder = new AnswerFolderInfo(row.body);
                                }
                                return ResultInfo.Ok;
                            }
                        );
                    }
                }
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, resInfo, folder); });
                    }
                    else
                    {
                        answer(project, resInfo, folder);
                    }
                }
            };

            ResultInfo resInfo1 = checkProject(project);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }


            // No hub check here, unlike RequestTopFolders.
            resInfo1 = checkProjectId(project, ref project_id);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }

            if (from_cache)
            {
                if (project == null)
                {
                    doAnswer(new ResultInfo(Result.LocalAssert, "Not cloud project"), null);
                    return;
                }

                AnswerFolderInfo folder = null;

                ralveto.Project.CDEsCache cache = project.cdesCache;
                ResultInfo resInfo = cache.try_transaction_rollback(dbc =>
                    {

                        ralveto.Project.CDEsCache.forgeFolderInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
                        if (row != null && !string.IsNullOrEmpty(row.body))
                        {
                            folder = new AnswerFolderInfo(row.body);
                        }
                        return ResultInfo.Ok;
                    }
                );

                doAnswer(resInfo, folder);
                return;
            }

            requestApi(project, (args) =>
                {
                    // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-folders-folder_id-GET/
                    var sb = new System.Text.StringBuilder();
                    sb.Append(URL);
                    // Folder, item and version calls use the data/v1 path; hubs, projects and top
                    // folders use project/v1.
                    sb.Append(string.Format("data/v1/projects/{0}/folders/{1}", project_id, folder_id));

                    args.requestString = sb.ToString();
                    return args;
                }, (resInfo, response) =>
                {
                    if (resInfo.IsOk)
                    {
                        try
                        {
                            AnswerFolderInfo folder = new AnswerFolderInfo(response);
                            doAnswer(resInfo, folder);
                        }
                        catch (Exception e)
                        {
                            Log.Write("Forge.RequestFolderInfo.Error: {0} parse response: {1}", e.Message, response);
                            doAnswer(new ResultInfo(Result.BadResponse, "Forge.RequestFolderInfo.Error parse response", e), null);
                        }
                    }
                    else
                    {
                        doAnswer(resInfo, null);
                    }
                }
            );
        }

        public static void RequestFolderContents(ralveto.Project project, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            RequestFolderContents(project, null, folder_id, answer, answerToMainThread, from_cache);
        }

        /// <summary>
        /// Lists a folder's contents by fetching every page, then caches and answers the merged
        /// result.
        /// </summary>
        public static void RequestFolderContents(ralveto.Project project, string project_id, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            Action<ResultInfo, AnswerFolderContents> doAnswer = (resInfo, folder) =>
            {
                if (isProjectOk(project) && !from_cache)
                {
                    if (resInfo.IsOk)
                    {
                        ralveto.Project.CDEsCache cache = project.cdesCache;
                        cache.try_transaction_commit(dbc =>
                        {
                            // The body written is the merged JSON of every page.
                            string json = folder.ToJson();

                            ralveto.Project.CDEsCache.forgeFolderContents row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
                            if (row != null)
                            {
                                // Only body and updated_at change, keeping the row's mao flag.
                                row.body = json;
                                row.updated_at = DateTime.UtcNow;
                                dbc.Update(row);
                            }
                            else
                            {
                                row = new ralveto.Project.CDEsCache.forgeFolderContents() { project_id = project_id, folder_id = folder_id, body = json, updated_at = DateTime.UtcNow };
                                dbc.Insert(row);
                            }
                            return ResultInfo.Ok;
                        }
                        );
                    }
                    else if (useCache(resInfo))
                    {
                        ralveto.Project.CDEsCache cache = project.cdesCache;
                        cache.try_transaction_rollback(dbc =>
                            {
                                ralveto.Project.CDEsCache.forgeFolderContents row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
                                if (row != null && !string.IsNullOrEmpty(row.body))
                                {
                                    // ignore_hidden false, as in the live listing, so hidden items
                                    // stay in a cached answer too.
                                    folder = new AnswerFolderContents(row.body, false);
                                }
                                return ResultInfo.Ok;
                            }
                        );
                    }
                }
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, resInfo, folder); });
                    }
                    else
                    {
                        answer(project, resInfo, folder);
                    }
                }
            };

            ResultInfo resInfo1 = checkProject(project);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }


            resInfo1 = checkProjectId(project, ref project_id);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }

            if (from_cache)
            {
                if (project == null)
                {
                    doAnswer(new ResultInfo(Result.LocalAssert, "Not cloud project"), null);
                    return;
                }

                AnswerFolderContents folder = null;

                ralveto.Project.CDEsCache cache = project.cdesCache;
                ResultInfo resInfo = cache.try_transaction_rollback(dbc =>
                    {

                        ralveto.Project.CDEsCache.forgeFolderContents row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
                        if (row != null && !string.IsNullOrEmpty(row.body))
                        {
                            folder = new AnswerFolderContents(row.body, false);
                        }
                        return ResultInfo.Ok;
                    }
                );

                doAnswer(resInfo, folder);
                return;
            }


            // Fetches pages of 100 one after another, starting at page 0. Each page is appended to
            // the first page's answer. The loop stops when a page has no links.next. A page
            // without "links" throws and is reported as BadResponse.
            Action<AnswerFolderContents, long> step = null;
            // Each step carries the collection built so far and the next page number.
            step = (collection, page_number) => 
                {
                    requestApi(project, (args) =>
                    {
                        // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-folders-folder_id-contents-GET/
                        int limit = 100;
                        // For example, a folder of 250 entries served 100 per page takes pages 0,
                        // 1 and 2; the third has no next link and ends the loop.
                        string url = URL + string.Format("data/v1/projects/{0}/folders/{1}/contents?page[number]={2}&page[limit]={3}", project_id, folder_id, page_number, limit);

                        args.requestString = url;
                        return args;
                    }, (resInfo, response) =>
                    {
                        if (resInfo.IsOk)
                        {
                            try
                            {
                                // Hidden items are kept in folder listings (ignore_hidden false).
                                // Search below passes true to drop them.
                                AnswerFolderContents folder = new AnswerFolderContents(response, false);
                                // The first page becomes the collection that later pages are
                                // appended to.
                                if (collection == null)
                                {
                                    collection = folder;
                                }
                                else
                                {
                                    collection.Append(folder);
                                }

                                // Only the full, merged collection is cached and answered. A
                                // failure on any page discards the pages already fetched.
                                if (folder.json["links"]["next"] == null)
                                {
                                    doAnswer(resInfo, collection);
                                }
                                else
                                {
                                    // The next page is requested from this callback, so pages are
                                    // fetched strictly one after another.
                                    step(collection, page_number + 1);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Write("Forge.RequestFolderContents.Error: {0} parse response: {1}", e.Message, response);
                                // Pages already merged are dropped; the answer carries no data.
                                doAnswer(new ResultInfo(Result.BadResponse, "Forge.RequestFolderContents.Error parse response", e), null);
                            }
                        }
                        else
                        {
                            doAnswer(resInfo, null);
                        }
                    }
                    );
                };
            // Page numbering starts at 0 with no collection yet.
            step(null, 0);
        }

        public static void RequestFolderInfoAndContents(ralveto.Project project, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            RequestFolderInfoAndContents(project, null, folder_id, answer, answerToMainThread, from_cache);
        }

        /// <summary>
        /// The folder-info step answers on the calling thread (false) so the contents request
        /// starts at once. Only the final answer honours answerToMainThread. When info succeeds,
        /// the answer carries the contents' resInfo, and any info error served from cache is
        /// dropped.
        /// </summary>
        public static void RequestFolderInfoAndContents(ralveto.Project project, string project_id, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            // Info is requested first with from_cache passed through; the contents request starts
            // from its callback.
            RequestFolderInfo(project, project_id, folder_id, (prj, resInfo, answerFolderInfo) =>
                {
                    // Contents are requested whenever info data exists, including stale cached
                    // info returned with a useCache error.
                    if (answerFolderInfo != null)
                    {
                        RequestFolderContents(project, project_id, folder_id, (_prj, _resInfo, answerFolderContents) =>
                            {
                                if (answer != null)
                                {
                                    // _resInfo is the contents result, so a contents failure
                                    // served from cache arrives with both answers filled.
                                    answer(project, _resInfo, answerFolderInfo, answerFolderContents);
                                }
                            }
                        , answerToMainThread, from_cache);
                    }
                    else if (answer != null)
                    {
                        if (answerToMainThread)
                        {
                            // Without info data the contents are not requested, and both answer
                            // objects are null.
                            MainThreadActions.Add(() => { answer(project, resInfo, null, null); });
                        }
                        else
                        {
                            answer(project, resInfo, null, null);
                        }
                    }
                }
            , false, from_cache);
        }

        public static void RequestItemInfo(ralveto.Project project, string item_id, Action<ralveto.Project, ResultInfo, AnswerItemInfo> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            RequestItemInfo(project, null, item_id, answer, answerToMainThread, from_cache);
        }

        /// <summary>
        /// Fetches one item and its tip version, and caches the whole response by project and item
        /// id.
        /// </summary>
        public static void RequestItemInfo(ralveto.Project project, string project_id, string item_id, Action<ralveto.Project, ResultInfo, AnswerItemInfo> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            Action<ResultInfo, AnswerItemInfo> doAnswer = (resInfo, item) =>
            {
                if (isProjectOk(project) && !from_cache)
                {
                    if (resInfo.IsOk)
                    {
                        ralveto.Project.CDEsCache cache = project.cdesCache;
                        cache.try_transaction_commit(dbc =>
                        {
                            string json = item.ToJson();

                            ralveto.Project.CDEsCache.forgeItemInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row_ => row_.project_id == project_id && row_.item_id == item_id).FirstOrDefault();
                            if (row != null)
                            {
                                // Only body and updated_at change; mao and the opened, synced and
                                // thumbnail stamps that GC reads stay.
                                row.body = json;
                                row.updated_at = DateTime.UtcNow;
                                dbc.Update(row);
                            }
                            else
                            {
                                row = new ralveto.Project.CDEsCache.forgeItemInfo() { project_id = project_id, item_id = item_id, body = json, updated_at = DateTime.UtcNow };
                                dbc.Insert(row);
                            }
                            return ResultInfo.Ok;
                        }
                        );
                    }
                    else if (useCache(resInfo))
                    {
                        ralveto.Project.CDEsCache cache = project.cdesCache;
                        cache.try_transaction_rollback(dbc =>
                            {
                                ralveto.Project.CDEsCache.forgeItemInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row_ => row_.project_id == project_id && row_.item_id == item_id).FirstOrDefault();
                                if (row != null && !string.IsNullOrEmpty(row.body))
                                {
                                    item = new AnswerItemInfo(row.body);
                                }
                                return ResultInfo.Ok;
                            }
                        );
                    }
                }
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, resInfo, item); });
                    }
                    else
                    {
                        answer(project, resInfo, item);
                    }
                }
            };

            ResultInfo resInfo1 = checkProject(project);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }


            resInfo1 = checkProjectId(project, ref project_id);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }

            if (from_cache)
            {
                if (project == null)
                {
                    doAnswer(new ResultInfo(Result.LocalAssert, "Not cloud project"), null);
                    return;
                }

                AnswerItemInfo item = null;

                ralveto.Project.CDEsCache cache = project.cdesCache;
                ResultInfo resInfo = cache.try_transaction_rollback(dbc =>
                    {

                        ralveto.Project.CDEsCache.forgeItemInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row_ => row_.project_id == project_id && row_.item_id == item_id).FirstOrDefault();
                        if (row != null && !string.IsNullOrEmpty(row.body))
                        {
                            item = new AnswerItemInfo(row.body);
                        }
                        return ResultInfo.Ok;
                    }
                );

                doAnswer(resInfo, item);
                return;
            }

            requestApi(project, (args) =>
            {
                // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-items-item_id-GET/
                var sb = new System.Text.StringBuilder();
                sb.Append(URL);
                sb.Append(string.Format("data/v1/projects/{0}/items/{1}", project_id, item_id));

                args.requestString = sb.ToString();
                return args;
            }, (resInfo, response) =>
            {
                if (resInfo.IsOk)
                {
                    try
                    {
                        AnswerItemInfo item = new AnswerItemInfo(response);
                        // A hidden item is treated as deleted. An item without its tip version is
                        // rejected. Neither is written to the cache, so an earlier cached body for
                        // the item stays.
                        if (item.item.hidden)
                        {
                            // NotExist is not a useCache error, so nothing cached is returned
                            // either.
                            doAnswer(new ResultInfo(Result.NotExist, string.Format("Forge : File '{0}' deleted", item.item.displayName)), null);
                        }
                        else if (item.item.version == null)
                        {
                            // BadResponse likewise returns no cached body.
                            doAnswer(new ResultInfo(Result.BadResponse, "Forge.RequestItemInfo.Error: item.version == null"), null);
                        }
                        else
                        {
                            doAnswer(resInfo, item);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("Forge.RequestItemInfo.Error: {0} parse response: {1}", e.Message, response);
                        doAnswer(new ResultInfo(Result.BadResponse, "Forge.RequestItemInfo.Error parse response", e), null);
                    }
                }
                else
                {
                    doAnswer(resInfo, null);
                }
            }
            );
        }

        public static void RequestItemVersions(ralveto.Project project, string item_id, Action<ralveto.Project, ResultInfo, AnswerItemVersions> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            RequestItemVersions(project, null, item_id, answer, answerToMainThread, from_cache);
        }

        /// <summary>
        /// Fetches every page of an item's version list and caches the merged body by project and
        /// item id.
        /// </summary>
        public static void RequestItemVersions(ralveto.Project project, string project_id, string item_id, Action<ralveto.Project, ResultInfo, AnswerItemVersions> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            Action<ResultInfo, AnswerItemVersions> doAnswer = (resInfo, versions) =>
            {
                if (isProjectOk(project) && !from_cache)
                {
                    if (resInfo.IsOk)
                    {
                        ralveto.Project.CDEsCache cache = project.cdesCache;
                        cache.try_transaction_commit(dbc =>
                        {
                            // Merged body of all pages.
                            string json = versions.ToJson();

                            ralveto.Project.CDEsCache.forgeItemVersions row = dbc.Table<ralveto.Project.CDEsCache.forgeItemVersions>().Where(row_ => row_.project_id == project_id && row_.item_id == item_id).FirstOrDefault();
                            if (row != null)
                            {
                                // Only body and updated_at change.
                                row.body = json;
                                row.updated_at = DateTime.UtcNow;
                                dbc.Update(row);
                            }
                            else
                            {
                                row = new ralveto.Project.CDEsCache.forgeItemVersions() { project_id = project_id, item_id = item_id, body = json, updated_at = DateTime.UtcNow };
                                dbc.Insert(row);
                            }
                            return ResultInfo.Ok;
                        }
                        );
                    }
                    else if (useCache(resInfo))
                    {
                        ralveto.Project.CDEsCache cache = project.cdesCache;
                        cache.try_transaction_rollback(dbc =>
                            {
                                ralveto.Project.CDEsCache.forgeItemVersions row = dbc.Table<ralveto.Project.CDEsCache.forgeItemVersions>().Where(row_ => row_.project_id == project_id && row_.item_id == item_id).FirstOrDefault();
                                if (row != null && !string.IsNullOrEmpty(row.body))
                                {
                                    versions = new AnswerItemVersions(row.body);
                                }
                                return ResultInfo.Ok;
                            }
                        );
                    }
                }
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, resInfo, versions); });
                    }
                    else
                    {
                        answer(project, resInfo, versions);
                    }
                }
            };

            ResultInfo resInfo1 = checkProject(project);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }


            resInfo1 = checkProjectId(project, ref project_id);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }

            if (from_cache)
            {
                if (project == null)
                {
                    doAnswer(new ResultInfo(Result.LocalAssert, "Not cloud project"), null);
                    return;
                }

                AnswerItemVersions versions = null;

                ralveto.Project.CDEsCache cache = project.cdesCache;
                ResultInfo resInfo = cache.try_transaction_rollback(dbc =>
                    {

                        ralveto.Project.CDEsCache.forgeItemVersions row = dbc.Table<ralveto.Project.CDEsCache.forgeItemVersions>().Where(row_ => row_.project_id == project_id && row_.item_id == item_id).FirstOrDefault();
                        if (row != null && !string.IsNullOrEmpty(row.body))
                        {
                            versions = new AnswerItemVersions(row.body);
                        }
                        return ResultInfo.Ok;
                    }
                );

                doAnswer(resInfo, versions);
                return;
            }

            Action<AnswerItemVersions, long> step = null;
            step = (collection, page_number) =>
                {
                    requestApi(project, (args) =>
                    {
                        // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-items-item_id-versions-GET/
                        int limit = 100;
                        string url = URL + string.Format("data/v1/projects/{0}/items/{1}/versions?page[number]={2}&page[limit]={3}", project_id, item_id, page_number, limit);

                        args.requestString = url;
                        return args;
                    }, (resInfo, response) =>
                    {
                        if (resInfo.IsOk)
                        {
                            try
                            {
                                AnswerItemVersions versions = new AnswerItemVersions(response);
                                if (collection == null)
                                {
                                    collection = versions;
                                }
                                else
                                {
                                    // Append merges data only, which is all this answer parses.
                                    collection.Append(versions);
                                }

                                if (versions.json["links"]["next"] == null)
                                {
                                    doAnswer(resInfo, collection);
                                }
                                else
                                {
                                    step(collection, page_number + 1);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Write("Forge.RequestItemVersions.Error: {0} parse response: {1}", e.Message, response);
                                doAnswer(new ResultInfo(Result.BadResponse, "Forge.RequestItemVersions.Error parse response", e), null);
                            }
                        }
                        else
                        {
                            doAnswer(resInfo, null);
                        }
                    }
                    );
                };
            step(null, 0);
        }

        /// <summary>
        /// The substring is inserted into the query string as is. Filters restrict the search to
        /// items and versions.
        /// </summary>
        public static void RequestFolderSearchNameContains(ralveto.Project project, string folder_id, string substring, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true)
        {
            // For a substring "plan" the filter reads
            // filter[attributes.displayName]-contains=plan.
            List<string> filters = new List<string>();
            filters.Add(string.Format("filter[attributes.displayName]-contains={0}", substring));
            filters.Add("filter[type]=items,versions");
            RequestFolderSearch(project, folder_id, filters, answer, answerToMainThread);
        }

        /// <summary>
        /// Not cached: search results go straight to the caller with no cache read or write.
        /// </summary>
        public static void RequestFolderSearch(ralveto.Project project, string folder_id, List<string> filters, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true)
        {
            Action<ResultInfo, AnswerFolderContents> doAnswer = (resInfo, folder) =>
            {
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, resInfo, folder); });
                    }
                    else
                    {
                        answer(project, resInfo, folder);
                    }
                }
            };

            // Always starts empty, so the Forge project id comes from the project's link; with a
            // null project it stays null and the path gets an empty id.
            string project_id = null;
            ResultInfo resInfo1 = checkProject(project);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }


            resInfo1 = checkProjectId(project, ref project_id);
            if (!resInfo1.IsOk)
            {
                doAnswer(resInfo1, null);
                return;
            }


            Action<AnswerFolderContents, long> step = null;
            step = (collection, page_number) =>
                {
                    requestApi(project, (args) =>
                    {
                        // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-folders-folder_id-search-GET/
                        int limit = 100;
                        var sb = new StringBuilder();
                        sb.Append(URL);
                        sb.Append(string.Format("data/v1/projects/{0}/folders/{1}/search?page[number]={2}&page[limit]={3}", project_id, folder_id, page_number, limit));

                        // Each filter follows an & as given; the two name filters above give
                        // ...&page[limit]=100&filter[attributes.displayName]-contains=plan&filter[type]=items,versions.
                        foreach (string filter in filters)
                        {
                            sb.Append("&");
                            sb.Append(filter);
                        }

                        args.requestString = sb.ToString();
                        return args;
                    }, (resInfo, response) =>
                    {
                        if (resInfo.IsOk)
                        {
                            try
                            {
                                // true drops hidden items. As in any AnswerFolderContents, items
                                // whose version is not in the response are also dropped.
                                AnswerFolderContents folder = new AnswerFolderContents(response, true);
                                if (collection == null)
                                {
                                    collection = folder;
                                }
                                else
                                {
                                    collection.Append(folder);
                                }

                                if (folder.json["links"]["next"] == null)
                                {
                                    // The merged search answer goes straight to the caller.
                                    doAnswer(resInfo, collection);
                                }
                                else
                                {
                                    step(collection, page_number + 1);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Write("Forge.RequestFolderSearch.Error: {0} parse response: {1}", e.Message, response);
                                doAnswer(new ResultInfo(Result.BadResponse, "Forge.RequestFolderSearch.Error parse response", e), null);
                            }
                        }
                        else
                        {
                            doAnswer(resInfo, null);
                        }
                    }
                    );
                };
            step(null, 0);
        }

        /// <summary>
        /// Leaves project_id null so it comes from the project's link; max_size keeps its default
        /// of -1, no limit.
        /// </summary>
        public static void RequestFileDownload(ralveto.Project project, VersionInfo version, Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.ZENROVEXLink.FileDownloadSrc src = ralveto.Project.ZENROVEXLink.FileDownloadSrc.Unknown, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            RequestFileDownloadInt(project, null, version, answer, src, answerToMainThread, timeout, progress, numAttemps, priority);
        }

        /// <summary>
        /// Downloads one version's file into &lt;cache folder&gt;/forge under a name built from the
        /// project, item and version ids. The name includes the version id, so an existing file is
        /// taken as that exact version and returned with no network or token call.
        /// </summary>
        public static void RequestFileDownloadInt(ralveto.Project project, string project_id, VersionInfo version, Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.ZENROVEXLink.FileDownloadSrc src = ralveto.Project.ZENROVEXLink.FileDownloadSrc.Unknown, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            Action<ResultInfo, string, bool> doAnswer = (_resInfo, _path, fromCache) =>
            {
                // Stays null unless the item row's tip version matches the downloaded one.
                ralveto.Project.CDEsCache.FileExt fileExt = null;
                // Runs for fresh and already-cached files alike. It stamps opened_at (manual or
                // unknown source) or synced_at (sync) on the item's cache row, but only when that
                // row's tip version equals this version. The timestamps feed GC's age-based
                // removal.
                if (isProjectOk(project) && _resInfo.IsOk)
                {
                    ralveto.Project.CDEsCache cache = project.cdesCache;
                    cache.try_transaction_commit(dbc =>
                    {
                        // The lambda captures the project_id variable, so once checkProjectId
                        // below fills it this lookup uses the resolved id; answers given before
                        // that use the caller's value.
                        ralveto.Project.CDEsCache.forgeItemInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row_ => row_.project_id == project_id && row_.item_id == version.item_id).FirstOrDefault();
                        if (row != null && !string.IsNullOrEmpty(row.body))
                        {
                            // ItemInfo(string) reads data plus included, the shape of the
                            // AnswerItemInfo body that RequestItemInfo stores.
                            ItemInfo item = new ItemInfo(row.body);
                            VersionInfo file_version = item.version;
                            // Downloading an older version leaves the item's timestamps alone,
                            // because GC ties them to the tip version.
                            if (file_version.versionNumber == version.versionNumber)
                            {
                                // Forge_Manual and Unknown stamp opened_at, Forge_Sync stamps
                                // synced_at; any other source leaves both as they are.
                                switch (src)
                                {
                                    case ralveto.Project.ZENROVEXLink.FileDownloadSrc.Forge_Manual:
                                    case ralveto.Project.ZENROVEXLink.FileDownloadSrc.Unknown:
                                        row.opened_at = DateTime.UtcNow;
                                        break;
                                    case ralveto.Project.ZENROVEXLink.FileDownloadSrc.Forge_Sync:
                                        row.synced_at = DateTime.UtcNow;
                                        break;
                                }
                                // The row is written even when no case matched, then unchanged.
                                dbc.Update(row);

                                // The stored times are re-tagged as UTC so comparisons with
                                // DateTime.UtcNow stay correct.
                                fileExt = new ralveto.Project.CDEsCache.FileExt() { mao = row.mao, updated_at = new DateTime(row.updated_at.Ticks, DateTimeKind.Utc), synced_at = new DateTime(row.synced_at.Ticks, DateTimeKind.Utc), opened_at = new DateTime(row.opened_at.Ticks, DateTimeKind.Utc) };
                            }
                        }
                        return ResultInfo.Ok;
                    }
                    );
                }
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, _resInfo, _path, fileExt); });
                    }
                    else
                    {
                        answer(project, _resInfo, _path, fileExt);
                    }
                }
            };

            if (project == null || project.IsLocal)
            {
                doAnswer(new ResultInfo(Result.LocalAssert, "Not cloud project"), null, false);
                return;
            }
            if (project.IsDisposed)
            {
                doAnswer(new ResultInfo(Result.LocalAssert, "Project disposed"), null, false);
                return;
            }
            if (version == null)
            {
                doAnswer(new ResultInfo(Result.LocalAssert, "Forge.RequestFileDownload.version == null"), null, false);
                return;
            }
            // A version without a storage link cannot be fetched; reported as NotExist so it is
            // not confused with a local error.
            if (string.IsNullOrEmpty(version.storage_href))
            {
                doAnswer(new ResultInfo(Result.NotExist, "Forge.RequestFileDownload.version.storage_href == null"), null, false);
                return;
            }

            // Fills project_id from the link when the caller gave none; the name of the cached
            // file depends on it.
            ResultInfo resInfo = checkProjectId(project, ref project_id);
            if (!resInfo.IsOk)
            {
                doAnswer(resInfo, null, false);
                return;
            }

            ralveto.Project.CDEsCache cache = project.cdesCache;
            // false selects the full-file name; the thumbnail download passes true, so both files
            // of one version can sit in the same folder.
            string file_name = cache.ForgeFileName(project_id, version.item_id, version.id, false);
            // Every download of the project's cache shares this folder, which GC scans.
            string dir = Path.Combine(cache.Folder, ExternalServiceName);
            string download_path = Path.Combine(dir, file_name);

            // Filesystem errors from the checks or from CreateDirectory are turned into a
            // ResultInfo.
            try
            {
                // A newly created directory cannot hold the file, so the existence check is only
                // needed when the directory already existed.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                else if (File.Exists(download_path))
                {
                    // A cached file is answered Ok without any network or sign-in check, and
                    // doAnswer still stamps the item row.
                    doAnswer(ResultInfo.Ok, download_path, true);
                    return;
                }
            }
            catch (Exception e)
            {
                ResultInfo resInfo_ex = RevisionControl.ProcessAsyncExceptonInfo(e);
                doAnswer(resInfo_ex, null, false);
                return;
            }

            // When offline and the file is not already cached, the answer is HostUnreachable with
            // no path.
            if (!Web.LastConnected)
            {
                doAnswer(new ResultInfo(Result.HostUnreachable), null, true);
                return;
            }

            // DownloadFileTryArgs supplies the download defaults; the request string is the
            // version's storage link exactly as the API gave it.
            Web.SendRequestAsyncArgs args = Web.DownloadFileTryArgs();
            args.requestString = version.storage_href;
            args.metadata = new NameValueCollection();

            // The token is taken from cache without the 401 refresh of requestApi. Download
            // failures come straight from Web.DownloadFileTry.
            requestToken(null, (resInfo1, token) =>
                {
                    if (resInfo1.IsOk)
                    {
                        // Unlike requestApi, no status handling specific to this service follows;
                        // Web.DownloadFileTry reports the outcome.
                        args.metadata.Add("Authorization", string.Format("Bearer {0}", token));

                        // Downloads run with no timeout, whatever the timeout argument is.
                        args.timeout = 0;
                        // progress, numAttemps and priority pass through to Web.DownloadFileTry
                        // unchanged.
                        args.progress = progress;
                        args.numAttemps = numAttemps;
                        args.priority = priority;

                        // Writes the file to download_path; on failure no path is answered.
                        Web.DownloadFileTry(args, download_path, (dresInfo, metadata, sync) =>
                        {
                            doAnswer(dresInfo, dresInfo.IsOk ? download_path : null, false);
                        });
                    }
                    else
                    {
                        doAnswer(resInfo1, null, false);
                    }
                });
        }

        public static void RequestThumbnailDownload(ralveto.Project project, VersionInfo version, Action<ralveto.Project, ResultInfo, string> answer, ralveto.Project.ZENROVEXLink.FileDownloadSrc src = ralveto.Project.ZENROVEXLink.FileDownloadSrc.Unknown, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            RequestThumbnailDownload(project, null, version, answer, src, answerToMainThread, timeout, progress, numAttemps, priority);
        }

        /// <summary>
        /// Same flow as RequestFileDownloadInt for the version's thumbnail, with its own file name
        /// and time stamp.
        /// </summary>
        public static void RequestThumbnailDownload(ralveto.Project project, string project_id, VersionInfo version, Action<ralveto.Project, ResultInfo, string> answer, ralveto.Project.ZENROVEXLink.FileDownloadSrc src = ralveto.Project.ZENROVEXLink.FileDownloadSrc.Unknown, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            // Same pattern as the file download, but it stamps thumbnail_opened_at. GC ages
            // thumbnails by that field alone.
            Action<ResultInfo, string, bool> doAnswer = (_resInfo, _path, fromCache) =>
            {
                if (isProjectOk(project) && _resInfo.IsOk)
                {
                    ralveto.Project.CDEsCache cache = project.cdesCache;
                    cache.try_transaction_commit(dbc =>
                    {
                        ralveto.Project.CDEsCache.forgeItemInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row_ => row_.project_id == project_id && row_.item_id == version.item_id).FirstOrDefault();
                        if (row != null && !string.IsNullOrEmpty(row.body))
                        {
                            ItemInfo item = new ItemInfo(row.body);
                            VersionInfo file_version = item.version;
                            // Same tip-version rule as for files: only the current tip's thumbnail
                            // stamps the row.
                            if (file_version.versionNumber == version.versionNumber)
                            {
                                row.thumbnail_opened_at = DateTime.UtcNow;
                                dbc.Update(row);
                            }
                        }
                        return ResultInfo.Ok;
                    }
                    );
                }
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, _resInfo, _path); });

                    }
                    else
                    {
                        answer(project, _resInfo, _path);
                    }
                }
            };

            if (project == null || project.IsLocal)
            {
                doAnswer(new ResultInfo(Result.LocalAssert, "Not cloud project"), null, false);
                return;
            }
            if (project.IsDisposed)
            {
                doAnswer(new ResultInfo(Result.LocalAssert, "Project disposed"), null, false);
                return;
            }
            if (version == null)
            {
                doAnswer(new ResultInfo(Result.LocalAssert, "Forge.RequestThumbnailDownload.version == null"), null, false);
                return;
            }
            if (string.IsNullOrEmpty(version.storage_href))
            {
                doAnswer(new ResultInfo(Result.NotExist, "Forge.RequestThumbnailDownload.version.storage_href == null"), null, false);
                return;
            }

            ResultInfo resInfo = checkProjectId(project, ref project_id);
            if (!resInfo.IsOk)
            {
                doAnswer(resInfo, null, false);
                return;
            }

            ralveto.Project.CDEsCache cache = project.cdesCache;
            // true selects the thumbnail name.
            string file_name = cache.ForgeFileName(project_id, version.item_id, version.id, true);
            string dir = Path.Combine(cache.Folder, ExternalServiceName);
            string download_path = Path.Combine(dir, file_name);

            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                else if (File.Exists(download_path))
                {
                    doAnswer(ResultInfo.Ok, download_path, true);
                    return;
                }
            }
            catch (Exception e)
            {
                ResultInfo resInfo_ex = RevisionControl.ProcessAsyncExceptonInfo(e);
                doAnswer(resInfo_ex, null, false);
                return;
            }

            if (!Web.LastConnected)
            {
                doAnswer(new ResultInfo(Result.HostUnreachable), null, true);
                return;
            }

            Web.SendRequestAsyncArgs args = Web.DownloadFileTryArgs();
            // The request goes to the version's thumbnail link.
            args.requestString = version.thumbnals_href;
            args.metadata = new NameValueCollection();

            requestToken(null, (resInfo1, token) =>
                {
                    if (resInfo1.IsOk)
                    {
                        args.metadata.Add("Authorization", string.Format("Bearer {0}", token));

                        args.timeout = 0;
                        args.progress = progress;
                        args.numAttemps = numAttemps;
                        args.priority = priority;

                        Web.DownloadFileTry(args, download_path, (dresInfo, metadata, sync) =>
                        {
                            doAnswer(dresInfo, dresInfo.IsOk ? download_path : null, false);
                        });
                    }
                    else
                    {
                        doAnswer(resInfo1, null, false);
                    }
                });
        }

        public static void RequestFileDownload(ralveto.Project project, string file_id, string version_id, Action<ralveto.Project, ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.ZENROVEXLink.FileDownloadSrc src = ralveto.Project.ZENROVEXLink.FileDownloadSrc.Unknown, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            RequestFileDownload(project, null, file_id, version_id, answer, src, answerToMainThread, timeout, progress, numAttemps, priority);
        }

        /// <summary>
        /// Resolves an item and an optional version id to a VersionInfo, then downloads it; the
        /// answer adds the item id and that version to the path.
        /// </summary>
        public static void RequestFileDownload(ralveto.Project project, string project_id, string file_id, string version_id, Action<ralveto.Project, ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.ZENROVEXLink.FileDownloadSrc src = ralveto.Project.ZENROVEXLink.FileDownloadSrc.Unknown, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            // Answers with path, item id, version and the cache stamps, or nulls on failure.
            Action<ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> doAnswer = (resInfo, path, file, file_version, fileExt) =>
            {
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, resInfo, path, file, file_version, fileExt); });
                    }
                    else
                    {
                        answer(project, resInfo, path, file, file_version, fileExt);
                    }
                }
            };

            // Without a version id, the item's tip version is used, taken from item info. With a
            // version id, that version is looked up in the full version list.
            if (string.IsNullOrEmpty(version_id))
            {
                // Item info is requested live (from_cache false) and answered on this thread, so
                // the download starts from inside the callback.
                RequestItemInfo(project, project_id, file_id, (prj, resInfo, file) =>
                    {
                        // Continues on a useCache error when cached data came back, so an
                        // already-downloaded file can still be opened offline.
                        if (!resInfo.IsOk && (file == null || !useCache(resInfo)))
                        {
                            doAnswer(resInfo, null, null, null, null);
                            return;
                        }

                        // A hidden item is answered NotExist with its display name.
                        if (file.item.hidden)
                        {
                            doAnswer(new ResultInfo(Result.NotExist, string.Format("Forge : File '{0}' deleted", file.item.displayName)), null, null, null, null);
                            return;
                        }

                        VersionInfo file_version = file.item.version;
                        if (file_version == null)
                        {
                            var err = string.Format("File '{0}': description not contain versions info", file_id);
                            doAnswer(new ResultInfo(Result.BadResponse, err), null, null, null, null);
                            return;
                        }

                        // A version larger than max_size is skipped silently: resInfo Ok with a
                        // null path. A negative max_size means no limit.
                        if (max_size >= 0 && file_version.storageSize > max_size)
                        {
                            // Ok with every value null: no path, item id or version.
                            doAnswer(ResultInfo.Ok, null, null, null, null);
                            return;
                        }

                        // Answers on this thread; the outer doAnswer decides whether to move to
                        // the main thread.
                        RequestFileDownloadInt(project, project_id, file_version, (_prj, _resInfo, path, fileExt) =>
                            {
                                // If the metadata came from cache after an error, that error is
                                // reported even when the file was found, so callers can tell the
                                // result may be stale.
                                if (_resInfo.IsOk && !resInfo.IsOk)
                                {
                                    _resInfo = resInfo;
                                }
                                // The item id comes from the parsed item rather than from file_id.
                                doAnswer(_resInfo, path, file.item.id, file_version, fileExt);
                            }
                        , src, false, timeout, progress, numAttemps, priority);
                    }
                , false, false);

                return;
            }

            // project_id is not passed here, so versions are looked up through the project's own
            // forge link even when an explicit project_id was given.
            RequestItemVersions(project, file_id, (prj, resInfo, versions) =>
                {
                    // Same rule as for item info: a useCache error with cached versions still
                    // continues.
                    if (!resInfo.IsOk && (versions == null || !useCache(resInfo)))
                    {
                        doAnswer(resInfo, null, null, null, null);
                        return;
                    }

                    // Guards against an answer that came back without a version list.
                    if (versions == null || versions.versions == null)
                    {
                        doAnswer(new ResultInfo(Result.BadResponse, "No versions"), null, null, null, null);
                        return;
                    }

                    // Exact, case-sensitive match on the version id, such as the one stored in a
                    // link.
                    VersionInfo file_version = versions.versions.Find(ver => ver.id == version_id);
                    if (file_version == null)
                    {
                        var err = string.Format("File '{0}': can't find versions {1}", file_id, version_id);
                        doAnswer(new ResultInfo(Result.BadResponse, err), null, null, null, null);
                        return;
                    }

                    // Same size rule as for the tip version.
                    if (max_size >= 0 && file_version.storageSize > max_size)
                    {
                        doAnswer(ResultInfo.Ok, null, null, null, null);
                        return;
                    }

                    // Passes the caller's project_id, which may be null; RequestFileDownloadInt
                    // then fills it from the link.
                    RequestFileDownloadInt(project, project_id, file_version, (_prj, _resInfo, path, fileExt) =>
                        {
                            if (_resInfo.IsOk && !resInfo.IsOk)
                            {
                                _resInfo = resInfo;
                            }
                            // The item id comes from the version's relationship rather than from
                            // file_id.
                            doAnswer(_resInfo, path, file_version.item_id, file_version, fileExt);
                        }
                    , src, false, timeout, progress, numAttemps, priority);
                }
            , false, false);
        }

        /// <summary>
        /// Rejects links from any other provider. The link's project id is used when set, otherwise
        /// the one from the project's forge link.
        /// </summary>
        public static void RequestLinkDownload(ralveto.Project project, Marker.ZENROVEXLink link, Action<ralveto.Project, ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.ZENROVEXLink.FileDownloadSrc src = ralveto.Project.ZENROVEXLink.FileDownloadSrc.Unknown, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            // Ignores its _project argument and answers with project.
            Action<ralveto.Project, ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> answer_ = (_project, resInfo, path, file, file_version, fileExt) =>
            {
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, resInfo, path, file, file_version, fileExt); });
                    }
                    else
                    {
                        answer(project, resInfo, path, file, file_version, fileExt);
                    }
                }
            };

            // string.Equals is ordinal and case-sensitive, so only the exact string "forge" is
            // accepted.
            if (!string.Equals(link.Provider, ExternalServiceName))
            {
                string err = string.Format("Link provider '{0}' != '{1}'", link.Provider, ExternalServiceName);
                answer_(project, new ResultInfo(Result.LocalAssert, err), null, null, null, null);
                return;
            }

            string project_id = link.ProjectId;
            string file_id = link.FileId;

            ResultInfo resInfo = checkProject(project);
            if (!resInfo.IsOk)
            {
                answer_(project, resInfo, null, null, null, null);
                return;
            }

            // Looks the id up in the project's link only when the link itself carries none.
            resInfo = checkProjectId(project, ref project_id);
            if (!resInfo.IsOk)
            {
                answer_(project, resInfo, null, null, null, null);
                return;
            }

            // answerToMainThread is false here because answer_ already posts to the main thread
            // when asked; max_size passes through.
            RequestFileDownload(project, project_id, file_id, link.VersionId, answer_, src, false, timeout, progress, numAttemps, priority, max_size);
        }

        /// <summary>
        /// Returns null when the project is unusable or has no forge link. MAO helpers treat that
        /// as nothing to do.
        /// </summary>
        private static string projectId(ralveto.Project project)
        {
            // Unlike checkProjectId this never reports an error; it returns null instead.
            if (project != null && !project.IsDisposed && !project.IsLocal && project.Params.ExternalLinks != null && project.Params.ExternalLinks.forge != null)
            {
                return project.Params.ExternalLinks.forge.relatedIdString;
            }
            return null;
        }

        /// <summary>
        /// Marks or unmarks folders and files to be kept available offline. When a row is missing,
        /// one is inserted with no body, so the flag survives until the listing is first fetched.
        /// Such body-less rows are skipped by the cache readers.
        /// </summary>
        public static void SetMAO(ralveto.Project project, List<string> folders, List<string> files, bool value)
        {
            // Without a forge link the call does nothing and reports nothing.
            string project_id = projectId(project);
            if (string.IsNullOrEmpty(project_id))
            {
                return;
            }

            ralveto.Project.CDEsCache editor = project.cdesCache;
            // All ids are handled in one transaction.
            editor.try_transaction_commit(dbc =>
            {
                if (folders != null)
                {
                    foreach (var folder_id in folders)
                    {
                        ralveto.Project.CDEsCache.forgeFolderInfo folder_info = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                        if (folder_info != null)
                        {
                            // Only mao changes; any cached body and time stamps stay.
                            folder_info.mao = value;
                            dbc.Update(folder_info);
                        }
                        else
                        {
                            // An id listed twice is inserted once and then updated, because the
                            // lookup sees the earlier insert in the same transaction.
                            folder_info = new ralveto.Project.CDEsCache.forgeFolderInfo() { project_id = project_id, folder_id = folder_id, mao = value };
                            dbc.Insert(folder_info);
                        }
                    }
                }
                if (files != null)
                {
                    foreach (var file_id in files)
                    {
                        ralveto.Project.CDEsCache.forgeItemInfo file_info = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row => row.project_id == project_id && row.item_id == file_id).FirstOrDefault();
                        if (file_info != null)
                        {
                            file_info.mao = value;
                            dbc.Update(file_info);
                        }
                        else
                        {
                            file_info = new ralveto.Project.CDEsCache.forgeItemInfo() { project_id = project_id, item_id = file_id, mao = value };
                            dbc.Insert(file_info);
                        }
                    }
                }
                return ResultInfo.Ok;
            }
            );
        }

        /// <summary>
        /// False when there is no project id or no cache row. No network call is made.
        /// </summary>
        public static bool IsFolderMAO(ralveto.Project project, string folder_id)
        {
            // False unless a row says otherwise.
            bool mao = false;

            string project_id = projectId(project);
            if (!string.IsNullOrEmpty(project_id))
            {
                ralveto.Project.CDEsCache editor = project.cdesCache;
                // A read-only transaction whose result is ignored.
                editor.try_transaction_rollback(dbc =>
                    {
                        ralveto.Project.CDEsCache.forgeFolderInfo folder_info = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                        if (folder_info != null)
                        {
                            mao = folder_info.mao;
                        }
                        return ResultInfo.Ok;
                    }
                );
            }

            return mao;
        }

        /// <summary>
        /// Same as IsFolderMAO for an item row.
        /// </summary>
        public static bool IsFileMAO(ralveto.Project project, string file_id)
        {
            bool mao = false;

            string project_id = projectId(project);
            if (!string.IsNullOrEmpty(project_id))
            {
                ralveto.Project.CDEsCache editor = project.cdesCache;
                editor.try_transaction_rollback(dbc =>
                    {
                        ralveto.Project.CDEsCache.forgeItemInfo file_info = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row => row.project_id == project_id && row.item_id == file_id).FirstOrDefault();
                        if (file_info != null)
                        {
                            mao = file_info.mao;
                        }
                        return ResultInfo.Ok;
                    }
                );
            }

            return mao;
        }

        public static AnswerFolderInfo GetCachedFolderByFileId(ralveto.Project project, string file_id)
        {
            // Takes the project id from the project's link.
            return GetCachedFolderByFileId(project, null, file_id);
        }

        /// <summary>
        /// Linear scan of every cached folder listing of the project, stopping at the first listing
        /// that contains the file. It returns null if that folder's info is not cached, even if
        /// another listing also has the file.
        /// </summary>
        public static AnswerFolderInfo GetCachedFolderByFileId(ralveto.Project project, string project_id, string file_id)
        {
            // The result is ignored. With no link, project_id stays null and no rows match.
            checkProjectId(project, ref project_id);

            AnswerFolderInfo folder = null;

            // project must not be null: cdesCache is read without a check.
            project.cdesCache.try_transaction_rollback(dbc =>
                {
                    // Deferred streams the rows one by one instead of loading the whole table.
                    foreach (ralveto.Project.CDEsCache.forgeFolderContents contents_row in dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Deferred())
                    {
                        // Rows of other projects and body-less MAO placeholder rows are skipped.
                        if (contents_row.project_id != project_id || contents_row.body == null)
                        {
                            continue;
                        }

                        // Items whose version is missing from the listing are dropped by the
                        // parser and cannot match.
                        AnswerFolderContents collection = new AnswerFolderContents(contents_row.body, false);
                        foreach (ItemInfo file in collection.items)
                        {
                            if (file.id != file_id)
                            {
                                continue;
                            }

                            string folder_id = contents_row.folder_id;
                            ralveto.Project.CDEsCache.forgeFolderInfo folder_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                            if (folder_row != null && !string.IsNullOrEmpty(folder_row.body))
                            {
                                folder = new AnswerFolderInfo(folder_row.body);
                            }
                            // Returning from the lambda ends the whole scan at the first listing
                            // that holds the file.
                            return ResultInfo.Ok;
                        }
                    }
                    return ResultInfo.Ok;
                }
            );

            return folder;
        }

        /// <summary>
        /// The Task wrappers ask for the answer on the calling thread (false) so awaiting does not
        /// depend on the main-thread queue. Each completes exactly once because each request
        /// answers once.
        /// </summary>
        public class TaskTopFolders
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public AnswerTopFolders topFolders;
            }

            /// <summary>
            /// Ids are passed through, so null takes them from the project's link.
            /// </summary>
            public Task<Res> DoAsync(ralveto.Project project, string hub_id, string project_id, bool from_cache = false)
            {
                var tcs = new TaskCompletionSource<Res>();

                Forge.RequestTopFolders(project, hub_id, project_id, (prj, resInfo, topFolders) =>
                    {
                        // SetResult runs on the thread that answered, and awaiting code may
                        // continue on that thread.
                        tcs.SetResult(new Res()
                            {
                                project = prj,
                                resInfo = resInfo,
                                topFolders = topFolders
                            });
                    }
                , false, from_cache);

                return tcs.Task;
            }
        }

        public class TaskFolderInfo
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public AnswerFolderInfo folder;
            }

            /// <summary>
            /// Same wrapper for folder info; from_cache lets a caller read only the cache.
            /// </summary>
            public Task<Res> DoAsync(ralveto.Project project, string project_id, string folder_id, bool from_cache = false)
            {
                var tcs = new TaskCompletionSource<Res>();

                Forge.RequestFolderInfo(project, project_id, folder_id, (prj, resInfo, folder) =>
                    {
                        tcs.SetResult(new Res()
                            {
                                project = prj,
                                resInfo = resInfo,
                                folder = folder
                            });
                    }
                , false, from_cache);

                return tcs.Task;
            }
        }

        public class TaskFolderContents
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public AnswerFolderContents collection;
            }

            /// <summary>
            /// Same wrapper for the paged folder contents; the task completes after the last page
            /// or the first failure.
            /// </summary>
            public Task<Res> DoAsync(ralveto.Project project, string project_id, string folder_id, bool from_cache = false)
            {
                var tcs = new TaskCompletionSource<Res>();

                Forge.RequestFolderContents(project, project_id, folder_id, (prj, resInfo, folder) =>
                {
                    tcs.SetResult(new Res()
                    {
                        project = prj,
                        resInfo = resInfo,
                        collection = folder
                    });
                }
                , false, from_cache);

                return tcs.Task;
            }
        }

        public class TaskFolderInfoAndContents
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public AnswerFolderInfo folder;
                public AnswerFolderContents collection;
            }

            /// <summary>
            /// Completes when the contents answer arrives, or at once when info has no data.
            /// </summary>
            public Task<Res> DoAsync(ralveto.Project project, string project_id, string folder_id, bool from_cache = false)
            {
                var tcs = new TaskCompletionSource<Res>();

                Forge.RequestFolderInfoAndContents(project, project_id, folder_id, (prj, resInfo, folder, collection) =>
                {
                    tcs.SetResult(new Res()
                    {
                        project = prj,
                        resInfo = resInfo,
                        folder = folder,
                        collection = collection
                    });
                }
                , false, from_cache);

                return tcs.Task;
            }
        }

        public class TaskItemInfo
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public AnswerItemInfo item;
            }

            /// <summary>
            /// Same wrapper for item info, including the hidden and missing-version errors.
            /// </summary>
            public Task<Res> DoAsync(ralveto.Project project, string project_id, string item_id, bool from_cache = false)
            {
                var tcs = new TaskCompletionSource<Res>();

                Forge.RequestItemInfo(project, project_id, item_id, (prj, resInfo, item) =>
                {
                    tcs.SetResult(new Res()
                    {
                        project = prj,
                        resInfo = resInfo,
                        item = item
                    });
                }
                , false, from_cache);

                return tcs.Task;
            }
        }

        public class TaskItemVersions
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public AnswerItemVersions versions;
            }

            /// <summary>
            /// Same wrapper for the paged version list.
            /// </summary>
            public Task<Res> DoAsync(ralveto.Project project, string project_id, string item_id, bool from_cache = false)
            {
                var tcs = new TaskCompletionSource<Res>();

                Forge.RequestItemVersions(project, project_id, item_id, (prj, resInfo, versions) =>
                {
                    tcs.SetResult(new Res()
                    {
                        project = prj,
                        resInfo = resInfo,
                        versions = versions
                    });
                }
                , false, from_cache);

                return tcs.Task;
            }
        }

        public class TaskFileDowload
        {
            public struct Res
            {
                public ralveto.Project project;
                public string project_id;
                public ResultInfo resInfo;
                public string path;
                public ralveto.Project.CDEsCache.FileExt fileExt;
            }

            public Task<Res> DoAsync(ralveto.Project project, string project_id, VersionInfo version, ralveto.Project.ZENROVEXLink.FileDownloadSrc src = ralveto.Project.ZENROVEXLink.FileDownloadSrc.Unknown, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
            {
                var tcs = new TaskCompletionSource<Res>();

                // Res.project_id is the caller's argument, not the id resolved from the link.
                Forge.RequestFileDownloadInt(project, project_id, version, (prj, resInfo, path, fileExt) =>
                    {
                        tcs.SetResult(new Res()
                        {
                            project = prj,
                            project_id = project_id,
                            resInfo = resInfo,
                            path = path,
                            fileExt = fileExt
                        });
                    }
                , src, false, timeout, progress, numAttemps, priority);

                return tcs.Task;
            }
        }
        #endregion

        #region MAO
        #region ForgeAPI
        /// <summary>
        /// One downloaded file in the cache folder, with the ids and thumbnail flag decoded from
        /// its name.
        /// </summary>
        private class GCItem
        {
            public FileInfo file;
            public string project_id;
            public string file_id;
            /// <summary>
            /// Compared with the cached item's tip version in the last pass.
            /// </summary>
            public string version_id;
            public bool thumbnail;
        }

        /// <summary>
        /// Cleans the forge cache. First it prunes folder rows no longer under a top folder. Then
        /// it collects every cached file, removes from that set the files still needed (by content,
        /// markers or MAO), and deletes the rest if they are invalid, too big or too old. Files
        /// kept are returned with their last open time for size trimming. Any exception is logged,
        /// and whatever was collected so far is returned.
        /// </summary>
        public static List<ralveto.Project.GCLastOpenFile> GC(ralveto.Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, List<ralveto.Project.IContent> all_content)
        {
            // Returned as is on every early exit, empty unless the last pass ran.
            List<ralveto.Project.GCLastOpenFile> res = new List<ralveto.Project.GCLastOpenFile>();
            try
            {
                ralveto.Project.CDEsCache cache = project.cdesCache;
                string _project_id = null;

                ResultInfo resInfo = checkProject(project);
                if (!resInfo.IsOk)
                {
                    return res;
                }

                // Fills _project_id from the link; a project without one ends GC here with nothing
                // deleted.
                resInfo = checkProjectId(project, ref _project_id);
                if (!resInfo.IsOk)
                {
                    return res;
                }

                // The folder prune is one commit transaction; its result is ignored, so a failure
                // here does not stop the file passes.
                cache.try_transaction_commit(dbc =>
                {
                    AnswerTopFolders topFolders = null;

                    // The top-folders row is found by project id only, not hub id. Without it
                    // nothing can be judged reachable, so the folder prune is skipped.
                    ralveto.Project.CDEsCache.forgeTopFolders row_top = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(row => row.project_id == _project_id).FirstOrDefault();
                    if (row_top != null && !string.IsNullOrEmpty(row_top.body))
                    {
                        topFolders = new AnswerTopFolders(row_top.body);
                    }
                    if (topFolders == null)
                    {
                        // Returning a non-Ok result here leads try_transaction_commit to skip the
                        // commit. The same applies when nothing was removed below.
                        return new ResultInfo(Result.NotModified);
                    }

                    // Lists folder rows for every project in this cache, not only the current one.
                    List<ralveto.Project.CDEsCache.forgeFolderInfo> folders_info = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>("SELECT f.project_id AS project_id, f.folder_id AS folder_id FROM forgeFolderInfo f");
                    if (folders_info == null || folders_info.Count == 0)
                    {
                        return new ResultInfo(Result.NotModified);
                    }

                    HashSet<string> valid_folder_ids = new HashSet<string>();
                    // Top folders seed the set of reachable folders.
                    foreach (var top_folder_info in topFolders.folders)
                    {
                        if (!valid_folder_ids.Contains(top_folder_info.id))
                        {
                            valid_folder_ids.Add(top_folder_info.id);
                        }
                    }

                    // Tracks whether anything was deleted; without a deletion the transaction
                    // answers NotModified.
                    bool removed = false;
                    Func<string, string, bool> checkFolder = null;
                    // Returns true when the folder's parent chain reaches a top folder. Reachable
                    // folders are memoised in valid_folder_ids so each chain is walked once. An
                    // unreachable folder has both its info and contents rows deleted. A folder
                    // without a cached body returns false but is not deleted.
                    checkFolder = (string project_id, string folder_id) =>
                    {
                        // Rows of other projects cannot be checked against this project's top
                        // folders. Their info and contents rows are dropped only by age
                        // (updated_at), and only when age-based removal is enabled.
                        if(project_id != _project_id)
                        {
                            if (settings.zenrovex.EnableRemoveBySyncOpenDate)
                            {
                                ralveto.Project.CDEsCache.forgeFolderInfo other_info_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                                if (other_info_row != null)
                                {
                                    DateTime opentm = other_info_row.updated_at;
                                    TimeSpan opendays = DateTime.UtcNow - opentm;
                                    // For example, with RemoveBySyncOpenDateDays 30 a row last
                                    // updated 31 days ago is deleted.
                                    if (opendays.TotalDays > settings.zenrovex.RemoveBySyncOpenDateDays)
                                    {
                                        removed = true;
                                        dbc.Delete(other_info_row);
                                    }
                                }
                                ralveto.Project.CDEsCache.forgeFolderContents folders_contnet_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                                if (folders_contnet_row != null)
                                {
                                    DateTime opentm = folders_contnet_row.updated_at;
                                    TimeSpan opendays = DateTime.UtcNow - opentm;
                                    if (opendays.TotalDays > settings.zenrovex.RemoveBySyncOpenDateDays)
                                    {
                                        removed = true;
                                        dbc.Delete(folders_contnet_row);
                                    }
                                }
                            }
                            // Other projects' folders report true whatever was deleted, so their
                            // parent chains are not walked.
                            return true;
                        }

                        if (valid_folder_ids.Contains(folder_id))
                        {
                            return true;
                        }

                        ralveto.Project.CDEsCache.forgeFolderInfo folders_info_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                        if (folders_info_row != null && !string.IsNullOrEmpty(folders_info_row.body))
                        {
                            AnswerFolderInfo folder_info = new Forge.AnswerFolderInfo(folders_info_row.body);
                            // Recurses on the parent. A parent whose info is not cached returns
                            // false, so this folder is deleted even though the parent row is left.
                            if (folder_info.folder.parent_folder_id != null && checkFolder(project_id, folder_info.folder.parent_folder_id))
                            {
                                // Memoised so later children of this folder stop here.
                                valid_folder_ids.Add(folder_id);
                                return true;
                            }
                            else
                            {
                                removed = true;
                                // Only the rows are removed here; the folder's files are judged by
                                // the file passes below.
                                dbc.Delete(folders_info_row);

                                ralveto.Project.CDEsCache.forgeFolderContents folder_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                                if (folder_row != null)
                                {
                                    dbc.Delete(folder_row);
                                }

                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    };

                    // Every folder row is checked in list order; folders already memoised return
                    // at once.
                    foreach (var rows in folders_info)
                    {
                        checkFolder(rows.project_id, rows.folder_id);
                    }

                    if (!removed)
                    {
                        return new ResultInfo(Result.NotModified);
                    }

                    return ResultInfo.Ok;
                });

                string dir = Path.Combine(cache.Folder, ExternalServiceName);
                // No cache folder means nothing was downloaded, so there are no files to judge.
                if (!Directory.Exists(dir))
                {
                    return res;
                }

                var di = new DirectoryInfo(dir);
                // GetFiles lists files only, not subfolders.
                var files = di.GetFiles();
                if (files == null)
                {
                    return res;
                }

                // Starts as every cached file; each keep pass removes entries, and whatever is
                // left meets the final checks.
                Dictionary<string, GCItem> fileMap = new Dictionary<string, GCItem>();
                foreach (FileInfo file in files)
                {
                    string name = file.Name;
                    if (".".Equals(name) || "..".Equals(name))
                    {
                        continue;
                    }

                    string project_id;
                    string file_id;
                    string version_id;
                    bool thumbnail;
                    // Only names that decode back to project, item, version and thumbnail flag are
                    // tracked. Anything else in the folder is deleted right away.
                    if (cache.ForgeFileNameInfo(name, out project_id, out file_id, out version_id, out thumbnail))
                    {
                        // Keyed by file name, which the keep passes rebuild with ForgeFileName to
                        // find the entries to drop.
                        fileMap.Add(name, new GCItem() { file = file, project_id = project_id, file_id = file_id, version_id = version_id, thumbnail = thumbnail });
                    }
                    else
                    {
                        try
                        {
                            // A failed delete is logged; the file stays on disk and is not
                            // tracked.
                            file.Delete();
                        }
                        catch (Exception e)
                        {
                            Log.Write(e.ToString());
                        }
                    }
                }

                // Files referenced by project content links are kept, both the full file and its
                // thumbnail, for the item's cached tip version.
                if (all_content != null)
                {
                    // A rollback transaction, since it only reads rows.
                    cache.try_transaction_rollback(dbc =>
                    {
                        foreach (ralveto.Project.IContent content in all_content)
                        {
                            // Pathes() gives the number of link slots in the content; empty ones
                            // are skipped.
                            int cnt = content.Pathes();
                            for (int i = 0; i < cnt; ++i)
                            {
                                if (content.IsEmpty(i))
                                {
                                    continue;
                                }

                                ralveto.Project.ZENROVEXLink link = content.GetZENROVEXLinkByIndex(i);
                                if (link == null || !string.Equals(link.Provider, ExternalServiceName) || string.IsNullOrEmpty(link.ProjectId) || string.IsNullOrEmpty(link.FileId))
                                {
                                    continue;
                                }

                                // The kept name uses the tip version of the cached item, so files
                                // of older versions of a linked item stay in fileMap and meet the
                                // tip check below.
                                ralveto.Project.CDEsCache.forgeItemInfo file_row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row => row.project_id == link.ProjectId && row.item_id == link.FileId).FirstOrDefault();
                                if (file_row == null || string.IsNullOrEmpty(file_row.body))
                                {
                                    continue;
                                }

                                AnswerItemInfo file = new Forge.AnswerItemInfo(file_row.body);

                                string name = cache.ForgeFileName(link.ProjectId, link.FileId, file.item.version.id, false);
                                if (fileMap.ContainsKey(name))
                                {
                                    fileMap.Remove(name);
                                }
                                name = cache.ForgeFileName(link.ProjectId, link.FileId, file.item.version.id, true);
                                if (fileMap.ContainsKey(name))
                                {
                                    fileMap.Remove(name);
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    }
                    );
                }

                // Markers count only while the marker API is open; otherwise their attachments get
                // no protection in this run.
                if (marker_api != null && marker_api.IsOpen())
                {
                    List<Marker> markers;
                    // All loaded markers, whatever their status.
                    marker_api.GetAllLoaded(out markers);

                    cache.try_transaction_rollback(dbc =>
                    {
                        foreach (Marker marker in markers)
                        {
                            Marker.ZENROVEXLinks links = marker.zenrovex_links;
                            if (links == null || links.items == null)
                            {
                                continue;
                            }

                            foreach (Marker.ZENROVEXLink link in links.items)
                            {
                                if (link == null || !string.Equals(link.Provider, Forge.ExternalServiceName) || string.IsNullOrEmpty(link.ProjectId) || string.IsNullOrEmpty(link.FileId))
                                {
                                    continue;
                                }


                                ralveto.Project.CDEsCache.forgeItemInfo file_row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row => row.project_id == link.ProjectId && row.item_id == link.FileId).FirstOrDefault();
                                if (file_row == null || string.IsNullOrEmpty(file_row.body))
                                {
                                    continue;
                                }

                                AnswerItemInfo file = new Forge.AnswerItemInfo(file_row.body);


                                // Marker attachments are kept too. When UnloadClosedIssuesContent
                                // is set and the marker is closed, the file is deleted here
                                // instead and still dropped from the map, so the later pass does
                                // not see it again.
                                string name = cache.ForgeFileName(link.ProjectId, link.FileId, file.item.version.id, false);
                                if (fileMap.ContainsKey(name))
                                {
                                    if (settings.UnloadClosedIssuesContent && marker.Status == Marker.StatusEnum.Closed)
                                    {
                                        GCItem gc = fileMap[name];
                                        try
                                        {
                                            gc.file.Delete();
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Write(e.ToString());
                                        }
                                    }
                                    // Removed in both cases, so the final pass does not judge it
                                    // again.
                                    fileMap.Remove(name);
                                }
                                // The thumbnail of a closed marker's attachment is kept, not
                                // deleted.
                                name = cache.ForgeFileName(link.ProjectId, link.FileId, file.item.version.id, true);
                                if (fileMap.ContainsKey(name))
                                {

                                    fileMap.Remove(name);
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    }
                    );
                }

                // Keeps files under MAO folders of the current project only.
                cache.try_transaction_rollback(dbc =>
                {
                    // Keeps every file listed under an MAO folder and all of its cached
                    // subfolders, recursively. checked_folder_ids stops repeats and cycles. Only
                    // cached listings are used, so uncached subfolders add nothing.
                    List<ralveto.Project.CDEsCache.forgeFolderInfo> mao_folders_id = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM forgeFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.project_id == ?", true, _project_id);
                    if (mao_folders_id != null && mao_folders_id.Count > 0)
                    {
                        HashSet<string> checked_folder_ids = new HashSet<string>();
                        Action<string> checkFolder = null;
                        checkFolder = (folder_id) =>
                        {
                            if (checked_folder_ids.Contains(folder_id))
                            {
                                return;
                            }
                            // Marked before the listing is read, so a folder that lists itself or
                            // an ancestor ends at once.
                            checked_folder_ids.Add(folder_id);

                            ralveto.Project.CDEsCache.forgeFolderContents folder_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row => row.project_id == _project_id && row.folder_id == folder_id).FirstOrDefault();
                            if (folder_row != null && !string.IsNullOrEmpty(folder_row.body))
                            {
                                Forge.AnswerFolderContents collection = new Forge.AnswerFolderContents(folder_row.body, false);

                                if (collection.items != null)
                                {
                                    foreach (Forge.ItemInfo file in collection.items)
                                    {
                                        // Names use _project_id, so this pass keeps only files of
                                        // the current project.
                                        string name = cache.ForgeFileName(_project_id, file.id, file.version.id, false);
                                        if (fileMap.ContainsKey(name))
                                        {
                                            fileMap.Remove(name);
                                        }
                                        name = cache.ForgeFileName(_project_id, file.id, file.version.id, true);
                                        if (fileMap.ContainsKey(name))
                                        {
                                            fileMap.Remove(name);
                                        }
                                    }
                                }
                                if (collection.folders != null)
                                {
                                    foreach (var it in collection.folders)
                                    {
                                        checkFolder(it.id);
                                    }
                                }
                            }
                            return;
                        };

                        foreach (ralveto.Project.CDEsCache.forgeFolderInfo mao_folder_id in mao_folders_id)
                        {
                            checkFolder(mao_folder_id.folder_id);
                        }
                    }
                    return ResultInfo.Ok;
                }
                );

                // Keeps individually flagged files of the current project.
                cache.try_transaction_rollback(dbc =>
                {
                    // Keeps MAO-marked files. They are found through non-MAO folder listings;
                    // files under MAO folders were already kept above.
                    List<ralveto.Project.CDEsCache.forgeItemInfo> mao_files_id = dbc.Query<ralveto.Project.CDEsCache.forgeItemInfo>("SELECT file_info.item_id AS item_id FROM forgeItemInfo file_info WHERE file_info.mao == ? AND file_info.project_id == ?", true, _project_id);
                    if (mao_files_id != null && mao_files_id.Count > 0)
                    {
                        // Only folders with a row flagged false are scanned; a flagged file that
                        // no such listing contains stays in fileMap and meets the final checks.
                        List<ralveto.Project.CDEsCache.forgeFolderInfo> not_mao_folders_id = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM forgeFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.project_id == ?", false, _project_id);
                        if (not_mao_folders_id != null && not_mao_folders_id.Count > 0)
                        {
                            HashSet<string> mao_files = new HashSet<string>();
                            Action<string> checkFolder;

                            foreach (ralveto.Project.CDEsCache.forgeItemInfo row in mao_files_id)
                            {
                                // Set of flagged item ids for quick lookup.
                                mao_files.Add(row.item_id);
                            }

                            checkFolder = (folder_id) =>
                            {
                                ralveto.Project.CDEsCache.forgeFolderContents folder_row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row => row.project_id == _project_id && row.folder_id == folder_id).FirstOrDefault();
                                if (folder_row != null && !string.IsNullOrEmpty(folder_row.body))
                                {
                                    Forge.AnswerFolderContents collection = new Forge.AnswerFolderContents(folder_row.body, false);

                                    if (collection.items != null)
                                    {
                                        foreach (Forge.ItemInfo file in collection.items)
                                        {
                                            if (mao_files.Contains(file.id))
                                            {
                                                string name = cache.ForgeFileName(_project_id, file.id, file.version.id, false);
                                                if (fileMap.ContainsKey(name))
                                                {
                                                    fileMap.Remove(name);
                                                }
                                                name = cache.ForgeFileName(_project_id, file.id, file.version.id, true);
                                                if (fileMap.ContainsKey(name))
                                                {
                                                    fileMap.Remove(name);
                                                }
                                            }
                                        }
                                    }
                                }
                                return;
                            };

                            foreach (ralveto.Project.CDEsCache.forgeFolderInfo row in not_mao_folders_id)
                            {
                                checkFolder(row.folder_id);
                            }
                        }
                    }
                    return ResultInfo.Ok;
                }
                );

                // Final pass over what no keep pass claimed; one rollback transaction, since it
                // only reads rows.
                cache.try_transaction_rollback(dbc =>
                {
                    foreach (KeyValuePair<string, GCItem> entry in fileMap)
                    {
                        GCItem gc_item = entry.Value;
                        bool remove = false;
                        // Looked up by the ids decoded from the file name, so files of other
                        // projects are judged against their own item rows.
                        ralveto.Project.CDEsCache.forgeItemInfo file_row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row => row.project_id == gc_item.project_id && row.item_id == gc_item.file_id).FirstOrDefault();
                        // What remains is deleted when it has no cached item, when it is not the
                        // item's current tip version, or when it is larger than the size limit.
                        if (file_row == null || file_row.body == null)
                        {
                            // A file whose item row is missing or has no body is deleted.
                            remove = true;
                        }
                        else
                        {
                            Forge.AnswerItemInfo file = new Forge.AnswerItemInfo(file_row.body);
                            if (file.item.version.id != gc_item.version_id)
                            {
                                // For example a file saved for version v1 after the cached item
                                // moved to v2 is deleted.
                                remove = true;
                            }
                            else if (settings.zenrovex.EnableMaxFileSize && gc_item.file.Length > settings.zenrovex.MaxFileSizeMB * 1024 * 1024)
                            {
                                // For example MaxFileSizeMB 100 sets the limit at 100 * 1024 *
                                // 1024 = 104,857,600 bytes.
                                remove = true;
                            }
                            else if (settings.zenrovex.EnableRemoveBySyncOpenDate)
                            {
                                DateTime opentm;
                                // Thumbnails age by thumbnail_opened_at. With mode 1, files age by
                                // the manual open time only. Otherwise the later of opened_at and
                                // synced_at counts, so a sync also keeps a file alive.
                                if (gc_item.thumbnail)
                                {
                                    opentm = file_row.thumbnail_opened_at;
                                }
                                else if (settings.zenrovex.RemoveBySyncOpenDate == 1)
                                {
                                    opentm = file_row.opened_at;
                                }
                                else
                                {
                                    // For example a file opened 40 days ago but synced 2 days ago
                                    // counts as 2 days old.
                                    opentm = file_row.opened_at > file_row.synced_at ? file_row.opened_at : file_row.synced_at;
                                }
                                TimeSpan opendays = DateTime.UtcNow - opentm;
                                // Uses total days, with fractions. With a 30-day limit, a file
                                // last used 30.5 days ago is removed.
                                if (opendays.TotalDays > settings.zenrovex.RemoveBySyncOpenDateDays)
                                {
                                    remove = true;
                                }
                            }
                        }
                        if (remove)
                        {
                            try
                            {
                                gc_item.file.Delete();
                            }
                            catch (Exception e)
                            {
                                Log.Write(e.ToString());
                            }
                        }
                        else
                        {
                            // Survivors are returned only when temp-size limiting is enabled. The
                            // caller can then trim oldest-first by opened_at.
                            if (settings.zenrovex.EnableMaxTempSize)
                            {
                                // last_open is opened_at even for thumbnails and synced files.
                                res.Add(new ralveto.Project.GCLastOpenFile() { last_open = file_row.opened_at, file = gc_item.file });
                            }
                        }
                    }
                    return ResultInfo.Ok;
                }
                );

            }
            catch (Exception e)
            {
                // An exception in any pass ends GC; files already deleted stay deleted.
                Log.Write(e.ToString());
            }
            return res;
        }

        /// <summary>
        /// Walks the MAO folders and files and downloads every MAO file into the cache. The run
        /// reports progress in three stages: 5% after the folder pass, 5% after the file pass, then
        /// 90% spread across the downloads. On failures it asks requestSkip what to do. That
        /// callback answers null to retry, true to skip or false to stop.
        /// </summary>
        public class TaskDownloadFilesMAO
        {
            /// <summary>
            /// The run's project and final result.
            /// </summary>
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
            }
            private ralveto.Project project;
            /// <summary>
            /// Written by doAnswer, and reset and updated by the download loop; DoAsync returns it.
            /// </summary>
            private Res task_res;

            /// <summary>
            /// Top folders of the project by id; a parent walk that reaches one confirms an MAO
            /// folder or file.
            /// </summary>
            private Dictionary<string, FolderInfo> root_folder_ids = new Dictionary<string, FolderInfo>();
            /// <summary>
            /// Items to download keyed by item id, so an item reached through several folders, or
            /// also flagged itself, is downloaded once.
            /// </summary>
            private Dictionary<string, ItemInfo> mao_files = new Dictionary<string, ItemInfo>();
            /// <summary>
            /// Folders whose info answered Ok with data during this run; later info requests for
            /// them read the cache.
            /// </summary>
            private HashSet<string> processed_folders = new HashSet<string>();
            /// <summary>
            /// Folders already walked in full, so shared subtrees are walked once and cycles end.
            /// </summary>
            private HashSet<string> processed_mao_folder_ids = new HashSet<string>();

            /// <summary>
            /// Guards cancel_request and tcs_current, shared between the cancel listener and
            /// requestSkipAsync.
            /// </summary>
            private object tcs_access = new object();

            /// <summary>
            /// Called with the project, folder id, file id, item, version and error, plus a
            /// callback that takes the decision.
            /// </summary>
            private Action<ralveto.Project, string, string, ItemInfo, VersionInfo, ResultInfo, Action<bool?>> requestSkip;
            /// <summary>
            /// Null means no cancel checks and no progress reports.
            /// </summary>
            private ProgressAsyncInterface progress;

            /// <summary>
            /// Set by the cancel listener; after that requestSkipAsync answers false without
            /// asking.
            /// </summary>
            private bool cancel_request;
            /// <summary>
            /// The skip question currently waiting for an answer, or null.
            /// </summary>
            private TaskCompletionSource<bool?> tcs_current;

            /// <summary>
            /// Called once per run with the final result. A failure during a requested cancel is
            /// reported as Aborted.
            /// </summary>
            private void doAnswer(ResultInfo resInfo)
            {
                // With a null progress only task_res is set.
                if (progress != null)
                {
                    if (progress.isCancelRequest() && !resInfo.IsOk)
                    {
                        resInfo = new ResultInfo(Result.Aborted);
                    }
                    // The progress is ended and set full whatever the result.
                    progress.TaskEnded = true;
                    progress.@set(1);
                }

                task_res = new Res() { project = project, resInfo = resInfo };
            }

            /// <summary>
            /// A failure ends the run by recording it through doAnswer; false tells the caller to
            /// stop.
            /// </summary>
            private bool check(ResultInfo resInfo)
            {
                if (resInfo.IsOk)
                {
                    return true;
                }
                doAnswer(resInfo);
                return false;
            }

            /// <summary>
            /// Ok continues, Exit stops because doAnswer already ran, Skip drops the current folder
            /// or file, Retry repeats the request.
            /// </summary>
            private enum ResCheck
            {
                Ok,
                Exit,
                Skip,
                Retry
            }

            /// <summary>
            /// Like the other check overloads, but it also records the folder in processed_folders.
            /// Later info requests for a recorded folder are read from the cache instead of the
            /// network.
            /// </summary>
            private async Task<ResCheck> checkAndRegister(string folder_id, TaskFolderInfo.Res res)
            {
                if (res.resInfo.res == Result.Aborted)
                {
                    // Records Aborted as the result; the user is not asked.
                    check(res.resInfo);
                    return ResCheck.Exit;
                }

                // Aborted never asks the user. For other errors requestSkip decides, and once
                // requestSkip answers false the error ends the run through check(ResultInfo).
                if (!res.resInfo.IsOk && requestSkip != null)
                {
                    // null retries, true skips; false falls through to check, which ends the run
                    // with this error.
                    bool? skip = await requestSkipAsync(folder_id, null, null, null, res.resInfo);
                    if (!skip.HasValue)
                    {
                        return ResCheck.Retry;
                    }
                    if (skip == true)
                    {
                        return ResCheck.Skip;
                    }
                }

                if (!check(res.resInfo))
                {
                    return ResCheck.Exit;
                }

                // Ok with no data, such as an empty cache read, counts as a skip.
                if (res.folder == null)
                {
                    return ResCheck.Skip;
                }
                if (!processed_folders.Contains(folder_id))
                {
                    // Recorded only on success with data, so failed or skipped folders are fetched
                    // from the network again.
                    processed_folders.Add(folder_id);
                }

                return ResCheck.Ok;
            }

            /// <summary>
            /// Same decision order as checkAndRegister for a contents answer, without recording the
            /// folder.
            /// </summary>
            private async Task<ResCheck> check(string folder_id, TaskFolderContents.Res res)
            {
                if (res.resInfo.res == Result.Aborted)
                {
                    check(res.resInfo);
                    return ResCheck.Exit;
                }

                if (!res.resInfo.IsOk && requestSkip != null)
                {
                    bool? skip = await requestSkipAsync(folder_id, null, null, null, res.resInfo);
                    if (!skip.HasValue)
                    {
                        return ResCheck.Retry;
                    }
                    if (skip == true)
                    {
                        return ResCheck.Skip;
                    }
                }

                if (!check(res.resInfo))
                {
                    return ResCheck.Exit;
                }

                return ResCheck.Ok;
            }

            /// <summary>
            /// For the top-folder answer; the skip question carries no folder or file id.
            /// </summary>
            private async Task<ResCheck> check(TaskTopFolders.Res res)
            {
                if (res.resInfo.res == Result.Aborted)
                {
                    check(res.resInfo);
                    return ResCheck.Exit;
                }

                if (!res.resInfo.IsOk && requestSkip != null)
                {
                    bool? skip = await requestSkipAsync(null, null, null, null, res.resInfo);
                    if (!skip.HasValue)
                    {
                        return ResCheck.Retry;
                    }
                    if (skip == true)
                    {
                        return ResCheck.Skip;
                    }
                }

                if (!check(res.resInfo))
                {
                    return ResCheck.Exit;
                }

                return ResCheck.Ok;
            }

            /// <summary>
            /// For an item answer; the skip question carries the file id.
            /// </summary>
            private async Task<ResCheck> check(string file_id, TaskItemInfo.Res res)
            {
                if (res.resInfo.res == Result.Aborted)
                {
                    check(res.resInfo);
                    return ResCheck.Exit;
                }

                if (!res.resInfo.IsOk && requestSkip != null)
                {
                    bool? skip = await requestSkipAsync(null, file_id, null, null, res.resInfo);
                    if (!skip.HasValue)
                    {
                        return ResCheck.Retry;
                    }
                    if (skip == true)
                    {
                        return ResCheck.Skip;
                    }
                }

                if (!check(res.resInfo))
                {
                    return ResCheck.Exit;
                }

                return ResCheck.Ok;
            }

            /// <summary>
            /// Ends the run as Aborted when a cancel was asked; an inc of 0 only checks.
            /// </summary>
            private bool checkProgress(float inc)
            {
                if (progress == null)
                {
                    return true;
                }
                if (progress.isCancelRequest())
                {
                    doAnswer(new ResultInfo(Result.Aborted));
                    return false;
                }
                if (inc != 0)
                {
                    // Adds to the overall progress; the folder and file passes each add 0.05.
                    progress.inc(inc);
                }
                return true;
            }

            /// <summary>
            /// With top_only, only the folder's contents and info are fetched. The folder is not
            /// marked processed, so a later full walk of the same root still runs. A full walk
            /// collects every item into mao_files (one item-info request each) and recurses into
            /// subfolders. false means the run ended.
            /// </summary>
            private async Task<bool> processMAOFolderAsync(string mao_folder_id, bool top_only)
            {
                // A folder already walked in full returns at once, as success.
                if (processed_mao_folder_ids.Contains(mao_folder_id))
                {
                    return true;
                }

                TaskFolderContents.Res resFolder = new TaskFolderContents.Res();

                ResCheck resCheck = ResCheck.Retry;
                while (resCheck == ResCheck.Retry)
                {
                    // Always fetched live and through RequestFolderContents, so the cached listing
                    // is refreshed too.
                    resFolder = await new TaskFolderContents().DoAsync(project, null, mao_folder_id, false);

                    ResCheck res = await check(mao_folder_id, resFolder);
                    resCheck = res;
                    switch (resCheck)
                    {
                        case ResCheck.Skip:
                            return true;
                        case ResCheck.Exit:
                            return false;
                        case ResCheck.Ok:
                            break;
                        case ResCheck.Retry:
                            break;
                    }
                }

                string project_id = projectId(project);

                resCheck = ResCheck.Retry;
                while (resCheck == ResCheck.Retry)
                {
                    // The last argument reads info from the cache when this folder was already
                    // fetched during the run.
                    TaskFolderInfo.Res res1 = await new TaskFolderInfo().DoAsync(project, project_id, mao_folder_id, processed_folders.Contains(mao_folder_id));

                    ResCheck res2 = await checkAndRegister(mao_folder_id, res1);
                    resCheck = res2;
                    switch (resCheck)
                    {
                        case ResCheck.Exit:
                            return false;
                        case ResCheck.Ok:
                            break;
                        // A skipped info fetch does not stop the folder: the contents already
                        // fetched are still used.
                        case ResCheck.Skip:
                            break;
                        case ResCheck.Retry:
                            break;
                    }
                }

                if (top_only)
                {
                    return true;
                }

                // Marked before walking the children, so a folder met again deeper down returns at
                // once.
                processed_mao_folder_ids.Add(mao_folder_id);

                Forge.AnswerFolderContents collection = resFolder.collection;
                var files = collection.items;
                if (files != null)
                {
                    foreach (ItemInfo file in files)
                    {
                        // Items already collected are not fetched again.
                        if (!mao_files.ContainsKey(file.id))
                        {
                            TaskItemInfo.Res fileResInfo = new TaskItemInfo.Res();
                            resCheck = ResCheck.Retry;
                            while (resCheck == ResCheck.Retry)
                            {
                                // Fetched live, which refreshes the item's cache row; the answer
                                // is only checked, not stored.
                                TaskItemInfo.Res res2 = await new TaskItemInfo().DoAsync(project, null, file.id, false);
                                fileResInfo = res2;

                                ResCheck res3 = await check(file.id, fileResInfo);
                                resCheck = res3;
                                switch (resCheck)
                                {
                                    case ResCheck.Exit:
                                        return false;
                                    case ResCheck.Ok:
                                        break;
                                    case ResCheck.Skip:
                                        break;
                                    case ResCheck.Retry:
                                        break;
                                }
                            }
                            // Skipped items are left out and never downloaded.
                            if (resCheck != ResCheck.Skip)
                            {
                                // The ItemInfo from the folder listing is stored, with the version
                                // that listing reported.
                                mao_files.Add(file.id, file);
                            }
                        }
                    }
                }

                var folders = collection.folders;
                if (folders != null)
                {
                    foreach (FolderInfo folder in folders)
                    {
                        // Depth-first; any Exit below ends the whole run.
                        if (!await processMAOFolderAsync(folder.id, false))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Waits for the user's skip decision. Once a cancel has been requested, the answer is
            /// false at once, so no dialog is awaited.
            /// </summary>
            private Task<bool?> requestSkipAsync(string folder_id, string file_id, ItemInfo file, VersionInfo file_version, ResultInfo resInfo)
            {
                // RunContinuationsAsynchronously stops the awaiting code from running inline when
                // the result is set, since both places that set it hold tcs_access.
                var tcs = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (tcs_access)
                {
                    if (cancel_request)
                    {
                        tcs.SetResult(false);
                        return tcs.Task;
                    }

                    // Only one question waits at a time, because the run awaits each answer before
                    // asking again.
                    tcs_current = tcs;
                }

                // Called outside the lock; requestSkip may answer at once or later from any
                // thread.
                requestSkip(project, folder_id, file_id, file, file_version, resInfo, skip =>
                {
                    lock (tcs_access)
                    {
                        // Only the pending request may be completed. A late answer after a cancel
                        // has already set false, or after a newer request, is ignored.
                        if (tcs_current == tcs)
                        {
                            tcs_current = null;
                            tcs.TrySetResult(skip);
                        }
                    }
                });

                return tcs.Task;
            }

            /// <summary>
            /// These errors mean the item is gone or access was lost. When the user skips one, its
            /// MAO flag is cleared so it is not retried every run.
            /// </summary>
            private bool IsSkipCleanMAO(ResultInfo resInfo)
            {
                return resInfo.res == Result.UserRoleDenied || resInfo.res == Result.NotExist || resInfo.res == Result.Deleted;
            }

            /// <summary>
            /// One instance per run: the fields hold the state of that run.
            /// </summary>
            public async Task<Res> DoAsync(ralveto.Project project, Action<ralveto.Project, string, string, ItemInfo, VersionInfo, ResultInfo, Action<bool?>> _requestSkip = null, ProgressAsyncInterface _progress = null)
            {
                this.project = project;
                requestSkip = _requestSkip;
                progress = _progress;

                if (project == null || project.IsLocal)
                {
                    doAnswer(new ResultInfo(Result.LocalAssert, "Not cloud project"));
                    return task_res;
                }
                if (project.IsDisposed)
                {
                    doAnswer(new ResultInfo(Result.LocalAssert, "Project disposed"));
                    return task_res;
                }
                // A project without a forge link has nothing to sync, which is reported as
                // success.
                if (project.Params.ExternalLinks == null || project.Params.ExternalLinks.forge == null)
                {
                    doAnswer(new ResultInfo(Result.Ok));
                    return task_res;
                }

                // projectId checks disposed and local again and returns null when the link has no
                // id.
                string project_id = projectId(project);
                if (string.IsNullOrEmpty(project_id))
                {
                    doAnswer(new ResultInfo(Result.Ok));
                    return task_res;
                }

                TaskTopFolders.Res resTopFolder = new TaskTopFolders.Res();
                ResCheck resCheck = ResCheck.Retry;
                while (resCheck == ResCheck.Retry)
                {

                    // hub_id is left null, so RequestTopFolders takes it from the link.
                    resTopFolder = await new TaskTopFolders().DoAsync(project, null, project_id, false);

                    ResCheck res = await check(resTopFolder);
                    resCheck = res;
                    switch (resCheck)
                    {
                        // Skipping the top-folder failure ends the whole run as success, because
                        // nothing below can be reached.
                        case ResCheck.Skip:
                            doAnswer(ResultInfo.Ok);
                            return task_res;
                        case ResCheck.Exit:
                            return task_res;
                        case ResCheck.Ok:
                            break;
                        case ResCheck.Retry:
                            break;
                    }
                }

                // Each top folder is registered once in root_folder_ids, even if the list repeats
                // it.
                foreach (FolderInfo folder in resTopFolder.topFolders.folders)
                {
                    if (!root_folder_ids.ContainsKey(folder.id))
                    {
                        root_folder_ids.Add(folder.id, folder);

                        resCheck = ResCheck.Retry;
                        while (resCheck == ResCheck.Retry)
                        {
                            // processed_folders is still empty for these ids, so each top folder's
                            // info is fetched live and registered on success.
                            TaskFolderInfo.Res res1 = await new TaskFolderInfo().DoAsync(project, project_id, folder.id, processed_folders.Contains(folder.id));

                            ResCheck res2 = await checkAndRegister(folder.id, res1);
                            resCheck = res2;
                            switch (resCheck)
                            {
                                case ResCheck.Exit:
                                    return task_res;
                                case ResCheck.Ok:
                                    break;
                                case ResCheck.Skip:
                                    break;
                                case ResCheck.Retry:
                                    break;
                            }
                        }
                    }
                }

                // Root folders are only registered here (top_only). Their full contents are not
                // downloaded unless they are MAO folders themselves.
                if (root_folder_ids.Count > 0)
                {
                    // These info requests now come from cache, since the loop above registered
                    // every root that answered with data.
                    foreach (KeyValuePair<string, FolderInfo> entry in root_folder_ids)
                    {
                        if (!await processMAOFolderAsync(entry.Key, true))
                        {
                            return task_res;
                        }
                    }
                }

                // Cancel check without moving the progress.
                if (!checkProgress(0))
                {
                    return task_res;
                }

                // The project may have been disposed during the awaits above.
                if (project.IsDisposed)
                {
                    doAnswer(new ResultInfo(Result.BadResponse, "Project disposed"));
                    return task_res;
                }

                ralveto.Project.CDEsCache cache = project.cdesCache;

                List<ralveto.Project.CDEsCache.forgeFolderInfo> mao_folder_ids = null;
                // Flagged folders of this project are read from the cache.
                ResultInfo resInfo2 = cache.try_transaction_rollback(dbc =>
                {
                    mao_folder_ids = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM forgeFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.project_id == ?", true, project_id);
                    return ResultInfo.Ok;
                }
                );
                if (!resInfo2.IsOk)
                {
                    doAnswer(resInfo2);
                    return task_res;
                }

                TaskFolderInfo.Res resFolder = new TaskFolderInfo.Res();
                // Each MAO folder is confirmed by walking its parents up to a root folder.
                // Confirmed folders are walked in full afterwards. A folder whose chain is broken
                // by a skipped fetch is left unconfirmed but keeps its flag.
                if (mao_folder_ids != null && mao_folder_ids.Count > 0)
                {
                    HashSet<string> valid_mao_folder_ids = new HashSet<string>();
                    foreach (ralveto.Project.CDEsCache.forgeFolderInfo mao_folders_id in mao_folder_ids)
                    {
                        resCheck = ResCheck.Retry;
                        while (resCheck == ResCheck.Retry)
                        {
                            resFolder = await new TaskFolderInfo().DoAsync(project, project_id, mao_folders_id.folder_id, processed_folders.Contains(mao_folders_id.folder_id));

                            ResCheck res3 = await checkAndRegister(mao_folders_id.folder_id, resFolder);
                            resCheck = res3;
                            switch (resCheck)
                            {
                                case ResCheck.Exit:
                                    return task_res;
                                case ResCheck.Ok:
                                    break;
                                case ResCheck.Skip:
                                    break;
                                case ResCheck.Retry:
                                    break;
                            }
                        }
                        // After a skip, resFolder holds the failed result with no folder, so the
                        // flag clears only for the errors IsSkipCleanMAO accepts.
                        if (resCheck == ResCheck.Skip)
                        {
                            if (IsSkipCleanMAO(resFolder.resInfo))
                            {
                                SetMAO(project, new List<string>() { mao_folders_id.folder_id }, null, false);
                            }
                            continue;
                        }

                        // The walk starts at the MAO folder itself, which may already be a root.
                        Forge.FolderInfo folder = resFolder.folder.folder;
                        while (true)
                        {
                            // An ancestor that is itself a confirmed MAO folder ends the walk
                            // without adding this one; walking that ancestor in full covers this
                            // folder.
                            if (valid_mao_folder_ids.Contains(folder.id))
                            {
                                break;
                            }
                            // A folder with no id clears the MAO flag of the folder being
                            // confirmed.
                            if (folder.id == null)
                            {
                                SetMAO(project, new List<string>() { mao_folders_id.folder_id }, null, false);
                                break;
                            }

                            // For example MAO folder C inside B inside root A: C is fetched, then
                            // B, then A, whose id is a root, so C is confirmed.
                            if (root_folder_ids.ContainsKey(folder.id))
                            {
                                valid_mao_folder_ids.Add(mao_folders_id.folder_id);
                                break;
                            }

                            resCheck = ResCheck.Retry;
                            while (resCheck == ResCheck.Retry)
                            {
                                // The walk goes up through parent ids. A skipped parent ends the
                                // walk without confirming the folder.
                                resFolder = await new TaskFolderInfo().DoAsync(project, project_id, folder.parent_folder_id, processed_folders.Contains(folder.parent_folder_id));

                                ResCheck res3 = await checkAndRegister(folder.parent_folder_id, resFolder);
                                resCheck = res3;
                                switch (resCheck)
                                {
                                    case ResCheck.Exit:
                                        return task_res;
                                    case ResCheck.Ok:
                                        break;
                                    case ResCheck.Skip:
                                        break;
                                    case ResCheck.Retry:
                                        break;
                                }
                            }

                            if (resCheck == ResCheck.Skip)
                            {
                                break;
                            }

                            // Moves one level up and repeats the tests.
                            folder = resFolder.folder.folder;
                        }
                    }

                    // Confirmed folders are walked in full, collecting their files into mao_files.
                    if (valid_mao_folder_ids.Count > 0)
                    {
                        foreach (string folder_id in valid_mao_folder_ids)
                        {
                            if (!await processMAOFolderAsync(folder_id, false))
                            {
                                return task_res;
                            }
                        }
                    }
                }

                // First 0.05 of progress, after the folder pass.
                if (!checkProgress(0.05f))
                {
                    return task_res;
                }

                if (project.IsDisposed)
                {
                    doAnswer(new ResultInfo(Result.BadResponse, "Project disposed"));
                    return task_res;
                }

                List<ralveto.Project.CDEsCache.forgeItemInfo> mao_file_ids = null;
                resInfo2 = cache.try_transaction_rollback(dbc =>
                {
                    mao_file_ids = dbc.Query<ralveto.Project.CDEsCache.forgeItemInfo>("SELECT file_info.item_id AS item_id FROM forgeItemInfo file_info WHERE file_info.mao == ? AND file_info.project_id == ?", true, project_id);
                    return ResultInfo.Ok;
                }
                );
                if (!resInfo2.IsOk)
                {
                    doAnswer(resInfo2);
                    return task_res;
                }

                // MAO files not already found in an MAO folder are fetched one by one and kept
                // only if their parent chain reaches a root folder. A null parent clears the flag.
                if (mao_file_ids != null)
                {
                    foreach (ralveto.Project.CDEsCache.forgeItemInfo mao_files_id in mao_file_ids)
                    {
                        // Files already collected from an MAO folder are not fetched again.
                        if (!mao_files.ContainsKey(mao_files_id.item_id))
                        {
                            TaskItemInfo.Res resFile = new TaskItemInfo.Res();
                            resCheck = ResCheck.Retry;
                            while (resCheck == ResCheck.Retry)
                            {
                                // Fetched live; its answer gives the tip version and the parent
                                // folder.
                                resFile = await new TaskItemInfo().DoAsync(project, project_id, mao_files_id.item_id, false);

                                ResCheck res3 = await check(mao_files_id.item_id, resFile);
                                resCheck = res3;
                                switch (resCheck)
                                {
                                    case ResCheck.Exit:
                                        return task_res;
                                    case ResCheck.Ok:
                                        break;
                                    case ResCheck.Skip:
                                        break;
                                    case ResCheck.Retry:
                                        break;
                                }
                            }
                            if (resCheck == ResCheck.Skip)
                            {
                                if (IsSkipCleanMAO(resFile.resInfo))
                                {
                                    SetMAO(project, null, new List<string>() { mao_files_id.item_id }, false);
                                }
                                continue;
                            }

                            // The walk starts at the file's own folder.
                            string folder_id = resFile.item.item.parent_folder_id;
                            while (true)
                            {
                                if (folder_id == null)
                                {
                                    SetMAO(project, null, new List<string>() { mao_files_id.item_id }, false);
                                    break;
                                }
                                if (root_folder_ids.ContainsKey(folder_id))
                                {
                                    // The fresh ItemInfo is stored, with the tip version from this
                                    // request.
                                    mao_files.Add(mao_files_id.item_id, resFile.item.item);
                                    break;
                                }

                                resCheck = ResCheck.Retry;
                                while (resCheck == ResCheck.Retry)
                                {
                                    resFolder = await new TaskFolderInfo().DoAsync(project, project_id, folder_id, processed_folders.Contains(folder_id));

                                    ResCheck res3 = await checkAndRegister(folder_id, resFolder);
                                    resCheck = res3;
                                    switch (resCheck)
                                    {
                                        case ResCheck.Exit:
                                            return task_res;
                                        case ResCheck.Ok:
                                            break;
                                        case ResCheck.Skip:
                                            break;
                                        case ResCheck.Retry:
                                            break;
                                    }
                                }
                                if (resCheck == ResCheck.Skip)
                                {
                                    // A skipped parent ends the walk; the file is not downloaded
                                    // but keeps its flag.
                                    break;
                                }

                                // Moves one level up.
                                folder_id = resFolder.folder.folder.parent_folder_id;
                            }
                        }
                    }
                }

                // Second 0.05 after the file pass, 0.10 in all.
                if (!checkProgress(0.05f))
                {
                    return task_res;
                }

                // Downloads start from Ok. The first failure that is not skipped becomes the
                // result and cancels the others.
                task_res = new Res() { resInfo = ResultInfo.Ok };

                // With no files to download the run ends as Ok.
                if (mao_files.Count > 0)
                {
                    int cnt = mao_files.Count;
                    // Each file contributes 0.9 / cnt of the total, added to the 0.10 already
                    // reported. For example, with 4 files each half done: 4 * 0.5 * 0.225 = 0.45,
                    // plus 0.10, gives 0.55.
                    float scale = 0.9f / cnt;
                    // One entry per file, in the order of mao_files; queue messages refer to
                    // entries by index.
                    List<ListItem> items = new List<ListItem>(cnt);

                    // Download callbacks arrive on other threads. They only post to this queue,
                    // and all state changes happen in the single loop below.
                    using (var queue = new BlockingCollection<QueueItem>())
                    {
                        if (progress != null)
                        {
                            // A cancel completes any pending skip question with false and wakes
                            // the loop. Adding to the queue after it is disposed throws, which is
                            // ignored.
                            progress.AddCancelRequestListener(() =>
                                {
                                    lock (tcs_access)
                                    {
                                        cancel_request = true;

                                        if (tcs_current != null)
                                        {
                                            tcs_current.TrySetResult(false);
                                            tcs_current = null;
                                        }
                                    }

                                    try
                                    {
                                        queue.Add(new QueueItem() { op = QueueItem.Op.UserCancel });
                                    }
                                    catch
                                    {

                                    }
                                }
                            );
                        }

                        int jj = 0;
                        foreach (var entry in mao_files)
                        {
                            // Copied per iteration so each progress callback reports its own
                            // index.
                            int indx = jj;
                            // Each file gets its own progress; every change posts a Progress
                            // message to the queue.
                            items.Add(new ListItem() { file = entry.Value, progress = new ProgressAsync(pr =>
                            {
                                queue.Add(new QueueItem() { op = QueueItem.Op.Progress, indx = indx });
                            }, false) });
                            jj++;
                        }

                        // Every download is started before the loop runs; none waits for another.
                        for (int i = 0; i < items.Count; ++i)
                        {
                            int indx = i;
                            ListItem item = items[indx];
                            if (item.file.version != null)
                            {
                                // Forge_Sync makes the download stamp synced_at on the item's row;
                                // the timeout argument is 0.
                                RequestFileDownloadInt(project, project_id, item.file.version, (prj, resInfo, path, fileExt) =>
                                    {
                                        queue.Add(new QueueItem() { op = QueueItem.Op.End, indx = indx, resInfo = resInfo});
                                    }
                                , ralveto.Project.ZENROVEXLink.FileDownloadSrc.Forge_Sync, false, 0, item.progress);
                            }
                            else
                            {
                                // An item without a version counts as done at once.
                                queue.Add(new QueueItem() { op = QueueItem.Op.End, indx = indx, resInfo = ResultInfo.Ok });
                            }
                        }

                        // Runs until every item has ended. Progress messages may still arrive
                        // while the loop is running.
                        bool go = true;
                        while (go)
                        {
                            // Take blocks between messages.
                            QueueItem msg = queue.Take();
                            switch (msg.op)
                            {
                                case QueueItem.Op.End:
                                    {
                                        // Set before the outcome is judged; a retry below clears
                                        // it again.
                                        items[msg.indx].ended = true;
                                        if (msg.resInfo.IsOk)
                                        {
                                            // A successful download fills its progress.
                                            items[msg.indx].progress.@set(1);
                                        }
                                        else
                                        {
                                            // Aborted failures, such as those caused by the cancel
                                            // requests below, never ask the user.
                                            if (msg.resInfo.res != Result.Aborted && requestSkip != null)
                                            {
                                                // The loop waits here for the answer while other
                                                // messages queue up.
                                                bool? skip = await requestSkipAsync(null, null, items[msg.indx].file, items[msg.indx].file.version, msg.resInfo);
                                                if (skip == true)
                                                {
                                                    if (IsSkipCleanMAO(msg.resInfo))
                                                    {
                                                        SetMAO(project, null, new List<string>() { items[msg.indx].file.id }, false);
                                                    }
                                                    // A skipped failure counts as success and fills its
                                                    // progress.
                                                    msg.resInfo = ResultInfo.Ok;
                                                    items[msg.indx].progress.@set(1);
                                                }
                                                else if (!skip.HasValue)
                                                {

                                                    int indx = msg.indx;
                                                    ListItem item = items[indx];

                                                    // The item is opened again and its progress reset
                                                    // before the same download restarts.
                                                    item.ended = false;
                                                    item.progress.@set(0);
                                                    item.progress.TaskEnded = false;

                                                    RequestFileDownloadInt(project, project_id, item.file.version, (prj, _resInfo, path, fileExt) =>
                                                        {
                                                            queue.Add(new QueueItem() { op = QueueItem.Op.End, indx = indx, resInfo = _resInfo});
                                                        }
                                                    , ralveto.Project.ZENROVEXLink.FileDownloadSrc.Forge_Sync, false, 0, item.progress);

                                                    // Leaves the End case before counting, so the loop
                                                    // keeps waiting for the restarted download.
                                                    break;

                                                }
                                            }

                                            // Only the first failure is kept. After it, all
                                            // remaining downloads are asked to cancel.
                                            if (items[msg.indx].ended && task_res.resInfo.IsOk)
                                            {
                                                // Records the first failure; later ones do not
                                                // replace it.
                                                task_res.resInfo = msg.resInfo;
                                                if (!task_res.resInfo.IsOk)
                                                {
                                                    foreach (ListItem it in items)
                                                    {
                                                        // Asks every download, ended or not, to cancel.
                                                        it.progress.CancelRequest();
                                                    }
                                                }
                                            }
                                        }
                                        // Counted after every End message, so the loop ends after
                                        // the last one.
                                        int cntEnd = 0;
                                        foreach (ListItem it in items)
                                        {
                                            if (it.ended)
                                            {
                                                cntEnd++;
                                            }
                                        }
                                        if (cntEnd == items.Count)
                                        {
                                            go = false;
                                        }

                                    }
                                    break;
                                case QueueItem.Op.Progress:
                                    {
                                        // No progress is reported once the run has failed or been
                                        // cancelled.
                                        if (task_res.resInfo.IsOk && progress != null)
                                        {
                                            float acu = 0;
                                            long acu_current = 0;
                                            long acu_total = 0;
                                            int op = 0;

                                            foreach (ListItem it in items)
                                            {
                                                acu += it.progress.Get();

                                                // The operation of the last item is the one
                                                // reported; current and total are summed over all
                                                // items.
                                                op = it.progress.GetOperation(out long current, out long total);
                                                acu_current += current;
                                                acu_total += total;

                                            }
                                            // For example with 2 files, one done and one at 0.4:
                                            // scale is 0.45, so (1 + 0.4) * 0.45 + 0.10 = 0.73.
                                            acu *= scale;
                                            acu += 0.10f;

                                            // The overall progress is updated only when it moves
                                            // by more than 1%. That limits how often the UI
                                            // refreshes.
                                            if (Math.Abs(progress.Get() - acu) > 0.01f)
                                            {
                                                progress.setOperation(op, acu_current, acu_total);

                                                progress.@set(acu);
                                            }
                                        }
                                    }
                                    break;
                                case QueueItem.Op.UserCancel:
                                    {

                                        if (task_res.resInfo.IsOk)
                                        {
                                            // The cancel is recorded only if no failure was
                                            // recorded first.
                                            task_res.resInfo = new ResultInfo(Result.Aborted);

                                            foreach (ListItem it in items)
                                            {
                                                it.progress.CancelRequest();
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }

                // Ends the progress and records the final result for DoAsync to return.
                doAnswer(task_res.resInfo);
                return task_res;
            }

            /// <summary>
            /// A message from callbacks to the loop; indx stays -1 for UserCancel, which concerns
            /// no item.
            /// </summary>
            private class QueueItem
            {
                public enum Op
                {
                    Progress,
                    UserCancel,
                    End
                };
                public Op op;
                public ResultInfo resInfo;
                public int indx = -1;
            }

            /// <summary>
            /// One file being downloaded: its item, whether its download has ended, and its own
            /// progress.
            /// </summary>
            private class ListItem
            {
                public ItemInfo file;
                public bool ended;
                public ProgressAsync progress;
            }

        }
        #endregion

        /// <summary>
        /// Runs the whole sync on a thread-pool task because the queue loop blocks on Take. Without
        /// an answer callback nothing runs at all. The answer is called on the completing thread.
        /// </summary>
        public static void RequestDownloadFilesMAO(ralveto.Project project, Action<ralveto.Project, ResultInfo> answer, Action<ralveto.Project, string, string, ItemInfo, VersionInfo, ResultInfo, Action<bool?>> requestSkip = null, ProgressAsyncInterface progress = null)
        {
            if (answer == null)
            {
                return;
            }

            Task.Run(() =>
            {
                // Starts on this pool thread; after each await the method continues on whatever
                // thread completed the awaited task.
                Task<TaskDownloadFilesMAO.Res> res = new TaskDownloadFilesMAO().DoAsync(project, requestSkip, progress);
                // Runs once the run's task ends, whether it finished or faulted.
                res.ContinueWith(t =>
                {
                    try
                    {
                        // A faulted task rethrows here; it is logged and answered with its error.
                        TaskDownloadFilesMAO.Res taskRes = t.Result;
                        answer(taskRes.project, taskRes.resInfo);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                        // An exception thrown by answer itself is only logged, since the task is
                        // then not faulted.
                        if (t.IsFaulted) answer(project, RevisionControl.ProcessAsyncExceptonInfo(t.Exception.GetBaseException()));
                    }
                });
            });
        }
        #endregion
    }
}
