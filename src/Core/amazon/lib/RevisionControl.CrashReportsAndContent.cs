/*
 * Handles crash-report feedback, on-demand download of project content, revision listing, IFC
 * export and misc-file downloads for the static RevisionControl class. Crash reports go to the web
 * service, and each id that comes back is kept in a local request file. CheckCrashreportAnswer
 * later asks the server about those ids and trims the file down to the ones still pending. The
 * content methods first check whether every needed file is already on disk. Only when something is
 * missing do they build a download list with a byte total and hand it to
 * BelbevikProject.RequestContent, which reports progress and delivers its answer through
 * vim.MainThreadActions. ExportToIFC takes a service lock on the project folder before sending the
 * export request, and every path that answers the caller also releases that lock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Threading;
using System.Globalization;
using vim;
using amazon.lib.WebStorage;
using LitJson;
using DorviLin;
using RPCProgressInterface = ralveto.ProgressAsyncInterface;
using ralveto;
using ralveto.db;
using Newtonsoft.Json.Linq;
using amazon.lib.Notifier;

namespace amazon.lib
{
    public static partial class RevisionControl
    {

        #region Crash reporting
        /// <summary>
        /// Shared instance through which callers reach the per-session crash-report settings; the
        /// request-file helpers below are static and don't use it.
        /// </summary>
        static public CrashInfo crashInfo = new CrashInfo();
        public class CrashInfo
        {
            public bool SendEditorLog { get; set; }
            public DateTime? lastReportSendTime;

            public int lastSendedEditorPos;
            public int lastSendedJournalLine;

            /// <summary>
            /// Serializes AddCrashreportRequest calls, so two reports finishing at once can't each
            /// read the old id list and then overwrite each other's addition.
            /// </summary>
            static object crashreportRequestLock = new object();

            #region CrashreportAnswer
            /// <summary>
            /// The request file sits in the machine-wide application data folder under a subfolder
            /// named after HostApp.AppName. It holds a JSON object whose "ids" array lists crash
            /// reports still waiting for feedback.
            /// </summary>
            static public string GetCrashReportReqFileName()
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return System.IO.Path.Combine(System.IO.Path.Combine(localAppData, HostApp.AppName), "crash_req.txt");
            }
            /// <summary>
            /// Returns null when nothing could be checked: an enterprise host, no request file,
            /// unparsable JSON, no "ids" member or a failed server request. It returns an empty
            /// string for an empty file. Otherwise it returns the feedback texts, one per line,
            /// which is also empty when no report has feedback yet.
            /// </summary>
            static public string CheckCrashreportAnswer()
            {
                // Enterprise hosts skip the feedback check and never touch the request file or the
                // server.
                if (HostApp.IsEnterprise) return null;
                string answer = null;
                Try(() =>
                {
                    string filePath = GetCrashReportReqFileName();
                    if (!File.Exists(filePath)) return Result.Ok;
                    JsonData ids, details = null;
                    using (StreamReader sr = new StreamReader(filePath))
                    {
                        string readtext = sr.ReadToEnd();
                        // An empty file yields "" rather than null, so callers can tell "file
                        // present but empty" apart from "nothing to check".
                        if (readtext.Length == 0)
                        {
                            answer = "";
                            return Result.Ok;
                        }
                        JsonData JData;
                        try
                        {
                            JData = JsonMapper.ToObject(readtext);
                        }
                        catch (Exception exc)
                        {
                            // Bad JSON is only logged. The file is left as it is, so the check
                            // finds the same broken content again on the next call.
                            Log.Write("CheckCrashreportAnswer : " + exc.Message);
                            return Result.Ok;
                        }
                        if (JData.TryGetValue("ids", out ids))
                        {
                            Result res;
                            // The whole id array goes to the server in one batch call, and every
                            // returned detail is then sorted into answered, expired or still
                            // pending.
                            details = Web.Request(Web.Methods.statisticsCrashFeedbackBatch,
                                out res,
                                "ids", ids.ToJson()
                                );
                            // A failed request returns before the file is touched, so every id
                            // stays on record for a later retry and the method answers null.
                            if (res != Result.Ok) return res;
                        }
                        else return Result.Ok;
                    }
                    JsonData remainingIds = new JsonData();
                    StringBuilder feedbackBuilder = new StringBuilder();
                    foreach (JsonData detail in details)
                    {
                        string feedback;
                        // A detail with no feedback, or an empty one, is still pending and may
                        // keep its id, unless the age check below drops it.
                        if (!detail.TryGetValue("feedback", out feedback) || string.IsNullOrEmpty(feedback))
                        {
                            string created;
                            DateTime dt;
                            if (detail.TryGetValue("created", out created) && DateTime.TryParse(created, out dt))
                            {
                                // Reports created more than 14 days ago are dropped without
                                // feedback. For example, a report created 20 days ago is skipped
                                // here, so its id is not carried over into the rewritten file.
                                if ((DateTime.UtcNow - dt).TotalDays > 14) continue;
                            }
                            JsonData id;
                            // Only ids that exist and are still under the age limit survive, so
                            // answered and expired reports leave the file once it is rewritten.
                            if (detail.TryGetValue("id", out id)) remainingIds.Add((int)id);
                        }
                        else feedbackBuilder.AppendLine(feedback);
                    }
                    // The file is rewritten only when its contents change: the kept count differs
                    // from the sent count, or nothing was kept. For example, 3 ids sent, 1
                    // answered, 1 expired and 1 pending leaves 1 id in the file and 1 feedback
                    // line in the answer.
                    if (!remainingIds.IsArray || ids.Count != remainingIds.Count || remainingIds.Count == 0)
                    {
                        try
                        {
                            JsonData data = new JsonData();
                            // With no id kept, data has no "ids" member. Its JSON text is written
                            // in place of the list, and the file is deleted only when that text
                            // comes out empty.
                            if (remainingIds.IsArray && remainingIds.Count > 0)
                                data["ids"] = remainingIds;
                            string newData = data.ToJson();
                            if (newData.Length > 0)
                            using (StreamWriter sw = new StreamWriter(filePath))
                            {
                                sw.Write(newData);
                                sw.Close();
                            }
                            else if (File.Exists(filePath)) File.Delete(filePath);
                        }
                        catch { }
                    }
                    answer = feedbackBuilder.ToString();
                    return Result.Ok;
                }, "CheckCrashreportAnswer");
                return answer;
            }

            /// <summary>
            /// Appends one server-issued report id to the request file, creating the file if it
            /// doesn't exist. Ids that don't parse as Int32 are not added, but the file is still
            /// rewritten with the ids it already held.
            /// </summary>
            static private void AddCrashreportRequest(string sID)
            {
                lock (crashreportRequestLock)
                {
                    JsonData JData;
                    JsonData ids = null;
                    string filePath = GetCrashReportReqFileName();
                    if (File.Exists(filePath))
                    using (StreamReader sr = new StreamReader(filePath))
                    {
                        string readtext = sr.ReadToEnd();
                        // Existing file content is parsed without a try block here. A parse error
                        // propagates out of the lock to the caller, which in ErrorReport is the
                        // web completion callback.
                        JData = JsonMapper.ToObject(readtext);
                        JData.TryGetValue("ids", out ids);
                    }
                    else JData = new JsonData();
                    if (ids == null) ids = new JsonData();
                    int id;
                    if (Int32.TryParse(sID, out id)) ids.Add(id);
                    try
                    {
                        using (StreamWriter sw = new StreamWriter(filePath))
                        {
                            // The whole object is written back with the updated array, so members
                            // other than "ids" that were read from the file are kept.
                            JData["ids"] = ids;
                            sw.Write(JData.ToJson());
                            sw.Close();
                        }
                    }
                    catch { }
                }
            }

            #endregion CrashreportAnswer

            #region CrashreportError
            /// <summary>
            /// Sends a report with the subject, the current session id when there is one, the dump
            /// text as body, and a fixed text in the "log" field. It returns Ok as soon as the
            /// asynchronous request is queued, not once the server accepts it.
            /// </summary>
            static public ResultInfo ErrorReport(string subject, string body)
            {
                // The static ErrorMessage is saved on entry and restored before returning, so
                // sending a report leaves the last error message unchanged for callers.
                string lastErrorMessage = ErrorMessage;
                ResultInfo result;
                try
                {
                    List<string> items = new List<string>();
                    items.Add("subject");
                    items.Add(subject);
                    // The session id pair is added only when a session exists, so the argument
                    // list stays in name/value pairs either way.
                    if (!string.IsNullOrEmpty(v2.RevisionControl.SessionId))
                    {
                        items.Add("session_id");
                        items.Add(v2.RevisionControl.SessionId);
                    }
                    items.Add("dump");
                    items.Add(body);
                    items.Add("log");
                    items.Add("empty string");
                    Web.RequestAsync(
                        Web.Methods.errorReport,
                        (resInfo, jData, CompletedSynchronously) =>
                        {
                            string ids;
                            // When the server answers with an id, that id goes into the request
                            // file, so later CheckCrashreportAnswer calls can fetch feedback for
                            // this report.
                            if (jData != null && jData.TryGetValue("id", out ids))
                            {
                                AddCrashreportRequest(ids);
                            }
                        },
                        items.ToArray()
                        );
                    result = ResultInfo.Ok;
                }
                catch (Exception exc)
                {
                    // Only an exception thrown while the request is being queued shows up here;
                    // errors that happen later in the asynchronous request never reach this
                    // result.
                    result = new ResultInfo(Result.fail, exc.Message);
                }
                ErrorMessage = lastErrorMessage;
                return result;
            }

            #endregion CrashreportError
        }

        #endregion Crash reporting

        public class UserCancelException : Exception
        {
        }

        /// <summary>
        /// Meant to wrap a scope in a using block, so that ScoreCounter is reset when the scope
        /// ends, however it ends.
        /// </summary>
        private class ResetScoreCounter : IDisposable
        {
            public void Dispose()
            {
                ScoreCounter.Reset();
            }
        }

        private class RequestCheckState
        {
            public UserInfo user;
        }

        public class UserDataInfo
        {
            public string email;
            public string firstname;
            public string lastname;
            public string avatar;
            public bool receiveemails;
            public bool is_employee;
            public bool pending;
            public string twoFactorMethod;

            /// <summary>
            /// Fills the fields from a server JSON object. A missing key leaves its field as it
            /// was. pending is set true only when role equals "pending" and is never cleared here,
            /// so reusing an instance can keep an old pending flag.
            /// </summary>
            public void set(JsonData data)
            {
                data.TryGetValue("email", out email);
                data.TryGetValue("firstname", out firstname);
                data.TryGetValue("lastname", out lastname);
                data.TryGetValue("avatar", out avatar);
                data.TryGetValue("receiveemails", out receiveemails);
                data.TryGetValue("is_employee", out is_employee);
                string role;
                data.TryGetValue("role", out role);
                if ("pending".Equals(role)) pending = true;
                data.TryGetValue("twoFactorMethod", out twoFactorMethod);
            }
        }

        private static HashSet<string> sendedMessages = new HashSet<string>();
        static public string ErrorMessage = string.Empty;
        static private string stackTrace = string.Empty;

        #region userJson
        static private object requestUpdateUserCapsInfoLock = new object();
        static private object requestCheckTicketLock = new object();
        static private string[] userEditFields = new string[] { "firstname", "lastname", "email", "password", "receiveemails" };
        #endregion InterEvents

        #region LogJournal

        internal static List<LogJournalEntry> logJournal = new List<LogJournalEntry>();
        internal static object logJournalLock = new object();

        #endregion LogJournal

        #region Prj4 content
        /// <summary>
        /// Makes sure the viewer scene files are local, downloading whatever is missing. answer
        /// runs at once on the calling thread when nothing is needed or the request fails early,
        /// and through vim.MainThreadActions after a download. A null answer makes the call do
        /// nothing.
        /// </summary>
        public static void Prj4_RequestViewerScene(Project prj, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if (answer == null) return;
            if (!prj.Prj4_IsExistViewerScene())
            {
                answer(new ResultInfo(Result.fail, "viewer scene not exist"));
                return;
            }
            // Slots 0 to 6 hold the content types whose numeric values are 0 to 6, and slot 7
            // holds viewer_extra. Any slot can be null when the project lacks that content.
            Project.IContent[] contents = new Project.IContent[8];
            for (int i = 0; i < 7; i++)
            {
                contents[i] = prj.GetContent((ContentType)i, null);
            }
            contents[7] = prj.GetContent(ContentType.viewer_extra, null);

            // Slot 5 is kept only on the PC and IPad runtimes and slot 6 only on PC and Android.
            // Elsewhere the slot is cleared, so those files are neither checked nor downloaded.
            bool loadTexturesA = vim.HostApp.runtime == vim.HostApp.Runtime.PC || vim.HostApp.runtime == vim.HostApp.Runtime.IPad;
            bool loadTexturesB = vim.HostApp.runtime == vim.HostApp.Runtime.PC || vim.HostApp.runtime == vim.HostApp.Runtime.Android;
            if (loadTexturesA)
            {
                if (contents[5] == null) loadTexturesA = false;
            }
            else contents[5] = null;
            if (loadTexturesB)
            {
                if (contents[6] == null) loadTexturesB = false;
            }
            else contents[6] = null;

            bool allExist = true;
            foreach (var content in contents)
            {
                if (content == null) continue;
                int count = content.Pathes();
                for (int i = 0; i < count; i++)
                {
                    // A path counts as missing only when it is absent locally and not marked
                    // empty. Empty entries have nothing to fetch, so they never force a download.
                    if (!content.IsLocalExistByIndex(i, null) && !content.IsEmpty(i))
                    {
                        allExist = false;
                        break;
                    }
                }
                if (!allExist) break;
            }
            // Already complete: the caller gets Ok synchronously, and ScoreCounter is not
            // initialized.
            if (allExist)
            {
                answer(ResultInfo.Ok);
                return;
            }

            var belbevikProject = prj as BelbevikProject;
            if (belbevikProject != null)
            {
                List<Project.RequestContentItem> items = new List<Project.RequestContentItem>();
                long total_size = 0;
                foreach (var content in contents)
                {
                    if (content == null) continue;
                    int count = content.Pathes();
                    for (int i = 0; i < count; i++)
                    {
                        // Entries that are empty or have no local path are skipped, so they add
                        // nothing to the download list or to the byte total.
                        if (content.IsEmpty(i) || string.IsNullOrEmpty(content.FullLocalPathByIndex(i, null))) continue;
                        var item = new Project.RequestContentItem()
                        {
                            cloudPath = content.CloudPathByIndex(i),
                            localPath = content.FullLocalPathByIndex(i, null),
                            location = content.GetLocation(i),
                            content = content
                        };
                        if (item.location.cloud_size == 0)
                            Log.Write("Achtung!! {0} : cloud_size is 0 [{1}]", content, content.LocalPathByIndex(i, null));
                        // The compressed cloud size is used for progress when known, and the plain
                        // size otherwise. For example, cloud_size 0 with size 500 adds 500 to
                        // total_size.
                        total_size += item.location.cloud_size != 0 ? item.location.cloud_size : item.location.size;
                        items.Add(item);
                    }
                }
                // ScoreCounter is initialized with the same byte total the progress reports use,
                // before the download starts.
                ScoreCounter.Init(total_size, SyncOperation.Update);
                // Forwards the download's progress to the caller's progress object. It reports
                // current against total_size computed here, not against the total held by prs.
                ProgressAsync progressUpdate = new ProgressAsync(prs =>
                {
                    if (progress != null)
                    {
                        long current, total;
                        prs.GetOperation(out current, out total);
                        string message;
                        float value = prs.Get(out message);
                        progress.setOperation(0, current, total_size);
                        progress.set(value, message);
                    }
                }, false);
                if (progress != null)
                {
                    // Cancelling the caller's progress is passed on to the internal progress
                    // object that the download watches.
                    progress.AddCancelRequestListener(() => progressUpdate.CancelRequest());
                }
                progressUpdate.setOperation(2, 0, total_size);
                belbevikProject.RequestContent(items, res =>
                {
                    // The result is moved onto the main thread, because RequestContent may
                    // complete on a worker thread.
                    vim.MainThreadActions.Add(() => answer(res));
                }, progressUpdate, numAttemps, priority, null);
                return;
            }
            // Only BelbevikProject can fetch content, so any other project type fails here without
            // a message.
            answer(new ResultInfo(Result.fail));
        }

        /// <summary>
        /// Returns the last path index when the content has an odd number of paths, and -1 for null
        /// content or an even count. For example, 3 paths give index 2 and 4 paths give -1.
        /// </summary>
        public static int GetViewerPropsDBIndex(Project.IContent content)
        {
            if (content == null || content.Pathes() % 2 == 0) return -1;
            return content.Pathes() - 1;
        }

        /// <summary>
        /// Downloads only the property file that GetViewerPropsDBIndex selects. When no such index
        /// exists, the method answers Ok without fetching anything.
        /// </summary>
        public static void Prj4_RequestViewerScenePropsViewer(Project prj, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if (answer == null) return;
            if (!prj.Prj4_IsExistViewerScene())
            {
                answer(new ResultInfo(Result.fail, "viewer scene not exist"));
                return;
            }
            Project.IContent content = prj.GetContent(ContentType.property, null);
            if (content == null)
            {
                answer(new ResultInfo(Result.fail, "viewer scene property not exist"));
                return;
            }
            int index = GetViewerPropsDBIndex(content);
            if (index < 0)
            {
                answer(ResultInfo.Ok);
                return;
            }
            // The path produced by the index request is dropped, and only the result reaches
            // answer.
            Prj4_RequestContentByIndex(content, index, (res, path) => answer(res), progress, numAttemps, priority);
        }

        public static void Prj4_RequestEditorCad(Project.Cad cad, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            Prj4_RequestEditorCad(cad, 0, answer, progress, numAttemps, priority, false);
        }

        /// <summary>
        /// Runs the editor CAD request in size-only mode against a throwaway progress object, then
        /// reads the total that the request stored in it. When every file is already local, no
        /// operation is set, so the result is whatever a fresh ProgressAsyncBase reports.
        /// </summary>
        public static long Prj4_GetEditorCadSize(Project.Cad cad)
        {
            ProgressAsyncBase sizeProgress = new ProgressAsyncBase(null, true);
            Prj4_RequestEditorCad(cad, 0, res => { }, sizeProgress, -1, 1, true);
            long current, total;
            sizeProgress.GetOperation(out current, out total);
            return total;
        }

        /// <summary>
        /// Unlike the viewer request, this one answers already_exist rather than Ok when every file
        /// is local, so callers must treat both as success. timeout is passed unchanged to
        /// RequestContent.
        /// </summary>
        public static void Prj4_RequestEditorCad(Project.Cad cad, int timeout, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, bool onlyComputeSize = false)
        {
            Project.Content[] contents = new Project.Content[] { cad.property, cad.user_property, cad.body };
            bool allExist = true;
            foreach (var content in contents)
            {
                // Contents without a server location are skipped both in the existence check and
                // when the list is built, so they can never trigger a download.
                if (content == null || content.responce.location == null) continue;
                int count = content.Pathes();
                for (int i = 0; i < count; i++)
                {
                    if (!content.IsLocalExistByIndex(i, null) && !content.IsEmpty(i))
                    {
                        allExist = false;
                        break;
                    }
                }
                if (!allExist) break;
            }
            if (allExist)
            {
                answer(new ResultInfo(Result.already_exist));
                return;
            }
            if (!onlyComputeSize) Log.Write("some content files doesn't exist, try to download...");

            var belbevikProject = cad.project as BelbevikProject;
            if (belbevikProject != null)
            {
                List<Project.RequestContentItem> items = new List<Project.RequestContentItem>();
                long total_size = 0;
                foreach (var content in contents)
                {
                    if (content == null || content.responce.location == null) continue;
                    int count = content.Pathes();
                    for (int i = 0; i < count; i++)
                    {
                        if (content.IsEmpty(i) || string.IsNullOrEmpty(content.FullLocalPathByIndex(i, null))) continue;
                        var item = new Project.RequestContentItem()
                        {
                            cloudPath = content.CloudPathByIndex(i),
                            localPath = content.FullLocalPathByIndex(i, null),
                            location = content.GetLocation(i),
                            content = content
                        };
                        // The zero-size warning is logged only when bit value 2 of cloud_flags is
                        // set, and never in size-only mode.
                        if (item.location.cloud_size == 0 && (item.location.cloud_flags & 2) != 0 && !onlyComputeSize)
                            Log.Write("Achtung!! {0} : cloud_size is 0 [{1}]", content, content.LocalPathByIndex(i, null));
                        total_size += item.location.cloud_size != 0 ? item.location.cloud_size : item.location.size;
                        items.Add(item);
                    }
                }
                // Size-only mode stores the byte total in the caller's progress and stops before
                // any download. Prj4_GetEditorCadSize reads that total back.
                if (onlyComputeSize)
                {
                    if (progress != null) progress.setOperation(2, 0, total_size);
                    answer(new ResultInfo(Result.Ok));
                    return;
                }
                ProgressAsync progressUpdate = new ProgressAsync(prs =>
                {
                    if (progress != null)
                    {
                        long current, total;
                        prs.GetOperation(out current, out total);
                        string message;
                        float value = prs.Get(out message);
                        progress.setOperation(2, current, total_size);
                        progress.set(value, message);
                    }
                }, false);
                // The result is passed through MainThreadActions, so answer runs on the main
                // thread after the download.
                belbevikProject.RequestContent(items, timeout, res =>
                {
                    vim.MainThreadActions.Add(() => answer(res));
                }, progressUpdate, numAttemps, priority, null);
                return;
            }
            answer(new ResultInfo(Result.fail, "Prj4_RequestEditorCad : Belbevik project expected"));
        }
        #endregion Prj4 content

        #region Prj4 revisions
        /// <summary>
        /// Fetches the revision list page by page and returns everything collected. On a failed
        /// page res holds the failure, while the list still holds the revisions from earlier pages.
        /// </summary>
        public static List<Prj4_Revision> Prj4_GetListRevisions(string bucketName, out ResultInfo res)
        {
            if (string.IsNullOrEmpty(bucketName))
            {
                res = new ResultInfo(Result.invalidProj, "Invalid project id");
                return null;
            }
            List<Prj4_Revision> list = new List<Prj4_Revision>();
            res = Try(() =>
            {
                ResultInfo result = ResultInfo.Ok;
                int pagesCount = 0;
                int page = 0;
                do
                {
                    List<db.ProjectRevJson> revisions;
                    // The first call sets pagesCount through ref, and that count then bounds the
                    // loop. If it stays 0, only page 0 is requested.
                    result = BelbevikProject.updateV4_RequestPage<db.ProjectRevJson>(bucketName, Web.Methods.projectGetRevisions, 0, 1000000, page, ref pagesCount, out revisions);
                    if (result.res != Result.Ok) break;
                    if (revisions != null)
                    {
                        foreach (var rev in revisions)
                        {
                            DateTime created = DateTime.MinValue;
                            DateTime parsed;
                            // created is parsed with the invariant culture, so the same server
                            // text gives the same date on any system locale. Text that is missing
                            // or can't be parsed becomes DateTime.MinValue.
                            if (rev.created != null && DateTime.TryParse(rev.created, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                                created = parsed;
                            list.Add(new Prj4_Revision()
                            {
                                number = rev.number,
                                author = rev.author.fullname,
                                created = created,
                                notes = rev.notes,
                                project_version = rev.project_version
                            });
                        }
                    }
                    page++;
                } while (page < pagesCount);
                return result;
            }, "GetListRevisions");
            return list;
        }

        /// <summary>
        /// Runs Prj4_GetListRevisions on a thread-pool thread. By default the result is marshalled
        /// to the main thread, and any exception becomes a fail result with a null list.
        /// </summary>
        public static void Prj4_RequestListRevisions(string bucketName, Action<ResultInfo, List<Prj4_Revision>> answer, bool answerInMainThread = true)
        {
            Action<ResultInfo, List<Prj4_Revision>> ans = (res, list) =>
            {
                // A null answer is checked here, inside the wrapper, so the fetch still runs and
                // its result is simply discarded.
                if (answer == null) return;
                if (answerInMainThread)
                {
                    vim.MainThreadActions.Add(() => answer(res, list));
                    return;
                }
                answer(res, list);
            };
            ThreadPool.QueueUserWorkItem(_state =>
            {
                try
                {
                    ResultInfo res;
                    var list = Prj4_GetListRevisions(bucketName, out res);
                    ans(res, list);
                }
                catch (Exception exc)
                {
                    ans(new ResultInfo(Result.fail, null, exc), null);
                }
            });
        }
        #endregion Prj4 revisions

        /// <summary>
        /// A project with no local storage path passes without any check. Otherwise the bucket
        /// folder under that path must exist, tested through ExternalCheckLocalStorageFolder when
        /// that hook is set and with Directory.Exists when it isn't.
        /// </summary>
        public static ResultInfo CheckLocalStoragePath(Project project)
        {
            if (project == null || project.Params == null) return new ResultInfo(Result.invalidProj);

            string localStoragePath = project.Params.GetLocalStoragePath();
            if (!string.IsNullOrEmpty(localStoragePath)) 
                try
                {
                    // The folder checked is the local storage path combined with bucketName, so
                    // each bucket must have its own subfolder.
                    string path = System.IO.Path.Combine(project.Params.GetLocalStoragePath(),project.Params.bucketName);
                    if (ExternalCheckLocalStorageFolder != null)
                    {
                        if (!ExternalCheckLocalStorageFolder.Invoke(path)) return new ResultInfo(Result.directory_not_found, "Local storage folder not exist");
                    }
                    else if (!Directory.Exists(path)) return new ResultInfo(Result.directory_not_found);
                }
                catch (Exception ex)
                {
                    // Errors such as invalid path characters are logged and reported as a missing
                    // folder, not thrown.
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.directory_not_found);
                }
            return ResultInfo.Ok;
        }

        //IFC
        public static void ExportToIFC(Project project, ArgsExportIFC args_export, Action<ResultInfo> answer, ProgressAsyncInterface progress)
        {
            // The exporter location is read from the current user's registry hive first and from
            // the machine hive second, both under the same key path.
            string path = @"Software\Daltalia LLC\Evvirel4\Service";
            var exporterPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, path, "LocationExportIFC");
            if (string.IsNullOrEmpty(exporterPath)) exporterPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, path, "LocationExportIFC");
            if (string.IsNullOrEmpty(exporterPath))
            {
                answer(new ResultInfo(Result.fail, "Exporter IFC Location not found"));
                return;
            }
            // Waits up to 30 for the service client connection; if it isn't connected by then, the
            // export fails at once.
            if (!ServiceClient.Singleton.WaitConnect(30))
            {
                answer(new ResultInfo(Result.unknow_error, "DorviLin is unavailable"));
                return;
            }
            var projRef = project.GetProjectReference();
            RPCProgressInterface lockProgress = null;
            RPC.Result lockResult = RPC.Result.Ok;
            // Every answer after the lock request goes through here, so the folder lock is
            // released before the caller hears the result.
            Action<ResultInfo> __doAnswer = res =>
            {
                if (lockProgress != null) ServiceClient.Singleton.appMaster.appShare.rpc.unLock(lockProgress);
                answer(res);
            };
            Action __on_lock = () =>
            {
                // Builds the export request from the project reference, the signed-in user and the
                // export arguments. It runs the export only when the lock result is Ok.
                Action<RPCProgressInterface, RPC.Result> _answer = (prs, _res) => {

                    string authorName = null;
                    string authorEMail = null;
                    UserInfo user;
                    if (v2.RevisionControl.GetSelfUserInfo(out user))
                    {
                        authorName = user.userName;
                        // An author with no e-mail gets a fixed default address, so the message
                        // always carries one.
                        authorEMail = string.IsNullOrEmpty(user.userEmail)? "empty@email.com" : user.userEmail;                        
                    }

                    var reqArgs = new MsgArg()
                            {
                                asString = exporterPath,
                                asObject = new MsgIFC()
                                {
                                    bucketName = projRef.BucketName,
                                    localStoragePath = projRef.LocalStoragePath,
                                    filePath = projRef.FilePath,

                                    authorName = authorName,
                                    authorEMail = authorEMail,

                                    domain = args_export.domain,

                                    minDate = args_export.minDate!= null? (SerializableDateTime?)new SerializableDateTime((DateTime)args_export.minDate) : null,
                                    maxDate = args_export.maxDate != null ? (SerializableDateTime?)new SerializableDateTime((DateTime)args_export.maxDate) : null,

                                    Dateby = args_export.date_by,
                                    users = args_export.users,
                                    ifc_path = args_export.ifc_path,
                                    ifc_type = args_export.ifc_type,
                                    visibilityRoot = args_export.visibilityRoot,

                                    timeoutSec = args_export.timeoutSec
                                }
                            };
                    if (_res != RPC.Result.Ok)
                    {
                        ServiceClient.Singleton.appMaster.appShare.rpc.unLock(prs);
                        __doAnswer(new ResultInfo(_res));
                    }
                    else ServiceClient.Singleton.appMaster.appShare.rpc.requestServer(
                         "exportToIfc",
                         reqArgs,
                         (_prs, resp, _res2) =>
                         {
                             _prs.TaskEnded = true;
                             // A reply of "-1" is treated as failure even when the RPC call itself
                             // succeeded.
                             if (_res2 == RPC.Result.Ok && resp.args.asMessage == "-1") _res2 = RPC.Result.Fail;
                             __doAnswer(new ResultInfo(_res2, resp == null ? null : resp.args.asMessage));
                         }
                         , progress, res =>
                         {
                             // Server progress updates are posted to the main thread before they
                             // reach the caller's progress object.
                             vim.MainThreadActions.Add(() =>
                             {
                                 if (progress != null) progress.set(res.progress, res.message);
                             });
                         },
                         30
                         );
                };
                // lockProgress is still null when the lock callback runs before requestLock
                // returns. In that case the cancel check is skipped and the export goes ahead.
                if (lockProgress == null || !lockProgress.isCancelRequest()) _answer(lockProgress, lockResult);
            };

            string folderName;
            // The lock key is the folder taken from the file path, unless the bucket name is set
            // and the file path is empty; then the bucket name itself is the key.
            if (projRef.BucketName == null || projRef.BucketName.Length == 0)
            {
                folderName = ProjectReference.GetFolderName(projRef.FilePath);
            }
            else
            {
                if (projRef.FilePath==null || projRef.FilePath.Length == 0)
                {
                    folderName = projRef.BucketName;
                }
                else
                {
                    folderName = ProjectReference.GetFolderName(projRef.FilePath);
                }
            }
            
            // The export waits for the host database lock on this folder. The callback stores the
            // lock result and then runs __on_lock.
            lockProgress = ServiceClient.Singleton.appMaster.appShare.rpc.requestLock(
                "rpcLockHostDB",
                MsgArg.SerializeToBytes(new MsgArg() { asString = folderName }),
                _res =>
                {
                    lockResult = _res;
                    __on_lock();
                }
                );
             
        }

        #region MiscFilesAPI
        public partial class MiscFilesWeb : vim.MiscFilesAPI.Web
        {
            /// <summary>
            /// Writes a file URL's content or a web download to outputFileName, unpacking it when
            /// its metadata marks it as compressed. An empty URL answers invalid_url synchronously,
            /// while other outcomes are answered on the main thread.
            /// </summary>
            public override void Request_DownloadFile(string url, string outputFileName, Action<Result> answer)
            {
                if (string.IsNullOrEmpty(url))
                {
                    Result res = Result.invalid_url;
                    if (answer != null) answer(res);
                    return;
                }
                bool useTmpDownloadFile = true;

                if (useTmpDownloadFile)
                {
                    try
                    {
                        var uri = new Uri(url);
                        // file URLs are read through the ReadLocalObjectExternal hook, not over
                        // the web. When the hook is null, or the URL can't be parsed, the
                        // exception is caught below and the web download runs instead.
                        if (uri.IsFile)
                        {
                            var info = new ReadLocalObjectResult();
                            using (var stream = ReadLocalObjectExternal(null, url, info))
                            {
                                var res = stream == null ? Result.invalid_url : Result.Ok;
                                if (stream != null)
                                {
                                    try
                                    {
                                        string dir = Path.GetDirectoryName(outputFileName);
                                        // Directory creation is serialized across downloads that
                                        // may target the same folder at the same moment.
                                        lock (dirCreateLock)
                                        {
                                            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                                        }
                                        using (var output = File.Create(outputFileName))
                                        {

                                            // Metadata "compressed" equal to "1" selects
                                            // decompression; any other value copies the bytes
                                            // unchanged.
                                            if (info.metadata != null && amazon.lib.WebStorage.FileInfo.tryGetMetadata(info.metadata, "compressed") == "1")
                                            {
                                                ralveto.Utils.Decompress2Stream(stream, null, output);
                                            }
                                            else
                                                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(stream, output, new byte[8192]);
                                        }
                                    }
                                    catch (Exception exc)
                                    {
                                        Log.Write("Request_DownloadFile : Saving failed : {0}", exc.Message);
                                        res = Result.fail;
                                    }
                                }
                                if (answer != null)
                                {
                                    vim.MainThreadActions.Add(() => answer(res));
                                }

                            }
                            return;
                        }
                    }
                    catch { }
                    // The web download goes to a sibling file with "tmp" appended directly to the
                    // name, for example "a.bin" becomes "a.bintmp". The real output is then only
                    // replaced after a successful download.
                    string outputFileNameTmp = outputFileName + "tmp";
                    Action<ResultInfo, NameValueCollection, bool> ansError = 
                    (res, metadata, CompletedSynchronously) =>
                    {

                        if (res.res == Result.Ok)
                        {
                            try
                            {
                                string dir = Path.GetDirectoryName(outputFileName);
                                lock (dirCreateLock)
                                {
                                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                                }
                                // Compressed downloads are unpacked from the temporary file into
                                // the target, and the temporary file is then deleted, ignoring any
                                // failure to do so.
                                if (metadata != null && amazon.lib.WebStorage.FileInfo.tryGetMetadata(metadata, "compressed") == "1")
                                {
                                    using (var stream = System.IO.File.OpenRead(outputFileNameTmp))
                                    using (var output = System.IO.File.Create(outputFileName))
                                    {
                                        ralveto.Utils.Decompress2Stream(stream, null, output);
                                    }
                                    try
                                    {
                                        System.IO.File.Delete(outputFileNameTmp);
                                    }
                                    catch { }
                                }
                                else
                                {
                                    // Uncompressed downloads delete any old target first, because
                                    // File.Move fails when the destination exists.
                                    if (System.IO.File.Exists(outputFileName)) System.IO.File.Delete(outputFileName);
                                    System.IO.File.Move(outputFileNameTmp, outputFileName);
                                }
                            }
                            catch (Exception exc)
                            {
                                Log.Write("Request_DownloadFile : Saving failed : {0}", exc.Message);
                                // A failure while saving turns a successful download into fail and
                                // carries the exception message.
                                res.res = Result.fail;
                                res.info = exc.Message;
                            }
                        }
                        if (answer != null) MainThreadActions.Add(() => answer(res.res));
                    };
                    Web.DownloadFileTry(
                        url, outputFileNameTmp, ansError);
                    return;
                }
                else
                {
                    System.IO.MemoryStream stream = new System.IO.MemoryStream();
                    var res = Web.downloadStream(url, stream);
                    if (res == Result.Ok)
                    {
                        stream.Position = 0;
                        Log.Write("Request_DownloadFile : writting file {0}", outputFileName);
                        using (FileStream fs = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
                        {
                            if (stream.CanSeek) stream.Seek(0, System.IO.SeekOrigin.Begin);
                            ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(stream, fs, new byte[56636]);
                        }
                    }
                }
            }

            /// <summary>
            /// On A360 hosts only the web connection matters. Other hosts also need a ready
            /// NetworkBaseClient and otherwise report propertyServerDisconnected. Any result other
            /// than Ok logs both states.
            /// </summary>
            public override Result MiscfileOperationEnabled()
            {
                Result res;
                if (HostApp.id == HostApp.Id.A360)
                {
                    res = Web.LastConnected ? Result.Ok : Result.cant_connect;
                }
                else if (!Web.LastConnected) res = Result.cant_connect;
                else if (NetworkBaseClient.Instance == null || !NetworkBaseClient.Instance.IsReady) res = Result.propertyServerDisconnected;
                else res = Result.Ok;
                if (res != Result.Ok)
                {
                    Log.Write("Web.LastConnected : {0}, NetworkBaseClient : {1}", Web.LastConnected, NetworkBaseClient.Instance == null ? "NULL" : NetworkBaseClient.Instance.IsReady.ToString());
                }
                return res;
            }

            /// <summary>
            /// Matches on file name only, ignoring directories, and also requires the type that
            /// Project.GetTypeFromPath derives from the stored name; the first match wins.
            /// </summary>
            static private amazon.lib.WebStorage.MiscFileInfo findKey(Project.FileType t, string name, List<amazon.lib.WebStorage.MiscFileInfo> list)
            {
                name = System.IO.Path.GetFileName(name);
                foreach (var fi in list)
                {
                    if (Project.GetTypeFromPath(fi.name) == t && System.IO.Path.GetFileName(fi.name) == name) return fi;
                }
                return null;
            }

            /// <summary>
            /// Returns the duration and preview of the first entry whose name matches exactly; when
            /// none matches, the outputs are 0 and null.
            /// </summary>
            static private bool getTrackInfo(JsonData data, string name, out int dura, out string preview)
            {
                foreach (JsonData item in data)
                {
                    if (((JsonData)item["name"]).ToString() == name)
                    {
                        dura = (int)item["duration"];
                        preview = (string)item["preview"];
                        return true;
                    }
                }
                dura = 0;
                preview = null;
                return false;
            }
        }
        #endregion MiscFilesAPI

        public class ReadLocalObjectResult {
            public NameValueCollection metadata;
            public System.IO.FileInfo fi;
        }
        /// <summary>
        /// Hook used by Request_DownloadFile for file URLs. It gets null, the URL and a result
        /// object that it can fill with metadata, and returns the stream to copy from.
        /// </summary>
        public static Func<string, string, ReadLocalObjectResult, Stream> ReadLocalObjectExternal = null;
        /// <summary>
        /// Shared by every download so that checking for a directory and creating it happen as one
        /// step.
        /// </summary>
        static private object dirCreateLock = new object();

        #region GetMiscFilesLists
        static List<Project.MiscFileItem> screenshots = new List<ralveto.Project.MiscFileItem>();
        static List<Project.MiscFileItem> tracks = new List<ralveto.Project.MiscFileItem>();
        static List<Project.MiscFileItem> sheets = new List<ralveto.Project.MiscFileItem>();
        static List<Project.MiscFileItem> views = new List<ralveto.Project.MiscFileItem>();

        static private WorkersQueue.Worker[] MiscFilesList_workers = new WorkersQueue.Worker[8];

        #endregion GetMiscFilesLists

        #region ProjectList

        static List<ProjectItem> projectsList = new List<ProjectItem>();

        static WorkersQueue.Worker projectsList_worker = null;
        #endregion ProjectList

    }
}
