using System;
using System.IO;
using System.Threading;
using LitJson;
using ralveto;
using vim;
using amazon.lib.WebStorage;
using User = amazon.lib.WebStorage.User;

namespace amazon.lib
{
	/// <summary>
	/// Sign-in steps after the first (two-factor, sign-out), the session journal, and opening
	/// local copies of projects.
	/// </summary>
	public static partial class RevisionControl
	{
		static string buildNumber, buildHash;

		/// <summary>Build of the running program: this library's own unless the program sets its own (the viewer does).</summary>
		public static string BuildNumber { get { return buildNumber ?? Evvirel.Revision.revisionN; } set { buildNumber = value; } }

		/// <summary>Source revision hash of the running program's build, when the program sets it; else null.</summary>
		public static string BuildHash { get { return buildHash; } set { buildHash = value; } }

		internal static long ConvertToUnixTimestamp(DateTime date)
		{
			return (long)(date.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		/// <summary>
		/// The result of an error of the file system (or similar) during a job: logs it, keeps its
		/// message in ErrorMessage (format and args when given) and, with closeProject, disposes the
		/// project.
		/// </summary>
		internal static ResultInfo ProcessExceptionInfo(Exception e, Project project, bool closeProject, Result res, string format = null, params object[] args)
		{
			ErrorMessage = format == null ? e.Message : string.Format(format, args);
			Log.Write("{0} : {1}", res, e);
			if (closeProject && project != null)
				project.Dispose();
			return new ResultInfo(res, ErrorMessage, e);
		}

		internal static Result ProcessException(Exception e, Project project, bool closeProject, Result res, string format = null, params object[] args)
		{
			return ProcessExceptionInfo(e, project, closeProject, res, format, args).res;
		}

		/// <summary>Notes in the session journal that user started action (on project name).</summary>
		internal static void Start(string user, string action, string name = null)
		{
			AddLogEntry(user, name == null ? action : action + " " + name);
		}

		/// <summary>Starts an operation of this cloud user: PutProject4 takes its author from it.</summary>
		internal static void Start(User user, string action, string name = null)
		{
			CurrentUser = user;
			Start(user != null ? user.Name : "Not logged in", action, name);
		}

		internal static void AddLogEntry(string user, string action)
		{
			var entry = new LogJournalEntry { user = user, nick = user, action = action };
			lock (logJournalLock)
				logJournal.Add(entry);
			Log.Write("journal : {0}", entry);
		}

		/// <summary>
		/// Ends the background work of the cloud client (connection checks) before the app quits.
		/// </summary>
		public static void Terminate()
		{
			Web.CheckConnectUpdateStop();
			WebStorage.ClientFactory.SyncCanceled = true;
		}

		/// <summary>Sends one usage event (key, value) of the app.</summary>
		public static ResultInfo SendStats(string key, string value)
		{
			var items = new JsonData();
			var item = new JsonData();
			item["id"] = key;
			item["value"] = value;
			items.Add(item);
			return Try(() => Web.Stats.TrackEvent(items), "SendStats", 1);
		}

		/// <summary>Makes viewpoint id the home viewpoint of the project on the server.</summary>
		internal static ResultInfo changeHomeViewpoint(ProjectReference projectReference, string id)
		{
			ResultInfo res;
			Web.Request(Web.Methods.projectEdit, out res, Web.PROJECT_ID_TAG, projectReference.BucketName, "viewpoint", id);
			if (res.IsOk)
				BelbevikProject.ClearProjectInfoCache();
			return res;
		}

		public static ResultInfo GetProjectInfo(ProjectReference reference, out BelbevikProjectInfo info)
		{
			return BelbevikProject.GetHeader(reference, out info);
		}

		/// <summary>
		/// The local copy of a project (a cloud one as BelbevikProject), or null when it cannot be
		/// opened.
		/// </summary>
		public static Project TryOpenProject(ProjectReference reference, bool readOnly)
		{
			try
			{
				return OpenProject(reference, readOnly);
			}
			catch (Exception e)
			{
				Log.Write("TryOpenProject {0} : {1}", reference.FilePath, e.Message);
				return null;
			}
		}

		public static Project OpenProject(ProjectReference reference, bool readOnly = false)
		{
			var path = string.IsNullOrEmpty(reference.FilePath) ? ProjectReference.MakeFilePath(reference.BucketName) : reference.FilePath;
			if (reference.IsCloudProject())
				return BelbevikProject.Open(path, reference.BucketName, readOnly);
			return Project.Open(path, null, readOnly);
		}

		/// <summary>Removes the local copy of a project (its folder), keeping nothing of it.</summary>
		public static void DeleteCaches(ProjectReference reference)
		{
			var dir = string.IsNullOrEmpty(reference.FilePath) ? ProjectReference.MakeProjectDir(reference.BucketName) : Path.Combine(Path.GetDirectoryName(reference.FilePath), reference.FolderName);
			try
			{
				if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
					Directory.Delete(dir, true);
			}
			catch (Exception e)
			{
				Log.Write("DeleteCaches {0} : {1}", dir, e.Message);
			}
		}

		// ------------------- sign-in steps -------------------

		/// <summary>
		/// Signs in like RequestLogin; a user with two-factor sign-in is answered TwoFactorRequired with the
		/// key and method of the code that was sent (and no ticket yet): Request2fa finishes with the code.
		/// </summary>
		public static void RequestLogin2fa(string userName, char[] password, ServerNode region, bool rememberMy, Action<ServerNode, string, string, ResultInfo> answer)
		{
			if (Web.ShareOnlineMirror == true && sharedOnlineLogin2faDelegate != null)
			{
				sharedOnlineLogin2faDelegate(userName, password, region, rememberMy, answer);
				return;
			}
			ThreadPool.QueueUserWorkItem(_ =>
			{
				string key = null, method = null;
				var region2 = region;
				userName = (userName ?? "").ToLowerInvariant();
				Start(userName, "login");
				ResultInfo resInfo = Try(() =>
				{
					ResultInfo rr;
					var data = Web.Request(Web.Methods.userLogin, out rr, "email", userName, "password", new string(password), "region", region2 == null ? "" : region2.id);
					if (!rr.IsOk)
						return rr;
					JsonData twoFactor;
					if (data.TryGetValue("twoFactor", out twoFactor))
					{
						twoFactor.TryGetValue("key", out key);
						twoFactor.TryGetValue("method", out method);
						return new ResultInfo(Result.TwoFactorRequired);
					}
					var ticket = Web.TicketFromLogin(userName, data, ref region2, out rr);
					return ticket == null && rr.IsOk ? new ResultInfo(Result.INCORRECT_AUTH) : rr;
				}, "Login2fa", 1);
				MainThreadActions.Add(() =>
				{
					if (resInfo.IsOk && key == null)
					{
						InvokeOnCurrentUserLogin();
						RequestUpdateUserCapsInfo();
					}
					answer(region2, key, method, resInfo);
				});
			});
		}

		/// <summary>Finishes a two-factor sign-in with the code the user got.</summary>
		public static void Request2fa(string userName, ServerNode region, bool rememberMy, string key, string code, string method, Action<ResultInfo> answer)
		{
			if (Web.ShareOnlineMirror == true && sharedOnline2faDelegate != null)
			{
				sharedOnline2faDelegate(userName, region, rememberMy, key, code, method, answer);
				return;
			}
			ThreadPool.QueueUserWorkItem(_ =>
			{
				var region2 = region;
				userName = (userName ?? "").ToLowerInvariant();
				ResultInfo resInfo = Try(() =>
				{
					ResultInfo rr;
					var data = Web.Request(Web.Methods.userLogin2fa, out rr, "key", key, "code", code, "method", method ?? "");
					if (!rr.IsOk)
						return rr;
					Web.TicketFromLogin(userName, data, ref region2, out rr);
					return rr;
				}, "Login2fa", 1);
				MainThreadActions.Add(() =>
				{
					if (resInfo.IsOk)
					{
						InvokeOnCurrentUserLogin();
						RequestUpdateUserCapsInfo();
					}
					answer(resInfo);
				});
			});
		}

		/// <summary>Asks for a one-time code (sent by method) for this user: answer gets its key.</summary>
		public static void Request2faOneTime(string userName, char[] password, string method, Action<string, ResultInfo> answer)
		{
			RequestLogin2fa(userName, password, null, false, (region, key, m, res) =>
				answer(key, res.res == Result.TwoFactorRequired ? ResultInfo.Ok : res.IsOk ? new ResultInfo(Result.NO_AUTH_DATA, "signed in without a code") : res));
		}

		/// <summary>Sends the code of a two-factor sign-in again.</summary>
		public static void Request2faResend(string key, Action<ResultInfo> answer)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				var res = Try(() =>
				{
					ResultInfo rr;
					Web.Request(Web.Methods.userLogin2faResend, out rr, "key", key);
					return rr;
				}, "Login2faResend", 1);
				MainThreadActions.Add(() => answer(res));
			});
		}

		/// <summary>Signs out: the server forgets the ticket, and the current user is cleared.</summary>
		public static void RequestLogout(Action<ResultInfo> answer)
		{
			if (Web.ShareOnlineMirror == true && sharedOnlineLogoutDelegate != null)
			{
				sharedOnlineLogoutDelegate(answer);
				return;
			}
			ThreadPool.QueueUserWorkItem(_ =>
			{
				var res = ResultInfo.Ok;
				if (UserInfo.CurrentUser != null)
				{
					res = Try(() =>
					{
						ResultInfo rr;
						Web.Request(Web.Methods.userLogout, out rr);
						return rr;
					}, "Logout", 1);
				}
				MainThreadActions.Add(() =>
				{
					UserInfo.CurrentUser = null;
					InvokeOnCurrentUserLogout(false);
					if (answer != null)
						answer(res);
				});
			});
		}
	}
}
