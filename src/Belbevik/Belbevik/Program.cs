/*
 * Runs a helper process that takes framed requests from a host application over one named pipe,
 * dispatches them to revision-control, web, viewpoint, sheet and project operations, and writes
 * replies and unsolicited notifications back over a second pipe. ServerStart connects both pipes
 * and registers event listeners; ServerStartRead then arms a one-byte asynchronous read whose
 * callback moves each message onto the WPF dispatcher, reads the rest of the frame, runs one of
 * the two disassemble overloads and arms the next read. Every frame is a header byte followed by a
 * 31-bit little-endian length and the payload. In the header byte, bit 7 marks a request that
 * waits for a reply and bit 6 marks a serialized payload instead of JSON. Slow work runs on
 * background threads that post their own results. Static fields such as curProject, _progress and
 * the pending answer callbacks carry state from a request to the later pipe message that completes
 * it.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Net;
using System.Runtime.InteropServices;

using System.IO;
using System.IO.Pipes;

using System.Threading;

using System.Windows;

using Microsoft.Win32;

using LitJson;
using Amazon.S3.Model;
using vim;
using ralveto;
using static ralveto.Utils;
using amazon.lib;
using amazon.lib.Notifier;

namespace Belbevik
{
	/// <summary>
	/// Everything is static, so one process serves exactly one pipe connection.
	/// </summary>
	internal static class Program
	{
		#region HWND

		/// <summary>
		/// Wraps a raw window handle received from the host so it can be passed where WinForms
		/// expects an IWin32Window owner; it only stores the value and returns it.
		/// </summary>
		internal class HwndWindow : System.Windows.Forms.IWin32Window
		{
			private IntPtr handle;

			public HwndWindow(IntPtr hwnd)
			{
				handle = hwnd;
			}

			#region IWin32Window Members

			public IntPtr Handle
			{
				get
				{
					return handle;
				}
			}
			#endregion
		}

		/// <summary>
		/// Set by BelbevikStart from the "hWnd" argument after first being reset to null, so it
		/// stays null when that argument is missing or is not a parseable long.
		/// </summary>
		public static HwndWindow mainHWnd;


		#endregion

		#region global variables
		/// <summary>
		/// Signalled by the SPLIT_VIMED message handler once the editor has answered;
		/// OnEditorSplitVimed resets it before posting its request and then waits on it.
		/// </summary>
		private static System.Threading.ManualResetEvent vimedScenesEvent = new System.Threading.ManualResetEvent(false);
		/// <summary>
		/// Scene data passed from the pipe handler to the waiting OnEditorSplitVimed; that method
		/// clears it both before sending the request and after copying the data out.
		/// </summary>
		private static vim.ProjectDef _projectDef = null;

		#endregion
		#region progress event
		/// <summary>
		/// Converts byte counts to a percentage before posting. A TotalBytes of zero yields 0
		/// instead of a division, and 512 of 2048 bytes gives 25.
		/// </summary>
		private static void uploadFileProgressCallback(object sender, TransferProgressArgs e)
		{
			postProgressEvent(e.TotalBytes > 0 ? (e.TransferredBytes * 100.0f / e.TotalBytes) : 0, "Uploading...");
		}

		/// <summary>
		/// Sends a Progress notification with the percentage rounded to the nearest integer by
		/// adding 0.5 before truncating, so 49.6 becomes 50 and 49.4 becomes 49. Score info, when
		/// given, is embedded as a JSON string under "info". OpenProject passes type 3 and the
		/// revision-control progress handler passes 0.
		/// </summary>
		private static void postProgressEvent(float percent, string text, int type = 0 /*default*/, amazon.lib.ScoreCounter.ScoreInfo si = null)
		{
			JsonData data = new JsonData();
			data["progress"] = (int)(percent + 0.5f);
			data["msg"] = text;
			data["type"] = type;
			if (si != null)
			{
				data["info"] = JsonMapper.ToJson(si);
			}
			Post(LighterID.Progress, data);
		}

		/// <summary>
		/// Posts the license list only while a user is signed in; with no current user nothing is
		/// sent.
		/// </summary>
		private static void postUserLicenses()
		{
			if (vim.UserInfo.CurrentUser != null)
			{
				JsonData js_data = new JsonData();
				js_data["user_licenses"] = JsonMapper.ToJson(vim.UserInfo.CurrentUser.GetLicenses());
				Post(LighterID.UserLicenses, js_data);
			}
		}
		#endregion
		#region BelbevikID
		/// <summary>
		/// Request ids for JSON messages. The pipe header carries only the low six bits of an id,
		/// so every value here (currently 0 to 37) must stay below 64. The values are implicit, so
		/// the member order must match the host's numbering.
		/// </summary>
		public enum BelbevikID
		{
			BelbevikTest = 0,
			BelbevikLogin = BelbevikTest + 1,
			BelbevikLogout = BelbevikLogin + 1,
			BelbevikLoginEP = BelbevikLogout + 1,
			BelbevikSync = BelbevikLoginEP + 1,
			BelbevikStopSync = BelbevikSync + 1,
			BelbevikCheckin = BelbevikStopSync + 1,
			BelbevikProjectList = BelbevikCheckin + 1,
			BelbevikProjectListRevisions = BelbevikProjectList + 1,
			BelbevikProjectDelete = BelbevikProjectListRevisions + 1,
			BelbevikProjectGetAccess = BelbevikProjectDelete + 1,
			BelbevikMarkerList = BelbevikProjectGetAccess + 1,
			BelbevikMarkerAdd = BelbevikMarkerList + 1,
			BelbevikMarkerRemove = BelbevikMarkerAdd + 1,
			BelbevikMarkerEdit = BelbevikMarkerRemove + 1,
			BelbevikMarkerMarkRead = BelbevikMarkerEdit + 1,
			BelbevikMarkerUnreadComments = BelbevikMarkerMarkRead + 1,
			BelbevikMarkerListComments = BelbevikMarkerUnreadComments + 1,
			BelbevikMarkerListAttachments = BelbevikMarkerListComments + 1,
			BelbevikMarkerAddComment = BelbevikMarkerListAttachments + 1,
			BelbevikGetAvatar = BelbevikMarkerAddComment + 1,
			BelbevikSendStats = BelbevikGetAvatar + 1,
			BelbevikDownload = BelbevikSendStats + 1,
			BelbevikDownloadCheckTicket = BelbevikDownload + 1,
			BelbevikGetAPIVer = BelbevikDownloadCheckTicket + 1,
			BelbevikUploadFile = BelbevikGetAPIVer + 1,
			BelbevikReport = BelbevikUploadFile + 1,
			BelbevikMakeWebProject = BelbevikReport + 1,
			BelbevikStart = BelbevikMakeWebProject + 1,
			BelbevikProjectEnter = BelbevikStart + 1,
			BelbevikProjectLeave = BelbevikProjectEnter + 1,
			BelbevikProjectDetachCloud = BelbevikProjectLeave + 1,
			BelbevikNetworkClient = BelbevikProjectDetachCloud + 1,
			BelbevikSaveProject = BelbevikNetworkClient + 1,
			BelbevikShareProject = BelbevikSaveProject + 1,
			BelbevikChangeNetworkSettings = BelbevikShareProject + 1,
			BelbevikGetDefaultProxySettings = BelbevikChangeNetworkSettings + 1,
			BelbevikGetUserLicenses = BelbevikGetDefaultProxySettings + 1
		};
		#endregion

		/// <summary>
		/// Handles one JSON request. When isSend is true the caller waits, and the reply comes back
		/// through result; otherwise any reply goes out later through Post. The locals ret, res and
		/// code are captured by the worker delegates. The block at the end sends an immediate reply
		/// only when no thread was started and some case has moved code away from Unknown. Every
		/// path returns true.
		/// </summary>
		private static bool disassemble(BelbevikID id, bool isSend, JsonData args, out JsonData result)
		{
			JsonData ret = null;
			// Defaults to BadParams_3 with no user text. Only BelbevikStart replaces it, so the
			// replies of all other cases carry a null userMessage.
			ResultInfo resInfo = new ResultInfo(Result.BadParams_3, null);
			LighterID code = LighterID.Unknown;
			Result res = Result.BadParams_3;
			Thread thr = null;

			result = null;

			ret = new JsonData();
			code = LighterID.Unknown;

			string msg = String.Empty;
			// If args is missing, or has no "msg" key, msg stays empty. Splitting an empty string
			// yields one empty token, so none of the command-line lookups below match.
			if (args != null && !args.TryGetValue("msg", out msg)) msg = String.Empty;

			string[] cmd = msg.Split(new char[] { ' ' });

			ITicket ticket = null;

			// Start and ticket-checked downloads first tell the host the working folder and the
			// port of the local file server, before any ticket work is done.
			if (id == BelbevikID.BelbevikStart || id == BelbevikID.BelbevikDownloadCheckTicket)
			{
				JsonData js_data = new JsonData();
				js_data["working_folder"] = ralveto.Utils.GlobalConfig.WorkingFolder;
				// The local file server (started on the first call) and its port.
				js_data["http_port"] = Belbevik.HTTP.Server.Begin();
				Post(LighterID.CFlag, js_data);
			}

			// A "-ticket" token in msg means the request carries credentials. When the online
			// mirror is shared, the existing ticket is reused. Otherwise a new ticket is created
			// from the ticket text, the e-mail and the optional region, and its result code seeds
			// res for the replies that follow.
			if (getCmdLineParam(cmd, "-ticket", out msg))
			{
				bool? shareOnlineMirror = amazon.lib.Web.ShareOnlineMirror;

				if (shareOnlineMirror == true)
				{
					ticket = UserInfo.CurrentTicket;
				}
				else
				{
					string email = null;
					if (!getCmdLineParam(cmd, "-email", out email))
					{
						Log.Write("Missing e-mail while CreateTicket");
					}

					ServerNode region = null;
					if (args != null)
					{
						string region_text;
						if (args.TryGetValue("region", out region_text))
						{
							region = JsonMapper.ToObject<ServerNode>(region_text);
						}
					}

					// A missing e-mail or region is only logged; CreateTicket is still called with
					// the null values.
					if (region == null && UserInfo.CurrentUser == null)
					{
						Log.Write("Missing region while CreateTicket [{0}]", id);
					}

					ResultInfo re = default(ResultInfo);
					ticket = RevisionControl.CreateTicket(msg, email, region, out re, true);
					res = re.res;
				}
			}

			switch (id)
			{
				// Test echoes args back unchanged on a synchronous request and sends nothing on a
				// posted one.
				case BelbevikID.BelbevikTest:
				{
					if (isSend)
					{
						result = args;
					}
					return true;
				}

				case BelbevikID.BelbevikGetAvatar:
				{
					// The avatar worker writes into the shared ret, res and code. ret["msg"]
					// receives the downloaded avatar content, or an empty string when the server
					// returns no URL. msgId echoes the caller's "userId" field so the host can
					// match the reply to its request.
					Action getAvatarFunc = delegate
					{

						string msgId;
						args.TryGetValue("userId", out msgId);

						ResultInfo res1 = amazon.lib.Web.GetAvatar(out string avatarUrl, out string avatarUserId);

						res = res1.res;

						if (res == Result.Ok)
						{
							if (string.IsNullOrEmpty(avatarUrl))
								ret["msg"] = String.Empty;
							else
								ret["msg"] = amazon.lib.Web.downloadUrl(avatarUrl, ref res);
						}

						ret["result"] = (int)res;
						ret["msgId"] = msgId;
						ret["avatar"] = avatarUrl;
						ret["belbevik_id"] = (int)id;
						code = LighterID.LighterResult;
					};

					// Synchronous requests run the worker inline, so the common block at the end
					// returns ret. Posted requests run it on a background thread that posts its
					// own reply; thr is then non-null, so the common block sends nothing.
					if (isSend)
					{
						getAvatarFunc.Invoke();
					}
					else
					{
						thr = new Thread(delegate ()
						{
							getAvatarFunc.Invoke();

							Log.Write("thread '{0}' completed, res = {1}, code = {2}", id, res, code);
							Post(code, ret);
						});
						thr.IsBackground = true;
						thr.Start();
					}
					break;
				}

				case BelbevikID.BelbevikSendStats:
				{
					// key and value are read with the indexer, so both must be present. If
					// "endSession" is present, whatever its value, the stats call finishes before
					// this method returns; otherwise it is queued on the thread pool. No reply is
					// sent in either case.
					string key = args["key"].ToString();
					string value = args["value"].ToString();

					if (args.TryGetValue("endSession", out string endSession))
					{ // send sync
						res = RevisionControl.SendStats(key, value).res;
					}
					else
					{ //send async
						Action sendStats = delegate
						{
							res = RevisionControl.SendStats(key, value).res;
						};

						ThreadPool.QueueUserWorkItem((x) => { sendStats(); });
					}

					return true;
				}

				case BelbevikID.BelbevikGetAPIVer:
				{
					// Answers at once with the API version text and the build number, through the
					// common reply block.
					code = LighterID.LighterResult;
					ret["msg"] = amazon.lib.Web.API_VerStr;
					ret["revision"] = RevisionControl.BuildNumber;
					res = Result.Ok;
					break;
				}

				case BelbevikID.BelbevikStopSync:
				{
					// Sets the shared cancel flag that running operations read, and returns
					// without a reply.
					BelbevikProgressArgs.Canceled = true;

					Log.Write("Cancelling operation...");
					res = Result.Ok;
					return true;
				}

				case BelbevikID.BelbevikDownload:
				case BelbevikID.BelbevikDownloadCheckTicket:
				{
					code = LighterID.LighterResult;
					string url;
					if (!args.TryGetValue("url", out url))
					{
						res = Result.BadParams_11;
						break;
					}
					ret["msgId"] = url;

					// A ticket is required for DownloadCheckTicket, or when "check_ticket" is
					// present with any value. Without a ticket the request ends here and replies
					// with the current res: the CreateTicket result when a ticket was attempted,
					// and BadParams_3 otherwise.
					if ((id == BelbevikID.BelbevikDownloadCheckTicket || args.TryGetValue("check_ticket", out string check)) && ticket == null)
					{
						break;
					}

					Action downloadFunc = delegate
					{
						// The worker remaps results. With API version 2 or newer, an
						// outdated-version result counts as Ok, while Ok obtained while
						// disconnected becomes ApiVersionOutdated. For any other failure, msg is
						// replaced by the last error text.
						ret["msg"] = amazon.lib.Web.cachedDownloadUrl(url, ref res, false);
						if (res == Result.ApiVersionOutdated && (int)amazon.lib.Web.API_Ver >= 2)
							res = Result.Ok;
						if (res == Result.Ok && !amazon.lib.Web.LastConnected)
							res = Result.ApiVersionOutdated;

						if (res != Result.Ok && res != Result.ApiVersionOutdated)
							ret["msg"] = RevisionControl.ErrorMessage;

						code = LighterID.LighterResult;
						ret["result"] = (int)res;
						ret["belbevik_id"] = (int)id;
					};

					// Same inline-or-thread split as GetAvatar; the thread posts the download
					// reply itself.
					if (isSend)
					{
						downloadFunc.Invoke();
					}
					else
					{
						thr = new Thread(delegate ()
						{
							downloadFunc.Invoke();

							Log.Write("thread '{0}' completed, res = {1}, code = {2}", id, res, code);
							Post(code, ret);
						});
						thr.IsBackground = true;
						thr.Start();
					}
					break;
				}

				case BelbevikID.BelbevikChangeNetworkSettings:
				{
					bool on = false;

					// When "use_system" is set, the system proxy for the service domain is adopted
					// if one is in use. Its host and port are returned in msg, and the reply is
					// posted directly from this branch instead of through the common block.
					bool use_system = false;
					args.TryGetValue("use_system", ref use_system);
					if (use_system)
					{
						code = LighterID.LighterResult;
						ret["belbevik_id"] = (int)id;

						try
						{
							System.Net.IWebProxy proxy = System.Net.WebRequest.GetSystemWebProxy();

							Uri webUri = new Uri(amazon.lib.Web.EvvirelDomain);

							Uri proxyUri = proxy.GetProxy(webUri);
							// GetProxy returns the same URI when requests go direct, so inequality
							// is how this code detects a configured proxy.
							if (proxyUri != webUri)
							{
								amazon.lib.Web.ProxySettings = new ralveto.Utils.ProxySetting
								{
									IsOn = true,
									host = proxyUri.Host,
									port = proxyUri.Port,
									UserName = null,
									Password = null
								};

								JsonData jd = new JsonData();
								jd["proxy_host"] = proxyUri.Host;
								jd["proxy_port"] = proxyUri.Port;
								ret["msg"] = JsonMapper.ToJson(jd);
							}
							else
							{
								Log.Write("BelbevikChangeNetworkSettings : No proxy used.");
								ret["msg"] = "No proxy used.";
							}

							amazon.lib.Web.ApplyChangesAndCheck(_res => { });

							ret["result"] = (int)Result.BadParams_3;
						}
						catch (Exception e)
						{
							Log.Write("FAIED BelbevikGetDefaultProxySettings : {0}", e.Message);
							ret["result"] = (int)Result.BadParams_3;
						}

						Log.Write("thread '{0}' completed, res = {1}, code = {2}", id, res, code);
						Post(code, ret);

						break;
					}

					// For manual settings, the port defaults to 8080 and keeps that value when
					// "proxy_port" is missing or not numeric. "proxy_on" decides whether the
					// settings are applied or the proxy is turned off.
					string proxy_host = "";
					int proxy_port = 8080;
					string proxy_user = null, proxy_password = null;
					args.TryGetValue("proxy_host", out proxy_host);

					{
						string proxy_port_text;
						if (args.TryGetValue("proxy_port", out proxy_port_text))
							int.TryParse(proxy_port_text, out proxy_port);
					}

					args.TryGetValue("proxy_user", out proxy_user);
					args.TryGetValue("proxy_password", out proxy_password);

					args.TryGetValue("proxy_on", ref on);
					if (on)
					{
						amazon.lib.Web.ProxySettings = new ProxySetting
						{
							IsOn = on,
							host = proxy_host,
							port = proxy_port,
							UserName = proxy_user,
							Password = proxy_password
						};

						res = Result.Ok;
						// The reply for an enabled proxy is posted from the connectivity-check
						// callback: 0 when the check succeeds and -21 otherwise. It can therefore
						// arrive after this method has returned.
						amazon.lib.Web.ApplyChangesAndCheck(delegate (Result check_res)
						{
							code = LighterID.LighterResult;
							ret["belbevik_id"] = (int)id;
							ret["result"] = (check_res == Result.Ok) ? (int)0 : -21;

							Post(code, ret);
						});
					}
					else
					{
						code = LighterID.LighterResult;
						ret["belbevik_id"] = (int)id;
						try
						{
							amazon.lib.Web.TurnProxyOff(delegate (Result _res) { });
							ret["result"] = (int)Result.BadParams_3;
						}
						catch
						{
							ret["result"] = (int)Result.BadParams_3;
						}
					}
					break;
				}

				case BelbevikID.BelbevikGetDefaultProxySettings:
				{
					// The system proxy lookup runs on a thread-pool worker. The worker sets code
					// and posts the reply with the host and port in msg; failures are logged and
					// reported as BadParams_3.
					Action<object> fnc = delegate (object unused)
					{
						code = LighterID.LighterResult;
						ret["belbevik_id"] = (int)id;
						try
						{
							System.Net.IWebProxy proxy = System.Net.WebRequest.GetSystemWebProxy();

							Uri webUri = new Uri(amazon.lib.Web.EvvirelDomain);

							Uri proxyUri = proxy.GetProxy(webUri);
							JsonData jd = new JsonData();
							jd["proxy_host"] = proxyUri.Host;
							jd["proxy_port"] = proxyUri.Port;
							ret["msg"] = JsonMapper.ToJson(jd);
							ret["result"] = (int)Result.Ok;
						}
						catch (Exception e)
						{
							Log.Write("FAIED BelbevikGetDefaultProxySettings : {0}", e.Message);
							ret["result"] = (int)Result.BadParams_3;
						}

						Log.Write("thread '{0}' completed, res = {1}, code = {2}", id, res, code);
						Post(code, ret);
					};

					// get it in Async manner.
					ThreadPool.QueueUserWorkItem(new WaitCallback(fnc));
					break;
				}

				// UploadFile replies at once with BadParams_3 and does no work; MakeWebProject
				// below behaves the same way.
				case BelbevikID.BelbevikUploadFile:
				{
					res = Result.BadParams_3;
					code = LighterID.LighterResult;
					break;
				}

				case BelbevikID.BelbevikReport:
				{
					// A report is filed only when both "subject" and "body" are present. code
					// stays Unknown, so no reply is sent.
					if (args.TryGetValue("subject", out string subj) && args.TryGetValue("body", out string text))
						RevisionControl.CrashInfo.ErrorReport(subj, text);
					break;
				}


				case BelbevikID.BelbevikMakeWebProject:
				{
					res = Result.BadParams_3;
					code = LighterID.LighterResult;
					break;
				}

				case BelbevikID.BelbevikStart:
				{
					// Storing the editor log path first lets a pending doRequestLogFiles call be
					// answered here. The pending answer is cleared in finally, so it runs at most
					// once even if it throws.
					args.TryGetValue("logPath", out string logPath);
					RevisionControl.EditorLogPath = logPath;

					if (doRequestLogAnswer != null)
					{
						try
						{
							doRequestLogAnswer(makeLogPathList());
						}
						catch (Exception e)
						{
							Log.Write("WARNING: exception at doRequestLogAnswer : '{0}'", e.Message);
						}
						finally
						{
							doRequestLogAnswer = null;
						}
					}

					Action belbevikStartFunc = delegate
					{
						// The start worker opens a stats session, echoes "msgId", returns
						// crash-report text in msg, captures the host window handle and reports
						// the path of this process's own log file.
						resInfo = amazon.lib.v2.RevisionControl.StatsSessionStart2(null);

						if (args.TryGetValue("msgId", out string infoMsgId))
							ret["msgId"] = infoMsgId;

						code = LighterID.LighterResult;
						ret["msg"] = RevisionControl.CrashInfo.CheckCrashreportAnswer();

						mainHWnd = null;
						string hwndText;
						if (args.TryGetValue("hWnd", out hwndText) && long.TryParse(hwndText, out long hwnd_long))
							mainHWnd = new HwndWindow(new IntPtr(hwnd_long));

						res = resInfo.res;
						ret["result"] = (int)res;
						ret["belbevik_log_path"] = LogHelper.LogFilePath;

						ret["belbevik_id"] = (int)id;
					};

					if (isSend)
					{
						belbevikStartFunc.Invoke();
					}
					else
					{
						thr = new Thread(delegate ()
						{
							belbevikStartFunc.Invoke();

							Log.Write("thread '{0}' completed, res = {1}, code = {2}", id, res, code);
							Post(code, ret);
						});
						thr.IsBackground = true;
						thr.Start();
					}
					break;
				}

				case BelbevikID.BelbevikNetworkClient:
				{
					// Forwards the whole argument object to the network client, which reads
					// "opCmd" and "userId"; no reply is sent.
					NetworkClient.Client._OpEvent(args);
					break;
				}

				// Login, logout and LoginEP do nothing beyond the ticket handling above and send
				// no reply.
				case BelbevikID.BelbevikLogin:
				case BelbevikID.BelbevikLogout:
				case BelbevikID.BelbevikLoginEP:
				{
					break;
				}


				// Every other id is accepted silently with no reply.
				default:
				{
					return true;
				}
			}

			// Common reply. For a synchronous request, ret becomes the result that
			// readPipeCallback writes back; for a posted one, it is sent as a notification with
			// the code chosen by the case.
			if (thr == null && code != LighterID.Unknown)
			{
				ret["result"] = (int)res;
				ret["userMessage"] = resInfo.user_info;
				ret["belbevik_id"] = (int)id;
				if (isSend)
				{
					result = ret;
				}
				else
				{
					Post(code, ret);
				}
			}

			return true;
		}

		/// <summary>
		/// Serializes a viewpoint message and posts it with the proto bit set. Only the first
		/// Length bytes of the stream's buffer are written, not its unused capacity.
		/// </summary>
		private static void post(vim.SViewpointApi Out)
		{
			MemoryStream st = new MemoryStream();
			SViewpointApi.Serialize(st, Out);
			Post(LighterProtoID.ProtoViewpointApi, st);


		}

		/// <summary>
		/// Serializes into a fresh stream that readPipeCallback writes back as the reply to a
		/// synchronous request.
		/// </summary>
		private static void send(vim.SViewpointApi Out, out MemoryStream stream)
		{
			stream = new MemoryStream();
			SViewpointApi.Serialize(stream, Out);
		}

		#region BelbevikProtoID
		/// <summary>
		/// Ids for serialized (non-JSON) requests. Like the JSON ids, they travel in the low six
		/// bits of the header byte.
		/// </summary>
		public enum BelbevikProtoID
		{
			BelbevikProtoMarkerApi = 0,
			BelbevikProtoViewsApi = BelbevikProtoMarkerApi + 1,
			BelbevikProtoExportVimProjApi = BelbevikProtoViewsApi + 1
		};

		/// <summary>
		/// Handles one serialized request. Operations that change views call MiscFilesAPI with
		/// callbacks that post their outcome later, leaving Out null; queries fill Out directly. At
		/// the end, Out is returned for a synchronous request or posted otherwise. A synchronous
		/// request with no Out gets an immediate BadParams_3 reply with the same code, and its real
		/// outcome still arrives later by post. Every path returns true.
		/// </summary>
		private static bool disassemble(BelbevikProtoID id, bool isSend, MemoryStream args, out MemoryStream result)
		{
			result = null;

			switch (id)
			{

				case BelbevikProtoID.BelbevikProtoViewsApi:
				{
					SViewpointApi In = null;
					try
					{
						// On a parse failure no result is set, so a synchronous caller receives a
						// reply frame of length zero.
						In = SViewpointApi.Deserialize(args);

					}
					catch (Exception e)
					{

						Log.Write("Error in SViewpointApi.Deserialize : '{0}' ", e.Message);
						return true;
					}


					try
					{
						SViewpointApi Out = null;
						// Logs how long handling of each message code takes, with the code name in
						// the entry.
						using (new LogStopwatch($"received 'SViewpointApi.{In.code}' message"))
						{


							switch (In.code)
							{
								case vim.SViewpointApi.Code.ADD:
								{
									vim.MiscFilesAPI.Instance.AddView(In.view, (res, mi) =>
									{
										post(new vim.SViewpointApi() { code = vim.SViewpointApi.Code.ADD, result = (int)res });
									});
									break;
								}
								case vim.SViewpointApi.Code.ADD_LIST:
								{
									vim.MiscFilesAPI.Instance.AddViews(In.views, (res, mi) =>
									{
										post(new vim.SViewpointApi() { code = vim.SViewpointApi.Code.ADD_LIST, result = (int)res.res });
									});
									break;
								}
								case vim.SViewpointApi.Code.DELETE:
								{

									vim.MiscFilesAPI.Instance.DeleteView(In.view, (res, item) =>
									{
										post(new vim.SViewpointApi() { code = vim.SViewpointApi.Code.DELETE, view = new vim.SViewPoint() { guid = item.guid }, result = (int)res });
									});
									break;
								}
								case vim.SViewpointApi.Code.DELETE_LIST:
								{
									vim.MiscFilesAPI.Instance.DeleteViews(In.views, (res, items) =>
									{
										// The reply lists only the guids of the deleted items.
										// views stays null when the callback receives no item
										// list, which the host can tell apart from an empty list.
										vim.SViewpointApi o = new vim.SViewpointApi() { code = vim.SViewpointApi.Code.DELETE_LIST, views = items != null ? new List<vim.SViewPoint>() : null, result = (int)res.res };

										if (items != null)
											foreach (ralveto.Project.MiscFileItem it in items)
												o.views.Add(new vim.SViewPoint() { guid = it.guid });

										post(o);
									});
									break;
								}
								case vim.SViewpointApi.Code.CHANGED_LIST:
								{
									vim.MiscFilesAPI.Instance.ChangeViews(In.views, (res, items) =>
									{
										// Changed items are re-read through GetView, so the host
										// receives their full current state rather than just
										// guids.
										vim.SViewpointApi o = new vim.SViewpointApi() { code = vim.SViewpointApi.Code.CHANGED_LIST, views = items != null ? new List<vim.SViewPoint>() : null, result = (int)res.res };

										if (items != null)
											foreach (ralveto.Project.MiscFileItem it in items)
												o.views.Add(vim.MiscFilesAPI.Instance.GetView(it));

										post(o);
									});
									break;
								}
								case vim.SViewpointApi.Code.CHANGE:
								{
									vim.MiscFilesAPI.Instance.ChangeView(In.view, (res, item) =>
									{
										vim.SViewPoint viewpoint = vim.MiscFilesAPI.Instance.GetView(item);
										post(new vim.SViewpointApi() { code = vim.SViewpointApi.Code.CHANGE, view = viewpoint, result = (int)res });
									});
									break;
								}
								case vim.SViewpointApi.Code.HOME_VIEWPOINT:
								{
									vim.MiscFilesAPI.Instance.SetHomeViewpoint(In.view, (res, item) =>
									{
										// view stays null when no home viewpoint item is returned.
										vim.SViewpointApi o = new vim.SViewpointApi() { code = vim.SViewpointApi.Code.HOME_VIEWPOINT, view = item != null ? new vim.SViewPoint() { guid = item.guid } : null, result = (int)res };
										post(o);
									}, false);

									break;
								}
								case vim.SViewpointApi.Code.GET_ALL:
								{
									// With no project open, the reply is Ok with views and view
									// left null. Only viewpoints of type ThreeD are returned;
									// viewpoints without an SViewPoint are logged and skipped.
									// view carries only the home viewpoint's guid, which is null
									// when there is no home viewpoint.
									Out = new vim.SViewpointApi() { code = vim.SViewpointApi.Code.GET_ALL, result = (int)Result.Ok };
									if (curProject != null)
									{
										List<ralveto.Project.ViewPoint> list = curProject.GetViewPoints();

										Out.views = new List<vim.SViewPoint>();
										foreach (ralveto.Project.ViewPoint vp in list)
										{
											vim.SViewPoint vsp = vp.sViewPoint;
											if (vsp != null)
											{
												if (vsp.viewType == SViewPoint.ViewType.ThreeD)
													Out.views.Add(vsp);
											}
											else
											{
												Log.Write("  FAILED GetView  {0}", vp.id);

											}
										}

										ralveto.Project.ViewPoint home = curProject.HomeViewPoint;
										Out.view = new vim.SViewPoint() { guid = home?.UUID };

										Log.Write("loading {0} viewpoints; home viewpoint : {1}", Out.views.Count, home == null ? "null" : home.UUID);
									}

									break;
								}
								case vim.SViewpointApi.Code.SYNC:
								{
									// SYNC starts two syncs: sheet progress is posted as
									// SYNC_SHEETS with the current sheet cache, and viewpoint
									// progress is posted as SYNC.
									vim.MiscFilesAPI.Instance.SyncList(Project.FileType.sheet, (Result res, Int32 progr) =>
									{
										post(new vim.SViewpointApi() { code = vim.SViewpointApi.Code.SYNC_SHEETS, result = (int)res, progress = progr, sheets = vim.MiscFilesAPI.Instance.getCache().sheets });
									}, false);

									vim.MiscFilesAPI.Instance.SyncList(Project.FileType.viewpoint, (Result res, Int32 progr) =>
									{
										post(new vim.SViewpointApi() { code = vim.SViewpointApi.Code.SYNC, result = (int)res, progress = progr });
									}, false);
									break;
								}
								case vim.SViewpointApi.Code.SYNC_SHEETS:
								case vim.SViewpointApi.Code.RESYNC_SHEETS:
								{

									vim.SSheets sheetsCache = vim.MiscFilesAPI.Instance.getCache().sheets;

									if (In.code == vim.SViewpointApi.Code.SYNC_SHEETS && sheetsCache != null && !sheetsCache.synced)
									{
										//for partially synced project, GetSheets function will return every previously cached state
										//instead it requests for the sheets sync event
										Out = new vim.SViewpointApi() { code = vim.SViewpointApi.Code.SYNC_SHEETS, progress = 100, result = (int)Result.DataOlder };
										break;
									}

									// forceUpdate is true only for RESYNC_SHEETS, so a plain
									// SYNC_SHEETS clears any force flag left by an earlier resync.
									if (sheetsCache != null)
										sheetsCache.forceUpdate = In.code == vim.SViewpointApi.Code.RESYNC_SHEETS;

									vim.MiscFilesAPI.Instance.SyncList(Project.FileType.sheet, (Result res, Int32 progr) =>
									{
										post(new vim.SViewpointApi() { code = vim.SViewpointApi.Code.SYNC_SHEETS, result = (int)res, progress = progr, sheets = vim.MiscFilesAPI.Instance.getCache().sheets });
									}, false);

									break;
								}
								case vim.SViewpointApi.Code.GET_SHEETS:
								{
									// Lists only sheets that have a sheet record and a body
									// belonging to the current project revision, and gives each
									// its type and original-file path. documents is created on
									// first use and holds one entry per owningSourceId, keeping
									// the transform of the first sheet seen. For example, sheets
									// owned by A, A and B yield two documents: A with the first
									// sheet's transform, and B.
									Out = new vim.SViewpointApi() { code = vim.SViewpointApi.Code.GET_SHEETS, result = (int)Result.Ok };
									if (curProject != null)
									{
										List<ralveto.Project.Sheet> list = curProject.GetListSheets();

										Out.sheets = new vim.SSheets() { sheets = new List<vim.SSheet>() };
										foreach (ralveto.Project.Sheet cdit in list)
										{
											if (cdit == null)
											{
												continue;
											}

											if (cdit.sheet == null)
											{
												continue;
											}

											if (((ralveto.Project.Document)cdit).Body == null)
											{
												continue;
											}

											if (((ralveto.Project.Document)cdit).Body.revision_id != curProject.currentProjectRev.id)
											{
												continue;
											}
											cdit.sheet.type = ralveto.Project.Sheet.SSheetType(cdit.BodyType);
											cdit.sheet.filePath = cdit.body.FullLocalPath(ralveto.Project.ContentSubtype.ORIGINAL);

											Out.sheets.sheets.Add(cdit.sheet);


											if (Out.sheets.documents == null)
											{
												Out.sheets.documents = new List<SheetDocument>();
											}
											if (Out.sheets.documents.Find(d => { return d.id == cdit.sheet.owningSourceId; }) == null)
											{
												Out.sheets.documents.Add(new SheetDocument() { id = cdit.sheet.owningSourceId, transform = cdit.transform });
											}
										}
									}
									else
									{
										Out.result = (int)Result.BadParams_3;
										Out.errorMsg = "No project opened";
									}

									break;
								}
								case vim.SViewpointApi.Code.SET_SHEETS_ADD_INFO:
								{
									Out = new vim.SViewpointApi() { code = vim.SViewpointApi.Code.SET_SHEETS_ADD_INFO, result = (int)Result.Ok };
									if (curProject != null)
									{
										List<ralveto.Project.Sheet> list = curProject.GetListSheets();

										// Sheets are grouped by the relative item path built from
										// their original file name without its extension, so two
										// sheets whose files differ only in extension share a
										// group. A sheet with no path is skipped, and per-sheet
										// errors are logged once without stopping the loop.
										Dictionary<string, List<ralveto.Project.Sheet>> dict = new Dictionary<string, List<ralveto.Project.Sheet>>();

										foreach (ralveto.Project.Sheet it in list)
										{
											if (it == null)
											{
												continue;
											}

											if (it.sheet == null)
											{
												continue;
											}

											if (((ralveto.Project.Document)it).Body == null)
											{
												continue;
											}

											if (((ralveto.Project.Document)it).Body.revision_id != curProject.currentProjectRev.id)
											{
												continue;
											}

											string src = string.Empty;
											try
											{
												src = Path.GetFileNameWithoutExtension(it.body.FullLocalPath(ralveto.Project.ContentSubtype.ORIGINAL));
												if (string.IsNullOrEmpty(src))
												{
													Log.WriteOnce("SetSheetsDesc : skip sheet with no path");
													continue;
												}
												string rel_path = ralveto.Project.MakeItemPath(ralveto.Project.FileType.sheet, src, false);
												List<ralveto.Project.Sheet> sl;
												if (dict.TryGetValue(rel_path, out sl))
												{
													sl.Add(it);
												}
												else
												{
													dict.Add(rel_path, new List<ralveto.Project.Sheet>() { it });
												}
											}
											catch (Exception e)
											{
												Log.WriteOnce("Error at SetSheetsDesc.iterate : sheet : '" + src + "', " + e.Message);
											}
										}


										foreach (var kv in dict)
										{
											// Groups whose file is missing under the current
											// branch folder are only logged. For the others, the
											// locations are collected in list order, updated
											// together and written back by index, so locations[i]
											// must still belong to kv.Value[i] after
											// UpdateItemLocations.
											string file_path = Path.Combine(curProject.CurrentBranchFolderPath(), kv.Key);
											if (File.Exists(file_path))
											{
												List<vim.ItemLocation> locations = new List<vim.ItemLocation>();
												foreach (ralveto.Project.Sheet s in kv.Value)
												{
													int bodyIndex = ((ralveto.Project.Document)s).Body.GetIndexBySubtype(ralveto.Project.ContentSubtype.ORIGINAL);
													vim.ItemLocation loc = ((ralveto.Project.Document)s).Body.GetLocation(bodyIndex);
													locations.Add(loc);
												}
												ralveto.Utils.UpdateItemLocations(locations, kv.Key, curProject.CurrentBranchFolderPath());
												for (int i = 0; i < kv.Value.Count; ++i)
												{
													ralveto.Project.Sheet s = kv.Value[i];
													int bodyIndex = ((ralveto.Project.Document)s).Body.GetIndexBySubtype(ralveto.Project.ContentSubtype.ORIGINAL);
													vim.ItemLocation loc = locations[i];
													((ralveto.Project.Document)s).Body.UpdateLocation(bodyIndex, loc);

												}
											}
											else
											{
												Log.Write("SetSheetsDesc : File not found '{0}'", curProject.toRelPath(file_path));
											}
										}
									}
									else
									{
										Out.result = (int)Result.BadParams_3;
										Out.errorMsg = "No project opened";
									}

									break;
								}
							}







							if (Out != null)
							{
								if (isSend)
								{
									send(Out, out result);
								}
								else
								{
									post(Out);
								}
							}
							else
							{
								if (isSend) send(new vim.SViewpointApi() { code = In.code, result = (int)Result.BadParams_3 }, out result);
							}
						}
					}
					catch (Exception e)
					{
						// Any exception during handling is logged and no reply is built, so a
						// synchronous caller gets a zero-length reply.
						Log.Write("error in disassemble BelbevikProtoViewpointApi : '{0}' ", e.ToString());
					}
					break;
				}

				case BelbevikProtoID.BelbevikProtoExportVimProjApi:
				{
					handleBelbevikProtoExportVimProjApi(isSend, args, out result);
					break;
				}
				default:
				{
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Posts cache changes as CACHE_CHANGED. It is registered as a MiscFilesAPI listener in
		/// stage 0.
		/// </summary>
		static void OnCacheChanged(bool changed, SMiscFileOperation.FileType typ, string msg)
		{
			post(new vim.SViewpointApi() { code = SViewpointApi.Code.CACHE_CHANGED, cacheChanged = changed, type = typ, result = 0, errorMsg = msg });
		}

		/// <summary>
		/// Exceptions from posting are swallowed so a closed pipe cannot break the code raising the
		/// event.
		/// </summary>
		static void OnEditorClosed()
		{
			try
			{
				JsonData ret = new JsonData();
				Post(LighterID.NotificationCloseApllication, ret);
			}
			catch { }
		}

		/// <summary>
		/// Asks the host editor to split a file and blocks until the answer arrives. The event is
		/// reset before posting, so an answer that comes back quickly still releases the wait.
		/// Every 1500 ms it logs, and it throws if ServerStop has cleared either pipe. The answer
		/// is set by the SPLIT_VIMED case, which runs in readPipeCallback's dispatcher action, so
		/// this wait ends only if that action can run while this thread is blocked.
		/// </summary>
		static void OnEditorSplitVimed(string origVimedPath, ProjectDef projectDef)
		{
			vim.SSaveVimProj Out = new vim.SSaveVimProj
			{
				code = SSaveVimProj.Code.SPLIT_VIMED,
				origFilePath = origVimedPath,
				projectPath = Path.GetDirectoryName(origVimedPath),
				project_def = projectDef
			};

			_projectDef = null;

			vimedScenesEvent.Reset();
			post(Out);

			if (vimedScenesEvent != null)
			{
				while (!vimedScenesEvent.WaitOne(1500))
				{
					Log.Write("OnEditorSplitVimed : wait for editor response...");
					if (ppIn == null || ppOut == null)
					{
						throw new ApplicationException("OnEditorSplitVimed : Pipe is broken");
					}
				}
			}
			if (_projectDef != null)
			{
				// copy found scenes
				projectDef.scenes = new List<CadVimedScene>();
				projectDef.scenes.AddRange(_projectDef.scenes);
				projectDef.scene_desc = _projectDef.scene_desc;
				projectDef.prms = _projectDef.prms;
				_projectDef = null;
			}
		}

		/// <summary>
		/// Stage 0, called from ServerStart, wires connection, logout and viewpoint-file events to
		/// pipe notifications; stage 1 adds the split handler. Any other stage does nothing. Each
		/// call adds the handlers again, so calling a stage twice makes each of its events post
		/// twice.
		/// </summary>
		internal static void registerMarkerApiListeners(int stage = 0)
		{
			if (stage == 0)
			{
				amazon.lib.Web.OnConnectionChanged += OnConnectionChanged;

				RevisionControl.OnCurrentUserLogout += OnInvalidTicket;

				MiscFilesAPI.Instance.OnMiscFileAdded += MiscFiles_OnMiscFileAdded;
				MiscFilesAPI.Instance.OnMiscFileChanged += MiscFiles_OnMiscFileChanged;
				MiscFilesAPI.Instance.OnMiscFileDeleted += MiscFiles_OnMiscFileDeleted;
				MiscFilesAPI.Instance.OnChangeHomeViewpoint += MiscFiles_OnChangeHomeViewpoint;

				MiscFilesAPI.Instance.OnCacheChanged += OnCacheChanged;
			}
			else if (stage == 1)
			{
				amazon.lib.Utils.OnEditorSplitVimed += OnEditorSplitVimed;
			}
		}



		/// <summary>
		/// The handlers below turn viewpoint-file events into unsolicited SViewpointApi messages
		/// with result 0. Deletions and home changes carry only a guid, while additions and changes
		/// carry the full view from GetView.
		/// </summary>
		private static void MiscFiles_OnMiscFileDeleted(ralveto.Project.MiscFileItem item)
		{
			post(new vim.SViewpointApi() { code = SViewpointApi.Code.DELETED, view = new vim.SViewPoint() { guid = item.guid }, result = 0 });
		}

		private static void MiscFiles_OnChangeHomeViewpoint(string guid)
		{
			post(new vim.SViewpointApi() { code = SViewpointApi.Code.HOME_VIEWPOINT_CHANDED, view = new vim.SViewPoint() { guid = guid }, result = 0 });
		}

		private static void MiscFiles_OnMiscFileChanged(ralveto.Project.MiscFileItem item)
		{
			vim.SViewPoint viewpoint = vim.MiscFilesAPI.Instance.GetView(item);
			
			post(new vim.SViewpointApi() { code = SViewpointApi.Code.CHANGED, view = viewpoint, result = 0 });
		}

		private static void MiscFiles_OnMiscFileAdded(ralveto.Project.MiscFileItem item)
		{
			vim.SViewPoint viewpoint = vim.MiscFilesAPI.Instance.GetView(item);
			
			post(new vim.SViewpointApi() { code = SViewpointApi.Code.ADDED, view = viewpoint, result = 0 });
		}

		/// <summary>
		/// On reconnect, team and permission data is refreshed after the notification is posted.
		/// Errors are swallowed so the event source never sees an exception.
		/// </summary>
		private static void OnConnectionChanged(bool isConnected)
		{
			try
			{
				JsonData ret = new JsonData();
				ret["connected"] = isConnected;
				Post(LighterID.NotificationConnectionChanged, ret);
				if (isConnected)
				{
					vim.Marker.api.TeamAndPermissionUpdate();
				}
			}
			catch { }
		}

		/// <summary>
		/// Any logout of the current user is reported as InvalidTicket with an empty body; the flag
		/// argument is not used.
		/// </summary>
		private static void OnInvalidTicket(bool ignore)
		{
			try
			{
				JsonData ret = new JsonData();
				Post(LighterID.InvalidTicket, ret);
			}
			catch { }
		}

		/// <summary>
		/// Logs the message code and posts it on the project channel with the proto bit set.
		/// </summary>
		private static void post(SSaveVimProj Out)
		{
			MemoryStream st = new MemoryStream();
			SSaveVimProj.Serialize(st, Out);
			Log.Write("Post SSaveVimProj : [{0}]", Out.code);
			Post(LighterProtoID.ProtoSaveVimProjApi, st);
		}

		private static void send(SSaveVimProj Out, out MemoryStream stream)
		{
			stream = new MemoryStream();
			SSaveVimProj.Serialize(stream, Out);
		}


		/// <summary>
		/// The project opened by OpenProject. GET_ALL, GET_SHEETS, SET_SHEETS_ADD_INFO and
		/// SAVE_PROJECT_INFO read it, and the EXPORT_PROJECT and EDIT_PROJECT answers dispose it
		/// and clear it.
		/// </summary>
		private static ralveto.Project curProject = null;

		/// <summary>
		/// Loads a project on a background thread and posts the outcome with the request's code.
		/// The current project is disposed first. When export_args names a folder, the project is
		/// opened at the requested revision and document before OpenProject4 runs. Progress goes
		/// both to the host, as type 3 events, and to the pending _progress sink. The open counts
		/// as a merge while a doEdit answer is pending. Ok maps to Ok, Aborted to UserCanceled and
		/// anything else to DataError, with the raw code in res2.
		/// </summary>
		private static void OpenProject(SSaveVimProj vIn)
		{
			Thread thr = new Thread(run) { IsBackground = true };
			thr.Start();

			void run()
			{
				ProjectDef projectDef = null;
				if (curProject != null) curProject.Dispose();
				ProjectReference pathInfo = new ProjectReference(vIn.bucketName, vIn.projectPath);
				Log.Write("project ref : '{0}'", pathInfo);

				ralveto.Project project = null;
				if (vIn.export_args != null && (!string.IsNullOrEmpty(vIn.export_args.project_folder_name)))
				{
					project = RevisionControl.OpenProject(pathInfo);
					if (project != null)
					{
						project.Prj4_SelectRevisonById(vIn.export_args.project_revision_id);
						project.CurrentDocId = vIn.export_args.document_cad_id;
					}
				}

				ProgressAsync progress = new ProgressAsync((prs) =>
				{
					// The progress value is multiplied by 100 for the host, so 0.25 is sent as 25.
					float value = prs.Get(out string msg);

					ScoreCounter.ScoreInfo si = new ScoreCounter.ScoreInfo { operation = SyncOperation.Import_project };
					int op = prs.GetOperation(out si.transferredBytes, out si.totalBytes);
					postProgressEvent(value * 100.0f, msg, type: 3, si);

					if (_progress != null)
					{
						_progress.setOperation(op, si.transferredBytes, si.totalBytes);
						_progress.set(value, msg);
					}
				});

				bool isMerge = _doEditAnswer != null;

				ResultInfo re = amazon.lib.Utils.OpenProject4(pathInfo, out projectDef, ref project, progress, vIn.export_args?.scene_merge_params, isMerge);
				// curProject takes whatever OpenProject4 left in project, even when the result is
				// not Ok.
				curProject = project;

				Log.Write("thread '{0}' completed, {1}", vIn.code, re);
				post(new SSaveVimProj
				{
					project_def = projectDef,
					res = (re.res == Result.Ok) ? SSaveVimProj.ResultCode.Ok :
							(re.res == Result.Aborted) ? SSaveVimProj.ResultCode.UserCanceled :
							SSaveVimProj.ResultCode.DataError,
					res2 = (int)re.res,
					code = vIn.code,
					ErrorMessage = re.user_info
				});
			}
		}

		/// <summary>
		/// Handles project messages from the host editor. Requests such as OPEN_PROJECT start work
		/// that replies later. Answers such as EXPORT_PROJECT, EDIT_PROJECT and SPLIT_VIMED
		/// complete whatever doImport, doEdit or OnEditorSplitVimed left pending in static fields.
		/// An exception becomes a DataError reply carrying its message, and a synchronous request
		/// that produced no Out still gets a DataError reply.
		/// </summary>
		private static void handleBelbevikProtoExportVimProjApi(bool isSend, MemoryStream args, out MemoryStream result)
		{
			vim.SSaveVimProj In = null;
			vim.SSaveVimProj Out = null;
			result = null;
			try
			{
				In = SSaveVimProj.Deserialize(args);
			}
			catch (Exception e)
			{
				// On a parse failure the method returns at once with result null, so a synchronous
				// caller gets a zero-length reply.
				Log.Write("Error in SSaveVimProj.Deserialize : '{0}' ", e.Message);
				Out = new vim.SSaveVimProj { res = vim.SSaveVimProj.ResultCode.ParseError, ErrorMessage = e.Message };
				return;
			}

			// A using statement with a null resource disposes nothing, so SEND_PROGRESS messages
			// are handled without a timing log entry.
			using (In.code != vim.SSaveVimProj.Code.SEND_PROGRESS ? new LogStopwatch($"received 'SSaveVimProj.{In.code}' message") : null)
			{

				try
				{
					switch (In.code)
					{
						case vim.SSaveVimProj.Code.OPEN_PROJECT:
						case vim.SSaveVimProj.Code.OPEN_PROJECT_FROM_VIM:
						{
							OpenProject(In);
							break;
						}

						case vim.SSaveVimProj.Code.QUIT:
						{
							// QUIT replies Ok only when bit 32 of out_flags is set. Otherwise Out
							// stays null, and only a synchronous caller gets a reply, DataError.
							if ((In.out_flags & 32) != 0)
							{
								Out = new vim.SSaveVimProj { res = SSaveVimProj.ResultCode.Ok, code = In.code };
							}
							break;
						}
						case vim.SSaveVimProj.Code.SPLIT_VIMED:
						{
							// The field is set before the event so the waiting thread sees the
							// editor's scene data as soon as it wakes.
							_projectDef = In.project_def;
							vimedScenesEvent.Set();
							break;
						}
						case vim.SSaveVimProj.Code.EXPORT_PROJECT:
						{
							// The import answer is invoked once and then cleared. The project and
							// the progress sink are released whether or not an import was pending.
							if (_doImportAnswer != null)
							{
								_doImportAnswer.Invoke(In.export_args);
								_doImportAnswer = null;
							}
							if (curProject != null) curProject.Dispose();
							curProject = null;
							_progress = null;
							break;
						}

						case vim.SSaveVimProj.Code.EDIT_PROJECT:
						{
							if (_doEditAnswer != null)
							{
								// res2 is cast back to Result so the doEdit caller sees the
								// editor's own result code and message.
								_doEditAnswer.Invoke(new ResultInfo((Result)In.res2, In.ErrorMessage));
								_doEditAnswer = null;
							}
							if (curProject != null)
							{
								curProject.Dispose();
								curProject = null;
							}
							_progress = null;
							break;
						}
						case vim.SSaveVimProj.Code.SEND_PROGRESS:
						{
							// Progress from the editor updates the pending sink, keeping the
							// previous message when none is sent. If the user has asked to cancel,
							// the reply tells the editor UserCanceled.
							if (_progress != null)
							{
								if (In.progress.message == null)
								{
									_progress.set(In.progress.value);
								}
								else
								{
									_progress.set(In.progress.value, In.progress.message);
								}
								if (_progress.isCancelRequest())
								{
									Out = new vim.SSaveVimProj { code = vim.SSaveVimProj.Code.SEND_PROGRESS, res = vim.SSaveVimProj.ResultCode.UserCanceled };
								}
							}
							break;
						}
						case vim.SSaveVimProj.Code.SAVE_PROJECT_INFO:
						{
							// Saves the definition against the current project. On failure, the
							// reply carries DataError, the detailed result and the working folder;
							// on success, the possibly updated definition goes back with Ok.
							if (In.project_def != null)
							{
								vim.ProjectDef projectDef = In.project_def;
								ResultInfo re = amazon.lib.Utils.SaveProjectInfo(ref projectDef, curProject);
								if (!re.IsOk)
								{
									Out = new vim.SSaveVimProj { res = SSaveVimProj.ResultCode.DataError, res2 = (int)re.res, ErrorMessage = re.info, workingFloder = GlobalConfig.GetWorkingFolder() };
									break;
								}
								In.project_def = projectDef;
							}
							else
							{
								throw new InvalidOperationException("SSaveVimProj.Code.Save without vIn.project_def is obsolete");
							}
							Out = new vim.SSaveVimProj { res = SSaveVimProj.ResultCode.Ok, workingFloder = GlobalConfig.GetWorkingFolder(), project_def = In.project_def };

							break;
						}
					}
				}
				catch (Exception e)
				{
					Log.Write("Error in SSaveVimProj : '{0}' ", e.Message);
					Out = new vim.SSaveVimProj { res = SSaveVimProj.ResultCode.DataError, ErrorMessage = e.Message };
				}

				if (Out != null)
				{
					if (isSend)
						send(Out, out result);
					else
						post(Out);
				}
				else
				{
					if (isSend) send(new vim.SSaveVimProj { res = SSaveVimProj.ResultCode.DataError }, out result);
				}
			}
		}



		/// <summary>
		/// Posts an EXPORT_PROJECT request and remembers the answer and progress sink. The answer
		/// is invoked when the host sends EXPORT_PROJECT back; a second call before then replaces
		/// the pending answer.
		/// </summary>
		internal static void doImport(vim.ExportArgs exportArgs, Action<vim.ExportArgs> answer, ProgressAsyncInterface progress)
		{
			vim.SSaveVimProj project = new vim.SSaveVimProj();
			project.code = vim.SSaveVimProj.Code.EXPORT_PROJECT;
			project.export_args = exportArgs;
			project.workingFloder = ralveto.Utils.GlobalConfig.WorkingFolder;
			project.bucketName = exportArgs.bucket_name;
			_doImportAnswer = answer;
			_progress = progress;

			post(project);
		}

		/// <summary>
		/// Sets the crash-info flag SendEditorLog, then posts an EDIT_PROJECT request with the
		/// project folder, revision and camera. answer runs when EDIT_PROJECT comes back, and while
		/// it is pending OpenProject opens in merge mode.
		/// </summary>
		internal static void doEdit(int project_revision_id, ralveto.ProjectReference projectReference, CameraTransform camera, ProgressAsyncInterface progress, Action<ResultInfo> answer)
		{
			amazon.lib.RevisionControl.crashInfo.SendEditorLog = true;

			vim.SSaveVimProj project = new vim.SSaveVimProj { code = vim.SSaveVimProj.Code.EDIT_PROJECT };
			project.export_args = new ExportArgs { project_folder_name = projectReference.FolderName, project_revision_id = project_revision_id };
			project.bucketName = projectReference.BucketName;
			project.workingFloder = GlobalConfig.WorkingFolder;
			project.camera = camera;
			_progress = progress;
			_doEditAnswer = answer;

			post(project);
		}
		#endregion

		/// <summary>
		/// Pending completion callbacks and the progress sink, shared between the request methods
		/// above and the pipe handler. The EXPORT_PROJECT and EDIT_PROJECT answers clear them.
		/// </summary>
		private static Action<vim.ExportArgs> _doImportAnswer = null;
		private static ProgressAsyncInterface _progress = null;
		private static Action<ResultInfo> _doEditAnswer = null;



		#region LighterID
		/// <summary>
		/// Notification and reply ids sent to the host. Post masks them to six bits, so the values
		/// here (0 to 18) must stay below 64, and the member order must be kept because the values
		/// are implicit.
		/// </summary>
		public enum LighterID
		{
			LighterResult = 0,
			CFlag = LighterResult + 1,
			UserLicenses = CFlag + 1,
			ProjectAccess = UserLicenses + 1,
			Ticket = ProjectAccess + 1,
			InvalidTicket = Ticket + 1,
			Progress = InvalidTicket + 1,
			MarkerList = Progress + 1,
			MarkerAdd = MarkerList + 1,
			MarkerCommentList = MarkerAdd + 1,
			NotificationMarkerAdd = MarkerCommentList + 1,
			NotificationMarkerDelete = NotificationMarkerAdd + 1,
			NotificationMarkerComment = NotificationMarkerDelete + 1,
			NotificationMarkerEdit = NotificationMarkerComment + 1,
			NotificationNetworkClient = NotificationMarkerEdit + 1,
			NotificationConnectionChanged = NotificationNetworkClient + 1,
			NotificationCloseApllication = NotificationConnectionChanged + 1,
			NotificationSplitVimed = NotificationCloseApllication + 1,
			Unknown = NotificationSplitVimed + 1
		};
		#endregion

		#region LighterProtoID
		/// <summary>
		/// Channels for serialized messages. They are sent with bit 6 of the header set.
		/// </summary>
		public enum LighterProtoID
		{
			ProtoMarkerApi = 0,
			ProtoViewpointApi = ProtoMarkerApi + 1,
			ProtoSaveVimProjApi = ProtoViewpointApi + 1,
			Unknown = ProtoSaveVimProjApi + 1
		};
		#endregion

		#region progress
		private static object progressLock = new object();
		#endregion

		#region log files

		/// <summary>
		/// This holds a log-file request until BelbevikStart supplies the editor log path.
		/// </summary>
		private static System.Action<List<string>> doRequestLogAnswer = null;
		/// <summary>
		/// Answers at once with the log paths when the editor log path is already known. Otherwise
		/// it keeps the answer until BelbevikStart supplies the path, replacing any earlier pending
		/// request.
		/// </summary>
		internal static void doRequestLogFiles(System.Action<List<string>> answer)
		{
			if (answer == null)
			{
				Log.Write("doRequestLogFiles : answer = null");
				return;
			}

			if (string.IsNullOrEmpty(RevisionControl.EditorLogPath))
			{
				doRequestLogAnswer = answer;
			}
			else
			{
				answer(makeLogPathList());
			}
		}

		/// <summary>
		/// The editor log path comes first and is added without a check; this process's own log
		/// follows only when one is set.
		/// </summary>
		static List<string> makeLogPathList()
		{
			List<string> list = new List<string>();
			list.Add(RevisionControl.EditorLogPath);
			if (!string.IsNullOrEmpty(LogHelper.LogFilePath))
				list.Add(LogHelper.LogFilePath);

			return list;
		}

		#endregion

		#region network_client

		/// <summary>
		/// Keeps a copy of the last reported state of a network user so that update can send only
		/// the fields that changed.
		/// </summary>
		private class NetworkUserExt : amazon.lib.Notifier.NetworkUser
		{
			/// <summary>
			/// These constants are the JSON keys used in notifications to the host. userId and
			/// cameraShare_State are public because NetworkClient writes them directly.
			/// </summary>
			public const string userId = "userId";
			const string isLocal = "isLocal";
			const string firstName = "firstName";
			const string lastName = "lastName";
			const string cameraShare_StatePrev = "cameraShare_StatePrev";
			public const string cameraShare_State = "cameraShare_State";
			const string cameraShare_Master = "cameraShare_Master";
			const string cameraShare_JoinRequests = "cameraShare_JoinRequests";
			const string cameraShare_Slaves = "cameraShare_Slaves";
			const string cameraShare_SwapRequest = "cameraShare_SwapRequest";

			public string _UserId;
			public bool _IsLocal;
			public string _FirstName;
			public string _LastName;
			public NetworkUser.CameraShareState _CameraShare_StatePrev;
			public NetworkUser.CameraShareState _CameraShare_State;
			public NetworkUser _CameraShare_Master;
			public int _CameraShare_JoinRequests;
			public int _CameraShare_Slaves;
			public bool _CameraShare_SwapRequest;

			/// <summary>
			/// Compares each cached field with the current property, copies changed values into
			/// both the cache and data, and returns whether anything changed. A user without an id
			/// returns false with empty data. On the first call every field starts at its default,
			/// so each non-default value is reported; for example, a new user with names set yields
			/// userId, firstName and lastName. The master is reported by its user id, or as an
			/// empty string when there is none.
			/// </summary>
			public bool update(out JsonData data)
			{
				bool result = false;
				data = new JsonData();

				if (String.IsNullOrEmpty(UserId))
					return false;

				if (_UserId != UserId)
				{ _UserId = UserId; data[userId] = UserId; result = true; }

				if (_IsLocal != IsLocal)
				{ _IsLocal = IsLocal; data[isLocal] = IsLocal; result = true; }

				if (_FirstName != FirstName)
				{ _FirstName = FirstName; data[firstName] = FirstName; result = true; }

				if (_LastName != LastName)
				{ _LastName = LastName; data[lastName] = LastName; result = true; }

				if (_CameraShare_StatePrev != CameraShare_StatePrev)
				{ _CameraShare_StatePrev = CameraShare_StatePrev; data[cameraShare_StatePrev] = (int)CameraShare_StatePrev; result = true; }

				if (_CameraShare_State != CameraShare_State)
				{ _CameraShare_State = CameraShare_State; data[cameraShare_State] = (int)CameraShare_State; result = true; }

				if (_CameraShare_Master != CameraShare_Master)
				{ _CameraShare_Master = CameraShare_Master; data[cameraShare_Master] = CameraShare_Master != null ? CameraShare_Master.UserId : ""; result = true; }

				if (_CameraShare_JoinRequests != CameraShare_JoinRequests)
				{ _CameraShare_JoinRequests = CameraShare_JoinRequests; data[cameraShare_JoinRequests] = CameraShare_JoinRequests; result = true; }

				if (_CameraShare_Slaves != CameraShare_Slaves)
				{ _CameraShare_Slaves = CameraShare_Slaves; data[cameraShare_Slaves] = CameraShare_Slaves; result = true; }

				if (_CameraShare_SwapRequest != CameraShare_SwapRequest)
				{ _CameraShare_SwapRequest = CameraShare_SwapRequest; data[cameraShare_SwapRequest] = CameraShare_SwapRequest; result = true; }

				return result;
			}

			public NetworkUserExt(string userId, string firstName, string lastName, string avatarUrl, string eMail)
				: base(userId, firstName, lastName, avatarUrl, eMail)
			{
			}
		}

		/// <summary>
		/// Turns camera-sharing events of the base network client into NotificationNetworkClient
		/// messages tagged with an onCmd value, and turns host requests carrying opCmd into calls
		/// on the base class.
		/// </summary>
		private class NetworkClient : amazon.lib.Notifier.NetworkBaseClient
		{
			/// <summary>
			/// The values of _OnCmd and _OpCmd are exchanged with the host as integers, so the
			/// member order must match the host's numbering.
			/// </summary>
			public enum _OnCmd
			{
				OnNetworkUser_SyncStates,		// 0
				OnNetworkUser_Joined,	// 1
				OnNetworkUser_Leaved,	// 2
				OnNetworkUser_Sync, // 3

				OnCameraShare_LocalUser_State, // 4
				OnCameraShare_RequestJoin,		// 5 
				OnCameraShare_AnswerJoin_Ok,	// 6
				OnCameraShare_AnswerJoin_Cancel, // 7
				OnCameraShare_RequestSwap,		// 8 
				OnCameraShare_AnswerSwap_Ok,	// 9
				OnCameraShare_AnswerSwap_Cancel, // 10

				OnSetCameraControl, //11
				OnGetCameraPosition //12
			};

			public enum _OpCmd
			{
				OpCameraShare_Request_Join,
				OpCameraShare_Answer_Join_Cancel,

				OpCameraShare_Request_Swap,
				OpCameraShare_Answer_Swap_Cancel,

				OpCameraShare_JoinToMaster,
				OpCameraShare_BreakFromMaster,
				OpCameraShare_BreakSlave,
				OpCameraShare_BreakMaster,

				OpCameraShare_SwapSlave,
				OpCameraPosition
			};

			private const string onCmd = "onCmd";
			private const string opCmd = "opCmd";
			/// <summary>
			/// The shared base instance cast to this type; null when it is absent or of another
			/// type.
			/// </summary>
			public static NetworkClient Client { get { return amazon.lib.Notifier.NetworkBaseClient.Instance as NetworkClient; } }

			/// <summary>
			/// Makes the base class create NetworkUserExt objects, which the handlers below cast to
			/// without checking.
			/// </summary>
			public override amazon.lib.Notifier.NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
			{
				return new NetworkUserExt(userId, firstName, lastName, avatarUrl, eMail);
			}

			/// <summary>
			/// update refreshes the cache first, and onCmd and userId are then always written, so
			/// the message carries the id even when nothing else changed.
			/// </summary>
			protected override void OnNetworkUser_Joined(amazon.lib.Notifier.NetworkUser user)
			{
				NetworkUserExt user_ = user as NetworkUserExt;
				if (!String.IsNullOrEmpty(user_.UserId))
				{
					JsonData data;
					user_.update(out data);

					data[onCmd] = (int)_OnCmd.OnNetworkUser_Joined;
					data[NetworkUserExt.userId] = user_.UserId;
					Post(LighterID.NotificationNetworkClient, data);
				}
			}

			protected override void OnNetworkUser_Leaved(amazon.lib.Notifier.NetworkUser user)
			{
				NetworkUserExt user_ = user as NetworkUserExt;
				if (!String.IsNullOrEmpty(user_.UserId))
				{
					JsonData data;
					user_.update(out data);

					data[onCmd] = (int)_OnCmd.OnNetworkUser_Leaved;
					data[NetworkUserExt.userId] = user_.UserId;
					Post(LighterID.NotificationNetworkClient, data);
				}
			}

			/// <summary>
			/// Sends one OnNetworkUser_Sync message per user whose state changed, then always a
			/// closing OnNetworkUser_SyncStates marker, even when there is no current room.
			/// </summary>
			protected override void OnNetworkUser_SyncStates()
			{
				if (CurrentEvvirelRoom != null)
				{
					foreach (amazon.lib.Notifier.NetworkUser u in CurrentEvvirelRoom.Users.Values)
					{
						NetworkUserExt user_ = u as NetworkUserExt;
						JsonData data;
						if (user_.update(out data))
						{
							data[onCmd] = (int)_OnCmd.OnNetworkUser_Sync;
							data[NetworkUserExt.userId] = user_.UserId;
							Post(LighterID.NotificationNetworkClient, data);
						}
					}
				}
				{
					JsonData data = new JsonData();
					data[onCmd] = (int)_OnCmd.OnNetworkUser_SyncStates;
					Post(LighterID.NotificationNetworkClient, data);
				}
			}

			/// <summary>
			/// "opCmd" is read with the indexer, so it must be present. user is null when "userId"
			/// is missing, there is no room or the id is unknown, and is passed on as it is. Join
			/// and swap requests are followed by a state sync so the host sees the new flags at
			/// once.
			/// </summary>
			protected internal void _OpEvent(JsonData data)
			{
				_OpCmd cmd = (_OpCmd)data[opCmd].GetInt();
				String userId = null;
				amazon.lib.Notifier.NetworkUser user = null;
				if (data.TryGetValue("userId", out userId) && CurrentEvvirelRoom != null)
				{
					CurrentEvvirelRoom.Users.TryGetValue(userId, out user);
				}

				switch (cmd)
				{
					case _OpCmd.OpCameraShare_Request_Join:
						OpCameraShare_Request_Join(user);
						OnNetworkUser_SyncStates();
						break;
					case _OpCmd.OpCameraShare_Answer_Join_Cancel:
						OpCameraShare_Answer_Join_Cancel(user);
						break;
					case _OpCmd.OpCameraShare_Request_Swap:
						OpCameraShare_Request_Swap(user);
						OnNetworkUser_SyncStates();
						break;
					case _OpCmd.OpCameraShare_Answer_Swap_Cancel:
						OpCameraShare_Answer_Swap_Cancel(user);
						break;
					case _OpCmd.OpCameraShare_JoinToMaster:
						OpCameraShare_JoinToMaster(user);
						break;
					case _OpCmd.OpCameraShare_BreakFromMaster:
						OpCameraShare_BreakFromMaster(user);
						break;
					case _OpCmd.OpCameraShare_BreakSlave:
						OpCameraShare_BreakSlave(user);
						break;
					case _OpCmd.OpCameraShare_BreakMaster:
						OpCameraShare_BreakMaster();
						break;
					case _OpCmd.OpCameraShare_SwapSlave:
						OpCameraShare_SwapSlave(user);
						break;
					case _OpCmd.OpCameraPosition:
						OpCameraPosition(data);
						break;
					default:
						break;
				}
			}

			#region _OE
			/// <summary>
			/// The local user's cache is refreshed first, then cameraShare_State is set from the
			/// argument, replacing whatever update wrote under that key.
			/// </summary>
			protected override void OnCameraShare_LocalUser_State(amazon.lib.Notifier.NetworkUser.CameraShareState state)
			{
				JsonData data;
				(LocalUser as NetworkUserExt).update(out data);
				data[onCmd] = (int)_OnCmd.OnCameraShare_LocalUser_State;
				data[NetworkUserExt.cameraShare_State] = (int)state;
				Post(LighterID.NotificationNetworkClient, data);
			}

			protected override void OnCameraShare_RequestJoin(amazon.lib.Notifier.NetworkUser master)
			{
				JsonData data = new JsonData();
				data[onCmd] = (int)_OnCmd.OnCameraShare_RequestJoin;
				data[NetworkUserExt.userId] = master.UserId;
				Post(LighterID.NotificationNetworkClient, data);
			}
			protected override void OnCameraShare_AnswerJoin_Ok(amazon.lib.Notifier.NetworkUser slave)
			{
				JsonData data = new JsonData();
				data[onCmd] = (int)_OnCmd.OnCameraShare_AnswerJoin_Ok;
				data[NetworkUserExt.userId] = slave.UserId;
				Post(LighterID.NotificationNetworkClient, data);
			}
			protected override void OnCameraShare_AnswerJoin_Cancel(amazon.lib.Notifier.NetworkUser slave)
			{
				JsonData data = new JsonData();
				data[onCmd] = (int)_OnCmd.OnCameraShare_AnswerJoin_Cancel;
				data[NetworkUserExt.userId] = slave.UserId;
				Post(LighterID.NotificationNetworkClient, data);
			}
			protected override void OnCameraShare_RequestSwap(amazon.lib.Notifier.NetworkUser slave)
			{
				JsonData data = new JsonData();
				data[onCmd] = (int)_OnCmd.OnCameraShare_RequestSwap;
				data[NetworkUserExt.userId] = slave.UserId;
				Post(LighterID.NotificationNetworkClient, data);
			}
			protected override void OnCameraShare_AnswerSwap_Ok(amazon.lib.Notifier.NetworkUser master)
			{
				JsonData data = new JsonData();
				data[onCmd] = (int)_OnCmd.OnCameraShare_AnswerSwap_Ok;
				data[NetworkUserExt.userId] = master.UserId;
				Post(LighterID.NotificationNetworkClient, data);
			}
			protected override void OnCameraShare_AnswerSwap_Cancel(amazon.lib.Notifier.NetworkUser master)
			{
				JsonData data = new JsonData();
				data[onCmd] = (int)_OnCmd.OnCameraShare_AnswerSwap_Cancel;
				data[NetworkUserExt.userId] = master.UserId;
				Post(LighterID.NotificationNetworkClient, data);
			}

			const string remoteControl = "remote";

			protected override void OnSetCameraControl(bool bRemoteControl)
			{
				JsonData data = new JsonData();
				data[onCmd] = (int)_OnCmd.OnSetCameraControl;
				data[remoteControl] = bRemoteControl;
				Post(LighterID.NotificationNetworkClient, data);
			}

			const string cameraPosition = "campos";
			protected override void OnGetCameraPosition(float[] raw)
			{
				JsonData data = new JsonData();
				data[onCmd] = (int)_OnCmd.OnGetCameraPosition;
				// Camera positions travel as the letter-encoded float bytes produced by
				// Program.ToString.
				data[cameraPosition] = Program.ToString(raw);
				Post(LighterID.NotificationNetworkClient, data);
			}

			#endregion

			#region _OP
			private float[] cameraPos;
			/// <summary>
			/// Stores the host's camera position, which is sent only when the base class calls
			/// OnPostCameraPosition. A string whose length is not a multiple of 8 decodes to null,
			/// and sending is then skipped.
			/// </summary>
			void OpCameraPosition(JsonData args)
			{
				float[] raw = Program.ToFloats(args[cameraPosition].ToString());
				cameraPos = raw;
			}

			protected override void OnPostCameraPosition()
			{
				if (cameraPos == null) { return; }
				PostCameraPosition(cameraPos);
			}
			#endregion

			protected override bool IsConnectionEnable { get { return false; } }

			/// <summary>
			/// Sets the local player's project access to 1, marks it as owner, and adds the
			/// camera-sync properties, including a mask with all bits set.
			/// </summary>
			public NetworkClient()
			{
				LocalEvvirelPlayer.CustomProperties[(int)NetworkFunctionsNames.UserSettings.Key.projectAccess].asInt.val = 1;
				LocalEvvirelPlayer.Flags = Notifier.protocol.ActorFlag.Owner;

				byte[] mask = new byte[8] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, };
				LocalEvvirelPlayer.CustomProperties.Add((int)NetworkFunctionsNames.UserSettings.Key.cameraSyncMask, new Notifier.protocol.Obj(mask));
				LocalEvvirelPlayer.CustomProperties.Add((int)NetworkFunctionsNames.UserSettings.Key.cameraSyncFrequency, new Notifier.protocol.Obj(60.0f));
				LocalEvvirelPlayer.CustomProperties.Add((int)NetworkFunctionsNames.UserSettings.Key.requestSyncPeriod, new Notifier.protocol.Obj(1000.0f));
				LocalEvvirelPlayer.CustomProperties.Add((int)NetworkFunctionsNames.UserSettings.Key.feetHeight, new Notifier.protocol.Obj(5.5f));
				LocalEvvirelPlayer.CustomProperties.Add((int)NetworkFunctionsNames.UserSettings.Key.colorsResolution, new Notifier.protocol.Obj((int)-1));
				LocalEvvirelPlayer.CustomProperties.Add((int)NetworkFunctionsNames.UserSettings.Key.colorsLoDFactor, new Notifier.protocol.Obj((int)0));
			}
		}

		#endregion

		#region pipe

		/// <summary>
		/// ppIn receives requests from the host; ppOut carries replies and notifications back to
		/// it.
		/// </summary>
		private static NamedPipeClientStream ppIn = null;
		private static ManualResetEvent ppEventRead = null;
		/// <summary>
		/// Shared by the asynchronous one-byte id read and by readMsg. It grows to fit the largest
		/// payload and never shrinks.
		/// </summary>
		private static byte[] readBuf = new byte[1024];
		/// <summary>
		/// Holds the 5-byte frame header: one id byte and four length bytes.
		/// </summary>
		private static byte[] writeBuf = new byte[5];
		private static NamedPipeClientStream ppOut = null;
		/// <summary>
		/// Serializes writers so that one thread's header and payload are never interleaved with
		/// another thread's, and keeps ppOut from being closed in the middle of a write.
		/// </summary>
		private static object ppOutLock = new object();

		/// <summary>
		/// Writes one id byte, then the length as four little-endian bytes with the top bit
		/// cleared, then the payload. For example, a 300-byte Progress message (id 6) gets the
		/// header 06 2C 01 00 00. Nothing is written once the output pipe is closed.
		/// </summary>
		private static void writeMsg(int id, byte[] buf, int len)
		{
			lock (ppOutLock)
			{
				if (ppOut == null)
					return;

				writeBuf[0] = (byte)(id & 0xff);
				writeBuf[1] = (byte)(len & 0xff);
				writeBuf[2] = (byte)((len >> 8) & 0xff);
				writeBuf[3] = (byte)((len >> 16) & 0xff);
				writeBuf[4] = (byte)((len >> 24) & 0x7f);
				ppOut.Write(writeBuf, 0, writeBuf.Length);
				if (len != 0)
					ppOut.Write(buf, 0, len);
			}
		}

		private static void writeMsg(int id, JsonData jsonData)
		{
			if (jsonData != null)
			{
				// A null object is sent as a header with length 0.
				byte[] bytes = Encoding.UTF8.GetBytes(JsonMapper.ToJson(jsonData));
				writeMsg(id, bytes, bytes.Length);
				return;
			}
			writeMsg(id, (byte[])null, 0);
		}

		private static void writeMsg(int id, MemoryStream stream)
		{
			if (stream != null)
			{
				// GetBuffer avoids a copy; only the first Length bytes of the buffer are sent.
				writeMsg(id, stream.GetBuffer(), (int)stream.Length);
				return;
			}
			writeMsg(id, (byte[])null, 0);
		}

		/// <summary>
		/// Sends a notification with the id masked to six bits and bits 6 and 7 clear. Returns
		/// false when the pipe is closed or the write throws IOException.
		/// </summary>
		private static bool Post(LighterID id, JsonData args)
		{
			if (ppOut == null)
				return false;

			try
			{
				writeMsg((int)id & 63, args);
			}
			catch (IOException)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same as the JSON overload, but with bit 6 set to mark a serialized payload.
		/// </summary>
		private static bool Post(LighterProtoID id, MemoryStream stream)
		{
			if (ppOut == null)
				return false;

			try
			{
				writeMsg(((int)id & 63) | 64, stream);
			}
			catch (IOException)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the four length bytes that follow the id byte, then the payload into readBuf, and
		/// returns the length, or -1 when the pipe ends early. The length is little-endian with the
		/// top bit masked, so 2C 01 00 00 means 300. A short first read of the four bytes is
		/// treated as end of stream. The length read overwrites readBuf from index 0, so callers
		/// must take the id byte before calling this.
		/// </summary>
		private static int readMsg()
		{
			int bytesRead = ppIn.Read(readBuf, 0, 4);
			if (bytesRead != 4)
				return -1;

			int len = readBuf[0] & 0xff;
			len |= (readBuf[1] << 8) & 0xff00;
			len |= (readBuf[2] << 16) & 0xff0000;
			len |= (readBuf[3] << 24) & 0x7f000000;

			if (len != 0)
			{
				if (readBuf == null || len > readBuf.Length)
					readBuf = new byte[len];

				int offset = 0;
				while (offset < len)
				{
					bytesRead = ppIn.Read(readBuf, offset, len - offset);
					offset += bytesRead;
					if (bytesRead <= 0)
						return -1;
				}
			}
			return len;
		}

		/// <summary>
		/// A zero-length payload returns true with jsonData null.
		/// </summary>
		private static bool readMsg(out JsonData jsonData)
		{
			jsonData = null;
			int len = readMsg();
			if (len < 0)
				return false;

			if (len > 0)
			{
				string text = EncodingUTF8.GetString(readBuf, 0, len);
				jsonData = JsonMapper.ToObject(text);
			}
			return true;
		}

		/// <summary>
		/// The stream wraps readBuf without copying, so its contents are valid only until the next
		/// read from the pipe.
		/// </summary>
		private static bool readMsg(out MemoryStream stream)
		{
			stream = null;
			int len = readMsg();
			if (len < 0)
				return false;

			if (len > 0)
				stream = new MemoryStream(readBuf, 0, len);

			return true;
		}

		private static void readCallback(IAsyncResult ar)
		{
			ppEventRead.Set();
		}

		/// <summary>
		/// Joins the tokens with single spaces.
		/// </summary>
		private static string getArgsString(string[] args)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string arg in args)
			{
				if (sb.Length != 0)
					sb.Append(' ');
				sb.Append(arg);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Finds key among the tokens and joins the tokens after it until one starts with '-'; a
		/// token that opens a double-quoted run keeps '-' tokens as values until a token ends with
		/// a quote. Surrounding quotes are then stripped. For the tokens -comment, "fix, it" and
		/// -sync, the result is fix it. Returns false with the default when key is absent or is the
		/// last token, and true with an empty string when the next token is itself a flag.
		/// </summary>
		private static bool getCmdLineParam(string[] args, string key, out string res, string @default = "")
		{
			res = @default;
			int index = Array.IndexOf(args, key);
			if (index >= 0 && index < args.Length - 1)
			{
				res = "";
				string arg = args[index + 1];
				bool quoted = arg.Length > 0 && args[index + 1][0] == '"';
				for (; index < args.Length - 1; ++index)
				{
					arg = args[index + 1];
					if (arg.Length > 0)
					{
						if (arg[arg.Length - 1] == '"')
							quoted = false;
						if (!quoted && arg[0] == '-')
							break;
					}
					if (res.Length != 0)
						res = res + " ";
					res = res + arg;
				}
				res = res.Trim(new char[] { '"' });
				return true;
			}
			return false;
		}

		/// <summary>
		/// Creates an outbound, message-mode pipe server that allows a single instance and is
		/// opened for asynchronous use.
		/// </summary>
		private static NamedPipeServerStream createNamedPipe()
		{
			return new NamedPipeServerStream("$lighterPipe$", PipeDirection.Out, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
		}

		/// <summary>
		/// logStream is always returned as null. The method starts the log file when asked and
		/// subscribes a handler that forwards every revision-control progress event to the host
		/// with score info. If posting throws IOException, the handler unsubscribes itself and
		/// throws UserCancelException. The removal matches the subscription because both delegates
		/// wrap Invoke on the same updateProgress instance.
		/// </summary>
		private static void CreateLogPipe2(bool bCreateLogFile, out StreamWriter logStream)
		{
			logStream = null;
			if (bCreateLogFile)
			{
				LogHelper.InitializeLog("belbevik", null, null);
			}

			Action<object, BelbevikProgressArgs> updateProgress = null;
			updateProgress = (obj, pargs) =>
			{
				try
				{
					postProgressEvent(pargs.Value * 100f, pargs.Message, 0, ScoreCounter.GetScoreInfo());
				}
				catch (IOException)
				{
					if (updateProgress != null)
						RevisionControl.progressCallback -= new EventHandler<BelbevikProgressArgs>(updateProgress.Invoke);
					throw new RevisionControl.UserCancelException();
				}
			};
			RevisionControl.progressCallback += new EventHandler<BelbevikProgressArgs>(updateProgress.Invoke);
		}

		#endregion

		#region Posting
		/// <summary>
		/// Logs the usage text and also returns it.
		/// </summary>
		public static string PrintUsing()
		{
			string s = @"Invalid args. Usage :" +
				"\n[-dir NAME] [-admin] " +
				"\n[-list] " +
				"\n[[-project NAME_OR_PATH] [-checkin] [-checkout]] [[-bucket PATH] [-sync]] [-comment TEXT]";
			Log.Write(s);
			return s;
		}

		/// <summary>
		/// Encodes each float's four bytes, in BitConverter's byte order, as two letters from A to
		/// P: one for the high nibble and one for the low nibble. On a little-endian machine, 1.0f
		/// has the bytes 00 00 80 3F and becomes AAAAIADP. The result always has 8 characters per
		/// float.
		/// </summary>
		public static string ToString(float[] floats)
		{
			int count = floats.Length;

			System.Text.StringBuilder sb = new System.Text.StringBuilder(count * 4 * 2);
			for (int i = 0; i < count; ++i)
			{
				byte[] bytes = BitConverter.GetBytes(floats[i]);
				for (int j = 0; j < 4; ++j)
				{
					byte b = bytes[j];
					char c1 = (char)('A' + b / 16);
					char c2 = (char)('A' + b % 16);
					sb.Append(c1);
					sb.Append(c2);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reverses ToString. Returns null when the length is not a multiple of 8; otherwise each
		/// pair of letters gives one byte, so AAAAIADP decodes back to 1.0f. Characters outside A
		/// to P are not checked.
		/// </summary>
		public static float[] ToFloats(string str)
		{
			int count = str.Length;

			if (count % 8 != 0)
				return null;

			count = count / 8;
			float[] floats = new float[count];
			byte[] bytes = new byte[4];

			int index = 0;
			for (int i = 0; i < count; ++i)
			{
				for (int j = 0; j < 4; ++j)
				{
					char c1 = str[index++];
					char c2 = str[index++];
					byte b = (byte)((c1 - 'A') * 16 + (c2 - 'A'));
					bytes[j] = b;
				}
				floats[i] = BitConverter.ToSingle(bytes, 0);
			}
			return floats;
		}

		/// <summary>
		/// The pending read and its callback are static so the dispatcher action can end one read
		/// and start the next.
		/// </summary>
		private static IAsyncResult asyncReadPipeResult = null;
		private static AsyncCallback asyncReadPipeCallback = null;
		/// <summary>
		/// Runs on an I/O thread when the one-byte id read completes, and moves all work onto the
		/// WPF dispatcher, so requests are handled one at a time on the UI thread. An id read that
		/// returns anything other than one byte means the host closed the pipe, and the app exits.
		/// For example, the id byte 0xC1 has bit 7 (synchronous) and bit 6 (serialized) set,
		/// leaving id 1, which is BelbevikProtoViewsApi.
		/// </summary>
		static void readPipeCallback(IAsyncResult ar)
		{
			Log.Write(GlobalConfig.LogFlag.MyCondition, "dbg_pipe: receive message");

			Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
			() =>
			{
				Log.Write(GlobalConfig.LogFlag.MyCondition, "dbg_pipe: process message");

				int bytesRead = 0;
				try
				{
					bytesRead = ppIn.EndRead(asyncReadPipeResult);
				}
				catch (Exception e)
				{
					Log.Write("Server EndRead exception: {0}", e.ToString());
				}

				// A failed EndRead leaves bytesRead at 0, so it exits the same way as a closed
				// pipe.
				if (bytesRead != 1)
				{
					(Application.Current as BelbevikGUI.App).OnServerExit(0);
					return;
				}

				// The id must be taken here, before readMsg overwrites readBuf from its start.
				int id = readBuf[0];

				bool isSend = (id & 128) != 0;
				bool isProto = (id & 64) != 0;
				id = (id & 63);

				if (isProto)
				{
					Log.Write(GlobalConfig.LogFlag.MyCondition, $"dbg_pipe: proto_message: id: {(BelbevikProtoID)id} isSend: {isSend} ");
					MemoryStream mem_args;
					if (!readMsg(out mem_args))
					{
						(Application.Current as BelbevikGUI.App).OnServerExit(0);
						return;
					}

					MemoryStream mem_result = null;
					try
					{
						if (!disassemble((BelbevikProtoID)id, isSend, mem_args, out mem_result))
						{
							(Application.Current as BelbevikGUI.App).OnServerExit(0);
							return;
						}
					}
					catch (Exception e)
					{
						Log.Write("Server disassemble exception: {0}", e.ToString());
					}

					// Replies echo the request id with bits 7 and 6 set. A null result is sent as
					// a zero-length payload.
					if (isSend)
						writeMsg(id | 128 | 64, mem_result);
				}
				else
				{
					Log.Write(GlobalConfig.LogFlag.MyCondition, $"dbg_pipe: message: id: {(BelbevikID)id} isSend: {isSend} ");
					JsonData args;
					if (!readMsg(out args))
					{
						(Application.Current as BelbevikGUI.App).OnServerExit(0);
						return;
					}

					JsonData result = null;
					try
					{
						if (!disassemble((BelbevikID)id, isSend, args, out result))
						{
							(Application.Current as BelbevikGUI.App).OnServerExit(0);
							return;
						}
					}
					catch (Exception e)
					{
						Log.Write("Server disassemble exception: {0}", e.ToString());
					}

					// JSON replies carry bit 7 only.
					if (isSend)
						writeMsg(id | 128, result);

				}

				try
				{
					// Only one read is outstanding at a time, and it starts only after the
					// previous message was fully handled, so messages are processed in arrival
					// order.
					asyncReadPipeResult = ppIn.BeginRead(readBuf, 0, 1, asyncReadPipeCallback, null);
				}
				catch (Exception e)
				{
					Log.Write("Server BeginRead exception: {0}", e.ToString());
					(Application.Current as BelbevikGUI.App).OnServerExit(0);
				}

			}));
		}

        /// <summary>
        /// Arms the first one-byte read after ServerStart has connected ppIn; returns false if that
        /// read cannot be started.
        /// </summary>
        public static bool ServerStartRead()
		{
			Log.Write(GlobalConfig.LogFlag.MyCondition, "dbg_pipe: ServerStartRead");

			asyncReadPipeCallback = new AsyncCallback(readPipeCallback);
			try
			{
				asyncReadPipeResult = ppIn.BeginRead(readBuf, 0, 1, asyncReadPipeCallback, null);
				Log.Write(GlobalConfig.LogFlag.MyCondition, $"dbg_pipe: ServerStartRead.BeginRead ended ({asyncReadPipeResult})");
			}
			catch (Exception e)
			{
				Log.Write("Server BeginRead exception: {0}", e.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Installs callbacks that keep two capability flags as 0 or 1 DWORD values under a
		/// per-user registry key. Reading leaves caps unchanged when the key is missing and reports
		/// success anyway. Writing does nothing when the key is missing, because OpenSubKey does
		/// not create it.
		/// </summary>
		private static void initUserCapsReadWriteCallbacks()
		{
			const string ViewerRegKey = "Software\\Daltalia\\Evvirel Viewer";
			const string IssuesKey = "cloud.issues_h3295540016";
			const string screenSharingKey = "cloud.screenSharing_h4156002526";

			ralveto.Utils.ReadUserCapsFunc = delegate (ref vim.UserInfo.Capabilities caps)
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ViewerRegKey))
				{
					if (key != null)
					{
						caps.Issues = (int)key.GetValue(IssuesKey, 0) != 0;
						caps.ScreenSharing = (int)key.GetValue(screenSharingKey, 0) != 0;
					}
				}
				return true;
			};

			ralveto.Utils.WriteUserCapsFunc = delegate (vim.UserInfo.Capabilities caps)
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ViewerRegKey, true))
				{
					if (key != null)
					{
						key.SetValue(IssuesKey, caps.Issues ? 1 : 0);
						key.SetValue(screenSharingKey, caps.ScreenSharing ? 1 : 0);
					}
				}
			};
		}

		/// <summary>
		/// With "-language" followed by a culture name such as en-US, that culture becomes the
		/// default for new threads and the current culture of this thread.
		/// </summary>
		private static void InitLocale(string[] args)
		{
			string lang;
			if (getCmdLineParam(args, "-language", out lang))
			{
				var ci = System.Globalization.CultureInfo.CreateSpecificCulture(lang);
				System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
				System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
				System.Threading.Thread.CurrentThread.CurrentCulture = ci;
				System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
			}
		}

		/// <summary>
		/// Requires -server or -saver followed by an app name; with neither, it returns false and
		/// nothing is started. The log and locale are set up first, then both pipes connect, each
		/// Connect blocking until the host's pipe exists. With -server 7, the pipes are
		/// $lighterPipeV4Out7$ for input and $lighterPipeV4In7$ for output. -saver uses
		/// vimSaverPipe instead and returns right after setting the host app, skipping web setup,
		/// the network client and the listeners.
		/// </summary>
		public static bool ServerStart(string[] args, bool webInit)
		{
			string appName = "0";
			bool firstApp = getCmdLineParam(args, "-server", out appName);
			if (!firstApp && !getCmdLineParam(args, "-saver", out appName))
				return false;

			StreamWriter logStream;
			CreateLogPipe2(true, out logStream);

			InitLocale(args);


			string pipeName = firstApp ? "lighterPipe" : "vimSaverPipe";
			string buildVer = "V4";

			// The host's output pipe is this process's input, so each name is the opposite of its
			// direction here. ppIn is opened for asynchronous use because it is read with
			// BeginRead; ppOut is written synchronously.
			ppIn = new NamedPipeClientStream(".", String.Format("${0}{2}Out{1}$", pipeName, appName, buildVer), PipeDirection.In, PipeOptions.Asynchronous);
			ppOut = new NamedPipeClientStream(".", String.Format("${0}{2}In{1}$", pipeName, appName, buildVer), PipeDirection.Out, PipeOptions.None);

			ppIn.Connect();
			ppOut.Connect();

			if (!firstApp)
			{
				string enterprise = null;
				getCmdLineParam(args, "-enterprise", out enterprise, null);
				// The enterprise flag is on only for the exact text true.
				vim.HostApp.set(HostApp.Runtime.Embedded
							   , HostApp.Id.Vim
							   , enterprise == "true"
							   );
				return true;
			}

			string enterprise2 = null;
			getCmdLineParam(args, "-enterprise", out enterprise2, null);

			vim.HostApp.set(HostApp.Runtime.Embedded
									, HostApp.Id.Viewer
									, enterprise2 == "true"
									);
			ralveto.Web.SecuretyProtocolUpdate();
			amazon.lib.Win.Configure();

			if (webInit)
				amazon.lib.Web.init();

			initUserCapsReadWriteCallbacks();
			new NetworkClient();
			new ralveto.ProjectParams();

			registerMarkerApiListeners();

			return true;
		}

		/// <summary>
		/// Closes the input pipe, then the output pipe under ppOutLock so no frame is cut off
		/// mid-write. Afterwards Post returns false and OnEditorSplitVimed stops waiting with an
		/// exception. Shutdown of the network client, the local HTTP server and revision control
		/// runs in a separate try, so it still runs when closing a pipe throws. All exceptions are
		/// swallowed.
		/// </summary>
		public static void ServerStop()
		{
			try
			{
				if (ppIn != null)
				{
					ppIn.Close();
					ppIn = null;
				}
				if (ppOut != null)
				{
					lock (ppOutLock)
					{
						ppOut.Close();
						ppOut = null;
					}
				}
			}
			catch { }
			try
			{
				if (NetworkClient.Client != null) NetworkClient.Client.OnApplicationQuit();
				Belbevik.HTTP.Server.End();

				RevisionControl.Terminate();

			}
			catch { }
		}
		#endregion

	}
}
