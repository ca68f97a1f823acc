/*
 * Starts usage-statistics sessions and reports project sync statistics. StatsSessionStart2 gets a
 * device id through TryReadDeviceId, which uses the global config on PC and Mac and replaceable
 * read and write delegates elsewhere. It then sends a session-start event under sessionStartLock,
 * and on success stores the start timestamp as SessionId. StatsSyncProject later sends transfer
 * figures tagged with that SessionId and ignores any failure.
 */
using System;
using System.Collections.Generic;
using vim;
using GlobalConfig = ralveto.Utils.GlobalConfig;
using SystemInfo = ralveto.Utils.SystemInfo;

namespace amazon.lib.v2
{
    public static partial class RevisionControl
    {
        public static readonly string API_VerV2 = "v2/";

        internal static object sessionStartLock = new object();
        private static DateTime? statStartTime = null;
        private static Func<string> readDeviceIdFunc = null;
        private static Action<string> writeDeviceIdFunc = null;

        /// <summary>
        /// Fixed in UTC on first read, so every session start reports the same time and SessionId
        /// keeps the same value across repeated starts.
        /// </summary>
        public static DateTime StatStartTime
        {
        	get
        	{
                if(!statStartTime.HasValue)
                    statStartTime = DateTime.Now.ToUniversalTime();
        		return statStartTime.Value;
        	}
        	private set { statStartTime = value; }
        }
        
        public static string SessionId { get; private set; }

        public static string  GetDefaultDeviceId()
        {
            return "unknown_device_id";
        }

        /// <summary>
        /// Falls back to GetDefaultDeviceId when no reader is installed. That reader returns a
        /// non-empty constant, so on non-PC, non-Mac runtimes no new id is created by default.
        /// </summary>
        public static Func<string>  ReadDeviceIdFunc 
        {
            get
            {
                return readDeviceIdFunc ?? GetDefaultDeviceId;
            }
            set
            {
                readDeviceIdFunc = value;
            }
        }

        static void writeDeviceIdPlaceHolder(string id)
        { }

        /// <summary>
        /// Falls back to a no-op writer, so a created id is not saved unless a writer is installed.
        /// </summary>
        public static Action<string> WriteDeviceIdFunc 
        {
            get
            {
                return writeDeviceIdFunc ?? writeDeviceIdPlaceHolder;
            }
            set
            {
                writeDeviceIdFunc = value;
            }
        }

        /// <summary>
        /// Any exception is logged rather than thrown. The method then returns null, or an id
        /// created before a failing write. si stays null unless a device-id call fills it.
        /// </summary>
        public static string TryReadDeviceId(out SystemInfo si) 
        {
            string res = null;
            si = null;
            try
            {
                if(HostApp.runtime == HostApp.Runtime.PC ||
                   HostApp.runtime == HostApp.Runtime.Mac)
                {
                    res = GlobalConfig.GetDeviceId(ref si);
                }
                else
                {
                    res = ReadDeviceIdFunc();
                    if(string.IsNullOrEmpty(res))
                    {
                        res = ralveto.Utils.CreateDeviceId(ref si);
                        WriteDeviceIdFunc(res);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception at TryReadDeviceId : {0}", e.Message);
            }
            return res;
        }

        public static Result StatsSessionStart(string t = null)
        {
            return StatsSessionStart2(t).res;
        }

        public
        static ResultInfo StatsSessionStart2(string t=null)
        {
            // Enterprise hosts report nothing and succeed. An API version below 1 fails before any
            // device id is read.
            if (HostApp.IsEnterprise)
            {
                return ResultInfo.Ok;
            }
            if (Web.API_Ver < 1)
            {
                return new ResultInfo(Result.E_API_VERSION, "api ver is less than v2", null);
            } 

            lock (sessionStartLock)
            {
                return amazon.lib.RevisionControl.Try(() => {
                    SystemInfo si;
                    // An empty id is replaced by a freshly created one, which is not written back
                    // here.
                    var device_id = TryReadDeviceId(out si);
                    if(string.IsNullOrEmpty(device_id))
                    {
                        device_id = ralveto.Utils.CreateDeviceId(ref si);
                        Log.Write("empty device_id = {0}", device_id);
                    }

                    var timestamp = amazon.lib.RevisionControl.ConvertToUnixTimestamp(StatStartTime).ToString();

                    var revisionN = Evvirel.Revision.revisionN;
                    string product = null;

                    // Each listed host id maps to its own product name; any other host reports
                    // editor.
                    switch(HostApp.id)
                    {
                      case HostApp.Id.Viewer :   product = "viewer"; break;
                      case HostApp.Id.IssueTrackerStandAlone :   product = "issue_tracker_standalone"; break;
                      case HostApp.Id.IssueTrackerAutoCAD     :   product = "issue_tracker_autocad"; break;
                      case HostApp.Id.IssueTrackerNavisworks  :   product = "issue_tracker_navisworks"; break;
                      case HostApp.Id.IssueTrackerRevit       :   product = "issue_tracker_revit"; break;
                    default :                 product = "editor"; break;
                    }

                    var postParams = new List<string> 
                    {
                        "device_id", device_id,
                        "product", product,
                        "version", revisionN,
                        "timestamp", timestamp
                    };
                    // The trial flag is added only for a non-empty t other than "0": "1" adds
                    // true, and any other value adds false.
                    if(!string.IsNullOrEmpty(t) && t != "0")
                    {
                        postParams.Add("istrial");
                        postParams.Add(t == "1" ? "true" : "false");
                    }
                    
                    // Amplitude statistics

                    ResultInfo resInfo;

                    // The event payload is a list holding one object whose id is Start Session.
                    // Any exception becomes an E_UNEXPECTED result instead of escaping.
                    try {
                        var eventItems = new LitJson.JsonData();
                        var eventData = new LitJson.JsonData();
                        eventData["id"] = "Start Session";
                        eventItems.Add(eventData);
                        resInfo = amazon.lib.Web.Stats.TrackEvent(eventItems);
                    } 
                    catch (Exception e) { 
                        Log.Write("FAILED [Amplitude] Start Session : '{0}'", e.Message);
                        resInfo = new ResultInfo(Result.E_UNEXPECTED, e.Message, null);
                    }
                    // SessionId changes only on success, so a failed start keeps the previous id,
                    // or null if no start has succeeded.
                    if(resInfo.IsSucceeded) SessionId = timestamp;
                    return resInfo;
                }, "StatsSessionStart", 1);
            }
        }

        /// <summary>
        /// Update and DownloadOnly count as download; every other operation counts as upload. Any
        /// failure inside the try, including the score lookup, is swallowed, so reporting never
        /// interrupts a sync.
        /// </summary>
        internal static void StatsSyncProject(SyncOperation op, string projectId, string startTimeStamp)
        {
            var action = (op == SyncOperation.Update 
                          || op == SyncOperation.DownloadOnly) ? "download" : "upload";
            
			try 
			{
				ScoreCounter.ScoreInfo si = ScoreCounter.GetScoreInfo();
				List<string> postParams = new List<string>() {
                    "project_id", projectId,
                    "type", action,
                    "created", startTimeStamp,
					"average_speed", ((int)ScoreCounter.GetAvgSpeed()).ToString(),
					"size", si.transferredBytes.ToString()
				};
                postParams.Add("session_id");
                postParams.Add(SessionId);
                Result res;
				// Sent with a timeout of 2000, and the returned result code is not used.
				Web.Request(Web.Methods.statisticsSyncProject, timeout: 2000, resp: out res, nameValueStringPairs: postParams.ToArray());
			}
			catch
			{}
        }
    }
}
