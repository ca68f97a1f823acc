/*
 * Turns failures from web requests, file I/O and other code into Result or ResultInfo codes, and
 * runs project commit and removal against the server through that mapping. The Try overloads wrap
 * a delegate and retry it with growing delays while a WebRequestWrapException maps to
 * NoConnections; other exceptions go to the same mapping helpers.
 * processUnknownExceptionInfo(Exception) can also build a crash report from the log, the in-memory
 * log journal and optionally the editor log before it maps the exception. Commit and RemoveProject
 * run their server steps inside these helpers, then update project parameters or local caches.
 * Every path writes shared static state such as ErrorMessage and the crash-report bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using LitJson;
using vim;
using amazon.lib.WebStorage;
using User = amazon.lib.WebStorage.User;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
		public static SharedOnlineLoginDelegate sharedOnlineLoginDelegate;
		public static SharedOnlineLogoutDelegate sharedOnlineLogoutDelegate;
		public static SharedOnlineLogin2faDelegate sharedOnlineLogin2faDelegate;
		public static SharedOnline2faDelegate sharedOnline2faDelegate;

		static RequestCheckState requestUpdateUserCapsInfoState = new RequestCheckState();
		static RequestCheckState requestCheckTicketState = new RequestCheckState();

		/// <summary>
		/// These callbacks are public fields, not events, so any code can replace or invoke them,
		/// and a plain assignment drops any handler set earlier.
		/// </summary>
		public static System.Action<ralveto.Project.FileType, List<ralveto.Project.MiscFileItem>> OnMiscFilesListAdded;
		public static System.Action<ralveto.Project.FileType, List<ralveto.Project.MiscFileItem>> OnMiscFilesListDeleted;
		public static System.Action OnSheetsUpdated;
		public static System.Action<Result> OnMiscFilesBelbeVikror;
		public static System.Action<ralveto.Project.MiscFileItem> OnMiscFileItemChanged;
		public static System.Action<vim.SViewPoint> OnViewpointChanged;
		public static System.Action<vim.SViewPoint> OnHomeViewpointIdChanged;

		public static System.Action<List<ProjectItem>> OnProjectsListAdded;
		public static System.Action<List<ProjectItem>> OnProjectsListChanged;
		public static System.Action<List<ProjectItem>> OnProjectsListDeleted;
		public static System.Action<ResultInfo> OnProjectsListBelbeVikror;

		public static string cloudProjectsPath;

		private static bool isInitLastCacheUpdates;
		private static bool isEditorAvailable;
		private static bool isEditorAvailableChecked;

		public static Func<string, bool> ExternalCheckLocalStorageFolder;

		public static string EditorLogPath { get; set; }

		public static string StackTrace { get { return ""; } internal set { stackTrace = value; } }

		/// <summary>
		/// Returns only the code, but it goes through the reporting overload, so it can still log
		/// and send a crash report.
		/// </summary>
		private static Result processUnknownException(Exception e)
		{
			return processUnknownExceptionInfo(e).res;
		}

		/// <summary>
		/// Maps an exception without any reporting. Web request failures go to
		/// processWebRequestWrapExceptionInfo, and msg is ignored on that branch. Out-of-memory
		/// becomes OutOfMemory, and anything else becomes Unexpected, with msg and the exception
		/// attached.
		/// </summary>
		internal static ResultInfo processUnknownExceptionInfo(Exception e, String msg)
		{
			if (e is WebRequestWrapException)
			{
				return processWebRequestWrapExceptionInfo(e as WebRequestWrapException);
			}
			else if (e is OutOfMemoryException)
			{
				return new ResultInfo(Result.OutOfMemory, msg, e);
			}
			return new ResultInfo(Result.Unexpected, msg, e);
		}

		/// <summary>
		/// Reporting overload: decides whether the failure is worth a crash report, builds and
		/// sends one if the throttle allows, logs the exception, and then maps it through the
		/// two-argument overload.
		/// </summary>
		private static ResultInfo processUnknownExceptionInfo(Exception e)
		{
			string msgToSend = null;

			bool sendToServer = true;

			bool markSended = false;

			if (e is WebRequestWrapException be)
			{
				// User cancellations and proxy authentication failures (HTTP 407) are never
				// reported.
				sendToServer = be.Wrap.Error != WebRequestWrapErrorEnum.UserCancel && be.Wrap.ResponseStatusCode != HttpStatusCode.ProxyAuthenticationRequired;
				// A 403 on a URL ending in "_2048x2048" is also kept out of the report.
				if (sendToServer && be.Wrap.ResponseStatusCode == HttpStatusCode.Forbidden && be.Wrap.Url != null && be.Wrap.Url.EndsWith("_2048x2048"))
				{
					sendToServer = false;
				}

				if (sendToServer)
				{
					// A 403 or 404 on a request that carried a Bearer Authorization header is not
					// reported.
					if (be.Wrap.ResponseStatusCode == HttpStatusCode.Forbidden || be.Wrap.ResponseStatusCode == HttpStatusCode.NotFound)
					{
						if (be.Wrap.Metadata != null)
						{
							var auth = be.Wrap.Metadata["Authorization"];
							if (auth != null && auth.StartsWith("Bearer"))
							{
								sendToServer = false;
							}
						}
					}
				}


				// A web error message is reported at most once. If it is already in sendedMessages
				// the report is skipped, and a new message is recorded only after a successful
				// send (markSended), so a failed send lets it be tried again.
				msgToSend = be.Wrap.ErrorMessage;
				if (sendToServer)
				{
					if (sendedMessages.Contains(msgToSend))
						sendToServer = false;
					else
						markSended = true;
				}
			}
			else
				msgToSend = string.Format("{0}", e.Message);

			// StackTrace and ErrorMessage are set whether or not a report goes out.
			StackTrace = e.StackTrace;

			ErrorMessage = msgToSend;
			if (sendToServer)
			{
				var sb = new StringBuilder();
				{
					// Throttle: at most one report every 30 seconds. When no report has been sent
					// yet, HasValue is false and the check stops before diff.Value is read.
					// Example: a failure 20 seconds after the last report sends nothing, but it is
					// still written to the local log further down.
					var diff = DateTime.Now - crashInfo.lastReportSendTime;
					if (!crashInfo.lastReportSendTime.HasValue || diff.Value.TotalSeconds > 30)
					{
						crashInfo.lastReportSendTime = DateTime.Now;

						// Caps the size of both the main log excerpt and the editor log excerpt
						// added to the report.
						int charNumber = 65536;

						var log = new StringBuilder();
						// Collects the log from Log.LineMarker onward. After a successful send the
						// marker moves near the end, so the next report starts with only recent
						// lines.
						Log.FullLog(log, Log.LineMarker);

						sb.AppendFormat("Build No: {0}\n\n", ralveto.Utils.ProductVer);
						sb.AppendFormat("Exception : {0}\n", e.ToString());
						sb.AppendFormat("Log : \n");

						ralveto.ExceptionSubmit.TrimText(log, sb, charNumber);

						sb.AppendFormat("\nScores [{0}]\n\n", ScoreCounter.ToString());

						lock (logJournalLock)
						{
							// Keeps the head and tail of a long journal. Example: with 250
							// entries, trimFirst is 10 and trimEnd is 250 - 90 = 160. Indexes 0 to
							// 10 (11 entries) and 160 to 249 (90 entries) are written, and one
							// "........." line stands in for the rest. With 100 or fewer entries
							// both bounds are 0, so the test at the loop head passes for every
							// entry.
							int trimFirst = 0;
							int trimEnd = 0;
							int limit = 100;
							if (logJournal.Count > limit)
							{
								trimFirst = limit/10;
								trimEnd = logJournal.Count - (limit - trimFirst);
							}

							int state = 0;
							bool trimmed = false;

							foreach (var item in logJournal)
							{

								if (state <= trimFirst || state >= trimEnd)
								{
									// Each journal entry is prefixed with its time in the sortable
									// "s" format.
									sb.Append((item.GetDate()).ToString("s"));
									sb.Append(" ");
									sb.Append(item.ToString());
									sb.Append('\n');
								}
								else
								{
									if (!trimmed)
									{
										sb.AppendLine(".........");
										sb.AppendLine();
										trimmed = true;
									}
								}
								state++;
							}
						}

						// Adds the editor log from the position sent last time. The returned
						// position is stored, so the next report continues from where this one
						// stopped.
						if (crashInfo.SendEditorLog && !string.IsNullOrEmpty(EditorLogPath) && File.Exists(EditorLogPath))
						{
							crashInfo.lastSendedEditorPos =
							ralveto.ExceptionSubmit.logAppendFile(EditorLogPath, crashInfo.lastSendedEditorPos, sb, charNumber);
						}

						var descrString = Web.API_Ver + " " + ralveto.Utils.ProductVer + " belbevik bug report from " + GetRuntimeString() + " ";
						// If the user name cannot be read, the exception is swallowed and the
						// report is sent without it.
						try {
							descrString = descrString + System.Environment.UserName;
						} catch(Exception ex) {}
						var sendReportRes = CrashInfo.ErrorReport(descrString, sb.ToString());

						if (sendReportRes.IsSucceeded)
						{
							// Only after a successful send: the log marker and the journal
							// position are moved to 10 entries before the end, so the next report
							// overlaps this one by up to 10 lines.
							Log.LineMarker = Log.LogLineCount > 10 ? Log.LogLineCount - 10 : 0;
							crashInfo.lastSendedJournalLine = logJournal.Count > 10 ? logJournal.Count - 10 : 0;
							if (markSended)
							{
								sendedMessages.Add(msgToSend);
							}
						}
					}
				}

				// The exception is always written to the local log when it is reportable, even if
				// the throttle skipped sending it.
				if (ScoreCounter.IsInited)
				{
					Log.Write("\nException : {0}\nScores [{1}]\n", e.ToString(), ScoreCounter.ToString());
				}
				else
				{
					Log.Write("\nException : {0}\n", e.ToString());
				}
			}
			// The returned code comes from the non-reporting overload, with the wrap message or
			// the exception message attached.
			return processUnknownExceptionInfo(e, msgToSend);
		}

		/// <summary>
		/// Handles HTTP protocol errors with status below 500 and returns true when it produced
		/// resInfo. For 5xx it returns false, so the caller falls back to other handling. 413, 404
		/// and 403 map to fixed codes. A 401 while logged in rechecks the ticket, and if the ticket
		/// is still valid the failure is treated as a connection problem. Any other status lets
		/// Web.ParseServerRespond fill resInfo from the response body.
		/// </summary>
		private static bool processWebRequestWrapExceptionProtocolError(WebRequestWrapException e, out ResultInfo resInfo)
		{
			resInfo = new ResultInfo(Result.Unexpected, e.Wrap.ErrorMessage, null);
			if (e.Wrap.ResponseStatusCode < HttpStatusCode.InternalServerError)
			{
				if (e.Wrap.ResponseStatusCode == HttpStatusCode.RequestEntityTooLarge)
				{
					resInfo = new ResultInfo(Result.DocumentSizeExceeded, e.Wrap.ErrorMessage, null);
					return true;
				}
				if (e.Wrap.ResponseStatusCode == HttpStatusCode.NotFound)
				{
					resInfo = new ResultInfo(Result.DataNotFound, e.Wrap.ErrorMessage, null);
					return true;
				}
				if (e.Wrap.ResponseStatusCode == HttpStatusCode.Forbidden)
				{
					resInfo = new ResultInfo(Result.Forbidden, string.Empty, null);
					return true;
				}
				if (e.Wrap.ResponseStatusCode == HttpStatusCode.Unauthorized && vim.UserInfo.IsLogin)
				{
					// Result.None from CheckTicket is taken here to mean the ticket is still
					// valid.
					Result resCT = Web.CheckTicket(vim.UserInfo.CurrentTicket.Value);
					if (resCT == Result.None)
					{
						Web.CheckConnectForceUpdate();
						resInfo = new ResultInfo(Result.NoConnections, null, null);
						return true;
					}
				}
				var json = Web.ParseServerRespond(e.Wrap.Url, e.Wrap.ResponseType, e.Wrap.Response, out resInfo, true);
				return true;
			}
			return false;
		}

		internal static Result processWebRequestWrapException(WebRequestWrapException e)
		{
			return processWebRequestWrapExceptionInfo(e).res;
		}

		/// <summary>
		/// Maps the wrap's error kind to a result. Socket errors, and web exceptions other than
		/// protocol or unknown errors, force a connection recheck and become NoConnections, which
		/// is the only result the Try overloads retry on.
		/// </summary>
		internal static ResultInfo processWebRequestWrapExceptionInfo(WebRequestWrapException e)
		{
			switch (e.Wrap.Error)
			{
				case WebRequestWrapErrorEnum.Unexpected:
					return new ResultInfo(Result.Unexpected, e.Wrap.ErrorMessage, null);
				case WebRequestWrapErrorEnum.UserCancel:
					return new ResultInfo(Result.Cancelled, null, null);
				case WebRequestWrapErrorEnum.WebException:
				{
					// Protocol errors below 500 are resolved here. Those at 500 or above fall
					// through to the Unexpected return below, as do unknown errors whose message
					// is not "Forbidden".
					if (e.Wrap.webExceptionStatus == WebExceptionStatus.ProtocolError)
					{
						ResultInfo resI;
						if (processWebRequestWrapExceptionProtocolError(e, out resI))
							return resI;
					}
					else if (e.Wrap.webExceptionStatus == WebExceptionStatus.UnknownError && e.Message == "Forbidden")
					{
						return new ResultInfo(Result.Forbidden, null, null);
					}
					if (e.Wrap.webExceptionStatus == WebExceptionStatus.ProtocolError || e.Wrap.webExceptionStatus == WebExceptionStatus.UnknownError)
					{
						return new ResultInfo(Result.Unexpected, e.Wrap.ErrorMessage, null);
					}
					Web.CheckConnectForceUpdate();
					return new ResultInfo(Result.NoConnections, e.Wrap.ErrorMessage, null);
				}
				case WebRequestWrapErrorEnum.IOException:
					return new ResultInfo(Result.IOError, e.Wrap.ErrorMessage, null);
				case WebRequestWrapErrorEnum.SocketException:
					Web.CheckConnectForceUpdate();
					return new ResultInfo(Result.NoConnections, e.Wrap.ErrorMessage, null);
				case WebRequestWrapErrorEnum.OutOfMemoryException:
					return new ResultInfo(Result.OutOfMemory, e.Wrap.ErrorMessage, null);
				case WebRequestWrapErrorEnum.ServerDown:
					return new ResultInfo(Result.AppServerDown, e.Wrap.ErrorMessage, null);
				default:
					return ResultInfo.Ok;
			}
		}

		/// <summary>
		/// Runs func and returns its Result. When no methodId is given, the delegate's method name
		/// is used for logging. Timing is logged only when the host runtime lacks the Unity flag. A
		/// negative numAttemps takes the configured count, and zero attempts returns Unexpected
		/// without calling func. The first attempt's failures are retried only when they map to
		/// NoConnections. Other web errors are reported but return their mapped code, and all other
		/// exceptions return immediately without a retry.
		/// </summary>
		internal static Result Try(Func<Result> func, string methodId = null, int numAttemps = -1)
		{
			if (string.IsNullOrEmpty(methodId))
			{
				methodId = func.Method.Name;
			}
			var ret = Result.Unexpected;
			bool bLogTime = (vim.HostApp.runtime & vim.HostApp.Runtime.Unity) == 0;
			using (var stopwatch = bLogTime ? new ralveto.Utils.LogStopwatch(methodId) : null)
			{
				if (numAttemps < 0)
				{
					numAttemps = amazon.lib.WebStorage.Client.settings.numAttemps;
				}
				int attempt = 0;
				while (attempt++ < numAttemps)
				{
					try
					{
						ErrorMessage = string.Empty;
						string userName = Utils.GetUserName(vim.UserInfo.CurrentTicket);
						Start(userName ?? "unknown", methodId, null);
						ret = func();
						break;
					}
					catch (WebRequestWrapException ex)
					{
						ret = processWebRequestWrapException(ex);
						if (ret == Result.NoConnections)
						{
							if (attempt < numAttemps)
							{
								// The delay doubles with each attempt: 1 s after the first, 2 s
								// after the second, 4 s after the third. There is no sleep after
								// the last attempt, so when every attempt fails the result is
								// NoConnections.
								int delay = (1 << (attempt - 1)) * 1000;
								Thread.Sleep(delay);
								Log.Write("NoConnections : attempt {0}", attempt);
							}
							continue;
						}
						processUnknownException(ex);
						break;
					}
					catch (UserCancelException)
					{
						return Result.Cancelled;
					}
					catch (TimeoutException ex)
					{
						ErrorMessage = ex.Message;
						return Result.Unexpected;
					}
					catch (IOException ex)
					{
						return ProcessException(ex, null, false, Result.IOError, null);
					}
					catch (UnauthorizedAccessException ex)
					{
						return ProcessException(ex, null, false, Result.IOError, null);
					}
					catch (Exception ex)
					{
						return processUnknownException(ex);
					}
					finally
					{
						// The finally block runs before the stopwatch is disposed, so the timing
						// line includes the result of each attempt.
						if (stopwatch != null)
						{
							stopwatch.ExtInfo = string.Format("  res={0}", ret);
						}
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Same retry and mapping rules as the Result overload. It also clears logged errors before
		/// starting, and if func logged errors while succeeding, sends them as a report and clears
		/// them again. Exceptions caught here keep their exception in the returned ResultInfo where
		/// the mapping provides one.
		/// </summary>
		public static ResultInfo Try(Func<ResultInfo> func, string methodId = null, int numAttemps = -1)
		{
			if (string.IsNullOrEmpty(methodId))
			{
				methodId = func.Method.Name;
			}
			var ret = new ResultInfo(Result.Unexpected, null, null);
			Log.ClearErrors();
			bool bLogTime = (vim.HostApp.runtime & vim.HostApp.Runtime.Unity) == 0;
			using (var stopwatch = bLogTime ? new ralveto.Utils.LogStopwatch(methodId) : null)
			{
				if (numAttemps < 0)
				{
					numAttemps = amazon.lib.WebStorage.Client.settings.numAttemps;
				}
				int attempt = 0;
				while (attempt++ < numAttemps)
				{
					try
					{
						ErrorMessage = string.Empty;
						string userName = Utils.GetUserName(vim.UserInfo.CurrentTicket);
						Start(userName ?? "unknown", methodId, null);
						ret = func();
						if (Log.HasErrors)
						{
							var errors = new StringBuilder();
							Log.GetErrorsString(errors);
							Log.ClearErrors();
							ralveto.ExceptionSubmit.doSendReport("Belbevik", errors, true, false);
						}
						break;
					}
					catch (WebRequestWrapException ex)
					{
						ret = processWebRequestWrapExceptionInfo(ex);
						if (ret.res == Result.NoConnections)
						{
							if (attempt < numAttemps)
							{
								int delay = (1 << (attempt - 1)) * 1000;
								Thread.Sleep(delay);
								Log.Write("NoConnections : attempt {0}", attempt);
							}
							continue;
						}
						processUnknownExceptionInfo(ex);
						break;
					}
					catch (UserCancelException ex)
					{
						return new ResultInfo(Result.Cancelled, null, ex);
					}
					catch (TimeoutException ex)
					{
						ErrorMessage = ex.Message;
						return new ResultInfo(Result.Unexpected, ex.Message, ex);
					}
					catch (IOException ex)
					{
						return ProcessExceptionInfo(ex, null, false, Result.IOError, null);
					}
					catch (UnauthorizedAccessException ex)
					{
						return ProcessExceptionInfo(ex, null, false, Result.IOError, null);
					}
					catch (Exception ex)
					{
						return processUnknownExceptionInfo(ex);
					}
					finally
					{
						if (stopwatch != null)
						{
							stopwatch.ExtInfo = string.Format("  res={0}", ret.res);
						}
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Gives exceptions raised by asynchronous work the same mapping as Try's catch blocks.
		/// There is no retry, and web request failures go straight to the reporting overload.
		/// </summary>
		internal static ResultInfo ProcessAsyncExceptonInfo(Exception exception)
		{
			if (exception is WebRequestWrapException)
			{
				return processUnknownExceptionInfo(exception);
			}
			else if (exception is UserCancelException)
			{
				return new ResultInfo(Result.Cancelled, null, exception);
			}
			else if (exception is TimeoutException)
			{
				return new ResultInfo(Result.Unexpected, exception.Message, exception);
			}
			else if (exception is IOException)
			{
				return ProcessExceptionInfo(exception, null, false, Result.IOError, null);
			}
			else if (exception is System.UnauthorizedAccessException)
			{
				return ProcessExceptionInfo(exception, null, false, Result.IOError, null);
			}
			return processUnknownExceptionInfo(exception);
		}

		private static User CurrentUser { get; set; }

		public static event System.EventHandler<BelbevikProgressArgs> progressCallback;

		/// Raise [progressCallback] event if any. 
		/// Additionally log activity if has custom logs
		internal static void RaiseProgress(BelbevikProgressArgs args, string message = null)
		{
			// The handler is copied to a local first, so an unsubscribe between the null check and
			// the call cannot leave a null reference.
			System.EventHandler<BelbevikProgressArgs> handler = progressCallback;
			if (handler != null)
			{
				handler(null, args);
			}
			// With the ShowProgress log flag set, progress is also logged with transferred/total
			// bytes and the value in "g2" format, for example 0.456 becomes "0.46".
			bool bLogProgress = ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.ShowProgress);
			if (bLogProgress)
			{
				var ScoreInfo = ScoreCounter.GetScoreInfo();
				var str = new StringBuilder();
				if (ScoreInfo != null)
				{
					Log.appendSizeString(str, ScoreInfo.transferredBytes);
					str.Append("/");
					Log.appendSizeString(str, ScoreInfo.totalBytes);
				}

				Log.Write("{0}:{1} '{2}' {3}", args.Message, args.Value.ToString("g2", System.Globalization.CultureInfo.InvariantCulture.NumberFormat), message, str.ToString());
			}
		}

		private static string GetRuntimeString()
		{
			// Adds "Viewer" to the runtime name when the Unity flag is set. This string goes into
			// crash-report descriptions.
			return vim.HostApp.runtime.ToString() + ((vim.HostApp.runtime & vim.HostApp.Runtime.Unity) != 0 ? "Viewer" : "");
		}

		/// <summary>
		/// Uploads a project. A new project gets a server user, a limits check, a local storage
		/// folder and a full upload. An existing project is checked for matching cloud storage,
		/// write access, limits and its local storage path, then uploaded as existing, or as new
		/// when the server has no header. After a first upload the fresh server header is copied
		/// into the project params. If project is null it is opened here and disposed in finally.
		/// </summary>
		internal static ResultInfo Commit(string projectPath, bool bNew, string userComments, ITicket ticket, BelbevikProject project, string licenseIdForNewProject, BelbevikProgressArgs progress = null, bool checkPermissions = true)
		{
			var resInfo = new ResultInfo(Result.Unexpected, null, null);
			ErrorMessage = string.Empty;
			bool bCloseProject = false;
			User user = null;
			try
			{
				using (new ResetScoreCounter())
				using (new ralveto.Utils.LogStopwatch(string.Format("Commit : path [{0}] comments [{1}]", projectPath, userComments)))
				{
					ScoreCounter.Init(0L, SyncOperation.PrepareCommit);
					Log.StartCounting();

					if (project == null)
					{
						project = BelbevikProject.Open(projectPath);
						bCloseProject = true;
					}

					DateTime CommitStart = DateTime.Now;
					// The commit start and UTC timestamp are taken before any upload. The first
					// becomes the project date and the second goes to the statistics call.
					string ss = ConvertToUnixTimestamp(DateTime.UtcNow).ToString();
            
					try
					{
						bool bUpdateProjectInfo = false;
						if (bNew)
						{
							resInfo = Web.CreateUserForNewProject(out user, project, licenseIdForNewProject);
                            
							// Start runs even when user creation failed, before the result is
							// checked.
							Start(user, "checkin", project.Name);
							if (!resInfo.IsOk)
								return resInfo;

							resInfo = project.GetCheckLimits(user);
							if (!resInfo.IsOk)
								return resInfo;

							var LP = project.Params.GetLocalStoragePath();
							if (!string.IsNullOrEmpty(LP))
							{
								try
								{
									string storage = System.IO.Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
									System.IO.Directory.CreateDirectory(storage);
								}
								catch (Exception ee)
								{
									Log.Write(ee.ToString());
									return new ResultInfo(Result.LocalStorageFailed, null, ee);
								}
							}

							resInfo = amazon.lib.WebStorage.ClientFactory.Process(user, project, () =>
							{
								return PutNewProject4(project, userComments, progress);
							}, amazon.lib.WebStorage.ClientFactory.ProcessFlags.ConnectS3, "PutNewProject4");
							bUpdateProjectInfo = true;
						}
						else
						{
							if (!Web.CheckSameCloudStorage(project.Params.cloudStorage))
								return new ResultInfo(Result.UserCloudStorageInMismatch, null);

							{
								BelbevikProjectInfo oldInfo;
								resInfo = BelbevikProject.GetHeader(project.GetProjectReference(), out oldInfo);
								// DataNotExist is accepted: oldInfo stays null, and the upload
								// below takes the new-project path.
								if (!resInfo.IsOk && resInfo.res != Result.DataNotExist)
									return resInfo;
								if (resInfo.IsOk && oldInfo.accessLevel < BelbevikProjectAccessLevel.WriteAccess)
								{
									Log.Write("Commit : You have no rigth to commit changes");
									return new ResultInfo(Result.WritingDenied, "You have no rigth to commit changes");
								}

								resInfo = User.GetUser(out user, false, project.Params.bucketName);
								if (!resInfo.IsSucceeded)
								{
									Log.Write("IdentificationFailed failed");
									return resInfo;
								}
								Start(user, "commit", project.Name);

								resInfo = project.GetCheckLimits(user);
								if (!resInfo.IsOk)
									return resInfo;

								ResultInfo localSP = CheckLocalStoragePath(project);
								if (!localSP.IsOk)
								{
									return localSP;
								}

								if (oldInfo != null)
								{
									resInfo = amazon.lib.WebStorage.ClientFactory.ProcessExisting(user, project, () =>
									{
										return PutProject4(project, userComments, progress, checkPermissions);
									}, amazon.lib.WebStorage.ClientFactory.ProcessFlags.ConnectS3, false, null, "PutProject");
								}
								else
								{
									resInfo = amazon.lib.WebStorage.ClientFactory.Process(user, project, () =>
									{
										return PutProject4(project, userComments, progress, checkPermissions);
									}, amazon.lib.WebStorage.ClientFactory.ProcessFlags.ConnectS3, "PutNewProject");
									bUpdateProjectInfo = true;
								}

								// A failed upload that carries an exception is rethrown, so the
								// catch blocks below classify it.
								if (!resInfo.IsOk && resInfo.ex != null)
									throw resInfo.ex;
							}
						}
						if (bUpdateProjectInfo && resInfo.IsOk)
						{
							BelbevikProjectInfo newInfo;
							resInfo = BelbevikProject.GetHeader(project.GetProjectReference(), out newInfo);
							if (resInfo.IsOk)
							{
								// Server-assigned permissions, license data, marker tags and
								// external links replace the local values.
								project.Params.Permissions = newInfo.Permisions;
								project.Params.license_id = newInfo.license_id;
								project.Params.license_role = newInfo.license_role;
								project.updateProjectPropPermisions();

								project.Params.markerTags = newInfo.markerTags;
								project.Params.ExternalLinks = newInfo.ExternalLinks;
								project.updateProjectExternalLinks();
							}
						}
					}
					#region exception catching
					catch (amazon.lib.WebStorage.GetObjectException ex)
					{
						ErrorMessage = string.Format("Error : key '{0}' not found", ex.Message);
						resInfo = new ResultInfo(ProcessException(ex, project, bCloseProject, Result.DataNotFound, "Failed to read : {0}", ex.Message), null);
						return resInfo;
					}
					catch (WebRequestWrapException ex)
					{
						Log.Write("Error : [{0}]", ex.Wrap.ErrorMessage);
						if (ex.Wrap.Error == WebRequestWrapErrorEnum.WebException && ex.Wrap.webExceptionStatus == WebExceptionStatus.ProtocolError)
						{
							ResultInfo resI;
							if (processWebRequestWrapExceptionProtocolError(ex, out resI))
								return resI;
							throw;
						}

						if (bNew && !project.Params.Empty)
						{
							// mark the new project incompleted
							project.Params.incompleted = true;
							project.WriteProjectParams(user.Name, CommitStart, false);
						}

						ErrorMessage = ex.Message;
						Web.CheckConnectForceUpdate();
						resInfo = new ResultInfo(Result.NoConnections, ex.Message, ex);
						return resInfo;
					}
					catch (amazon.lib.WebStorage.WebStorageException ex)
					{
						Log.Write("Error : [{0}], info: {1}", ex.Message, ex.Info);
						resInfo = new ResultInfo(ProcessException(ex, project, bCloseProject, Result.ClientAmazonS3Error, null), ex.Message);
						return resInfo;
					}
					#endregion

					// Only a successful commit stamps the project date and, when enabled, sends
					// sync statistics.
					if (resInfo.IsOk)
					{
						if (SendStatistics)
						{
							amazon.lib.v2.RevisionControl.StatsSyncProject(SyncOperation.Commit, project.Params.bucketName, ss);
						}
						project.SetDate(CommitStart);
					}
					// IncorrectProject clears the bucket name and saves it, which detaches the
					// local project from the server project.
					if (resInfo.res == Result.IncorrectProject)
					{
						project.Params.bucketName = null;
						project.FlushAndSave();
					}
				}
			}
			catch (UserCancelException)
			{
				Log.Write("Commit : User cancel");
				if (bNew)
				{
					Try(() =>
						{
							return Web.TryWithHandle500(() =>
							{
								ResultInfo resInfoRP;
								Web.Request(Web.Methods.projectRemove, out resInfoRP, Web.PROJECT_ID_TAG, project.Params.bucketName);
								return resInfoRP;
							}, "projectRemoveOnCancelCheckin");
						});
				}
				resInfo.res = Result.Cancelled;
			}
			catch (IOException e)
			{
				return new ResultInfo(ProcessException(e, project, bCloseProject, Result.IOError, null), null);
			}
			catch (Exception e)
			{
				// When the failure happened before a user was resolved, the action is logged as
				// "Not logged in" before the report is built.
				if (user == null)
				{
					string projectName = null;
					if (project != null) { projectName = project.Name; }
					Start("Not logged in", "preCommit", projectName);
				}
				resInfo = processUnknownExceptionInfo(e);
			}
			finally
			{
				if (bCloseProject)
				{
					project.Dispose();
				}
			}
			// ModifyStaleObject is returned as None, the value this file elsewhere treats as
			// success.
			if (resInfo.res == Result.ModifyStaleObject)
				resInfo.res = Result.None;
			return resInfo;
		}

		internal static bool SendStatistics { get; set; }

		/// <summary>
		/// Runs inside Try. The GetUser result is not checked. With a bucket name, the header is
		/// read, and exceptions there are only logged. If it succeeds the project is archived, and
		/// a protocol error on archiving falls back to projectRemove. On success or
		/// IncorrectProject the project is archived in the local list. Caches are deleted whenever
		/// no exception escapes.
		/// </summary>
		public static ResultInfo RemoveProject(ralveto.ProjectReference reference)
		{
			var resInfo = Try(() =>
			{
				User user;
				User.GetUser(out user, false, null);
				Start(user, "delete project", reference.BucketName);

				var resInfolocal = ResultInfo.Ok;
				BelbevikProjectInfo info = null;
				if (!string.IsNullOrEmpty(reference.BucketName))
				{
					try
					{
						resInfolocal = BelbevikProject.GetHeader(reference, out info);
					}
					catch (Exception ex)
					{
						Log.Write("ERROR : RemoveProject.project.get: {0}", ex.Message);
					}
					if (resInfolocal.res == Result.None)
					{
						resInfolocal = Web.TryWithHandle500(() =>
						{
							ResultInfo resInfoProjectRemove;
							try
							{
								Web.Request(Web.Methods.projectArchive, out resInfoProjectRemove, Web.PROJECT_ID_TAG, reference.BucketName);
							}
							catch (WebRequestWrapException ex) {
								if (ex.Wrap.Error == WebRequestWrapErrorEnum.WebException && ex.Wrap.webExceptionStatus == WebExceptionStatus.ProtocolError)
								{
									Web.Request(Web.Methods.projectRemove, out resInfoProjectRemove, Web.PROJECT_ID_TAG, reference.BucketName);
								}
								else
								{
									throw;
								}
							}
							return resInfoProjectRemove;
						}, "projectRemove");
					}
					if (resInfolocal.res == Result.None || resInfolocal.res == Result.IncorrectProject)
					{
						projectsListDoArchiveProject(reference.BucketName);
					}
				}
				DeleteCaches(reference);
				return resInfolocal;
			}, "RemoveProject");
			return resInfo;
		}

		/// <summary>
		/// Converts a JSON date to local time. Numbers are read as seconds since the Unix epoch in
		/// UTC, so 60 gives one minute past the epoch. Other strings are parsed with the invariant
		/// culture. Null or unparseable input gives default(DateTime).
		/// </summary>
		internal static DateTime getDate(JsonData jDate)
		{
			DateTime result = new DateTime();
			if (jDate != null)
			{
				string stDate = jDate.ToString();
				double val;

				if (double.TryParse(stDate, out val))
				{
					DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
					result = UnixEpoch.AddSeconds(val).ToLocalTime();
				}
				else
				{
					if (DateTime.TryParse(stDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
					{
						result = result.ToLocalTime();
					}
				}
			}
			return result;
		}
	}
}
