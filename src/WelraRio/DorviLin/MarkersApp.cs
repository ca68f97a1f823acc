using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DorviLin;
using amazon.lib;
using ralveto;
using vimexp;
using vim;
using Microsoft.Win32;
using BribeRo;
using System.Diagnostics;
using LitJson;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LocResources;
using Evvirel;
using Utils = ralveto.Utils;

namespace DorviLin {
#if false // Core's DorviLin.MarkersApp is the hook that AppCadMasterClient hands the calls to; this master hands itself in there
	public class MarkersApp {
		public static AppWelraRioMaster Instance
		{
			get { return AppWelraRioMaster.Instance; }
		}
	}
#endif

/// <summary>
/// Holds the single in-flight export; Exit sends the answer and shuts the application down, so it
/// ends the process's work.
/// </summary>
struct ExportRequest {
	public vim.ExportHandlerArgs args;
	public Action<byte[]> answer;
	public ProgressAsyncInterface progress;
	public AppCadMirrorClient appCad;
	public void Exit(Result result, string error_message, String user_message = null) {
		var state = new ExportStateFile (Utils.MakeLogPath());
		// A non-empty user note from the state file turns an OK result into Error.
		if (!string.IsNullOrEmpty(state.user_info))
		{
			if(result == Result.OK)
				result = Result.Error;
			SLog.Write ($"state.userInfo = '{state.user_info}'");
		}

		var sres = new vim.ExportArgs {
			res = (int)result,
			error_message = error_message,
			user_message = state.user_info + (!string.IsNullOrEmpty(user_message) ? " ("+user_message+")" : "")
		};
		// State file is removed before answering so a later run starts fresh.
		ExportStateFile.Delete(Utils.MakeLogPath());
		var str_log = $"Exit: res={result}";
		if (!string.IsNullOrEmpty(error_message))
			str_log += " error=" + error_message;
		if (!string.IsNullOrEmpty(user_message))
			str_log += " user_info=" + user_message;
		SLog.Write(str_log);
		answer (vim.ExportArgs.SerializeToBytes (sres));
		System.Windows.Application.Current.Shutdown();
	}
}

public partial class AppWelraRioMaster : AppCadMasterClient
{
	public static AppWelraRioMaster Instance;
	public Dispatcher dispatcher { get; set; }
	public string UserEMail { get; private set; }
	void webShareOnlineOnConnected(AppClient app)
	{
		if (app is AppShareMirrorClient)
		{
			var webShare = app as AppShareMirrorClient;
			webShare.eventOnOnline += (msgOnline) =>
			{
				UserEMail = msgOnline.email;
			};
		}
	}
	public override void OnConnected (AppClient app) {
		base.OnConnected (app);
		webShareOnlineOnConnected (app);
	}

	private ExportRequest export_request;
	ExportStateFile export_params_state;
	ExportStateFile timer_export_params_state;
	
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	public struct MEMORYSTATUSEX
	{
		public uint dwLength;
		public uint dwMemoryLoad;
		public ulong dwTotalPhys;
		public ulong dwAvailPhys;
		public ulong dwTotalPageFile;
		public ulong dwAvailPageFile;
		public ulong dwTotalVirtual;
		public ulong dwAvailVirtual;
		public ulong ullAvailExtendedVirtual;
	}
	[DllImport("Kernel32.dll")]
	public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
	/// <summary>
	/// Prefers the performance counter, then the Win32 call; if both fail it returns 64 GB so the
	/// low-memory check never trips.
	/// </summary>
	long getAvailMem()
	{
		try
		{
			if (avail_mem_pc != null)
				return Convert.ToInt64(avail_mem_pc.NextValue());
		}
		catch { }

		try
		{
			MEMORYSTATUSEX memStatus = new MEMORYSTATUSEX();
			// GlobalMemoryStatusEx requires dwLength set to the struct size before the call.
			memStatus.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
			if (GlobalMemoryStatusEx(ref memStatus))
			{
				return (long)memStatus.dwAvailPhys;
			}
		}
		catch { }
		return 64L * 1024L * 1024L * 1024L;
	}
	ExportState lastState = null;
	long startMem;
	long timer_startMem;
	long startAvail;
	DateTime lastChangesDateTime;
	DateTime lastMemoryChangesDateTime;
	DispatcherTimer timerTick;
	/// <summary>
	/// DateTime ticks are 100 ns, so 10000 per ms; this is 20 s.
	/// </summary>
	public const int TICK_PERIOD = 1000 * 10000 * 20; // 1000ms * 10000ticks * 20s

	// for memory monitoring
	PerformanceCounter avail_mem_pc;
	int lastRevitMemMB;
	long getCadMem()
	{
		var autoEvent = new System.Threading.AutoResetEvent(false);
		if (this.export_request.appCad != null)
		{
			this.export_request.appCad.rpc.request ("rpcRequestProcessMemory", null, (RPC.Result res, byte[] data) => {
				if (res == RPC.Result.Ok)
					this.lastRevitMemMB = MsgArgInt.Deserialize(data).val;

				autoEvent.Set();
			});

			// Waits up to 1 s; on timeout the previous reading is returned.
			if(autoEvent.WaitOne(1000))
			{
			}
			return this.lastRevitMemMB * 1024L * 1024L;
		}
		else
		{
			this.lastRevitMemMB = 0;
			return 0;
		}
	}

	class AverageData
	{
		long summ;
		long count;

		public void Add(long val)
		{
			summ += val;
			++count;
		}

		public long Get()
		{
			if (count == 0)
				return 0;
			return summ / count;
		}
	}

	AverageData diff_avg = new AverageData();

	void ResetStates()
	{
		lastState = null;
		timer_export_params_state = null;
	}

	public void Timer_Tick(object sender, EventArgs e)
	{
		// Runs only after doExport has created the timer state and, on the first pass, just takes
		// a baseline.
		if (timer_export_params_state == null)
			return;

		if (this.export_request.appCad == null)
		{
			SLog.Write($"no cad launched");
			return;
		}

		if (!IsDocumentLoaded)
		{
			SLog.Write($"no document loaded");
			return;
		}

		if (lastState == null)
		{
			lastState = new ExportState ();
			lastChangesDateTime = lastMemoryChangesDateTime = DateTime.Now;
			return;
		}
		timer_export_params_state.ReOpen ();
			
		var mem = getCadMem ();
		var memDiff = mem - timer_startMem;

		if (memDiff != 0)
			lastMemoryChangesDateTime = DateTime.Now;

		var avail = getAvailMem ();

		timer_startMem = mem;

		// Compares the last seen progress with the state file written by the exporter to tell work
		// from a stall.
		bool modelChanged = lastState.model3d != timer_export_params_state.model3d_completed;
		bool sheetChanged = lastState.sheet_index != timer_export_params_state.sheet_index;
		bool viewsChanged = lastState.views != timer_export_params_state.views_completed;

		if (
			(!lastState.model3d && timer_export_params_state.initial_model)&&modelChanged ||
			timer_export_params_state.initial_sheets&&sheetChanged ||
			timer_export_params_state.initial_views&&viewsChanged
		)
		{
			var str = "";
			if (!lastState.model3d && modelChanged)
			{
				lastState.model3d = timer_export_params_state.model3d_completed;
				str += "3D ";
			}
			if (viewsChanged)
			{
				lastState.views = timer_export_params_state.views_completed;
				str += "views ";
			}
			if (sheetChanged)
			{
				lastState.sheet_index = timer_export_params_state.sheet_index;
				str += "sheet #" + lastState.sheet_index;
			}
			lastChangesDateTime = lastMemoryChangesDateTime = DateTime.Now;
			SLog.Write("  done : " + str + " " + getMemString (mem, avail, memDiff));
		}
		else 
		{
			// The 3D model may take 7200 min; views and sheets get 60 min before counting as
			// stalled.
			int timeoutMin = 60;
			var str = "Unknown";
			if (timer_export_params_state.initial_model && !lastState.model3d && !modelChanged) {
				timeoutMin = 7200;
				str = "3D";
			}
			else if (timer_export_params_state.initial_views && !viewsChanged) {
				str = "views";
				timeoutMin = 60;
			}
			else if (timer_export_params_state.initial_sheets && !sheetChanged) {
				str = "sheet #" + (lastState.sheet_index + 1);
				timeoutMin = 60;
			}
			var diff = DateTime.Now - lastChangesDateTime;
			SLog.Write($"  processing : {str} : {Utils.MillisecToString((long)diff.TotalMilliseconds)} ({getMemString(mem, avail, memDiff)})");
			// Memory must also be flat for half the stall timeout, e.g. 30 min for a 60 min stall,
			// before acting.
			int mem_timeout = timeoutMin / 2;
			bool memoryChanged = DateTime.Now - lastMemoryChangesDateTime < TimeSpan.FromMinutes(mem_timeout);
			if (diff > TimeSpan.FromMinutes(timeoutMin))
			{
				SLog.Write($"export was not changed at last {diff.TotalMinutes.ToString("f1")}min, memoryChanged = {memoryChanged}");
				
				// Resets the stall clock so the same stall is not reported on every tick.
				lastChangesDateTime = DateTime.Now;
				if (!memoryChanged)
				{
					export_params_state.ReOpen ();
					dispatcher.BeginInvoke (
						DispatcherPriority.Normal,
						(Action)(() => {
							// Restarts only if the state file changed on reopen; otherwise the
							// export exits with an error.
							this.tryRestartCad (memoryChanged || export_params_state.changedOnReopen, 
								"Cad is not responding still " + Utils.MillisecToString(timeoutMin*60*1000));
					}));
				}
			}
		}
		
	}

	public void OnExit() {
	}
	void closeCad() {
		if (export_request.appCad != null && export_request.appCad.IsConnected) {
			rpc.action ("rpcActionCloseCad", MsgArg.SerializeToBytes(new MsgArg(){ asInt = new MsgArgInt(){ val = export_request.appCad.PeerID } }), appShare);
			export_request.appCad = null;
		}
	}

	string getMemString(long mem, long avail, long diff)
	{
		return $"mem:{mem.ToMBString()}, avail:{avail.ToMBString()}, diff:{diff.ToMBString()}";
	}
	void tryRestartCad(bool restart, string msg)
	{
		closeCad ();
		if (restart) {
			doLaunchCad();
		}
		else {
			export_request.Exit (Result.Error, "tryRestartCad : " + msg);
		}
	}

	int SheetBatchSize
	{
		get
		{
			return Utils.GlobalConfig.GetNumSheetsPerExport(50);
		}
	}

	void doExport() {
		if (export_params_state == null) {
			timer_startMem = startMem = getCadMem ();
			startAvail = getAvailMem();
			SLog.Write ("Export: {0}", DateTime.Now);
			export_params_state = new ExportStateFile(export_request.args.exportArgs.branch_folder);
			timer_export_params_state = new ExportStateFile(export_request.args.exportArgs.branch_folder);
			export_params_state.sheet_batch_size = SheetBatchSize;
			export_params_state.WriteFile();
			export_params_state.setFromParams(export_request.args.exportArgs.export_params);
			timer_export_params_state.setFromParams(export_request.args.exportArgs.export_params);
		}
		int expected_sheet_index = 0;
		if (export_params_state.initial_sheets)
		{
			int current_index = export_params_state.sheet_index;
			// Rounds back to the batch start, e.g. index 73 with batch 50 resumes at 50, so a
			// partial batch is redone.
			int ibatch = current_index - (current_index % export_params_state.sheet_batch_size);
			export_params_state.SetSheetIndex(ibatch);
			export_params_state.SetCommited(false);
			// The exporter is expected to finish exactly one batch; a different index is forced to
			// this value afterwards.
			expected_sheet_index = export_params_state.sheet_index + export_params_state.sheet_batch_size;
		}
		export_params_state.applyStateToParams(export_request.args.exportArgs.export_params);

		export_request.appCad.rpc.task ("rpcExport", vim.ExportArgs.SerializeToBytes (export_request.args.exportArgs), (RPC.Result res, byte[] data) => {
			dispatcher.BeginInvoke (
				DispatcherPriority.Normal,
				(Action)(() => {
					// The CAD was already closed by a restart or exit, so this late answer is
					// ignored.
					if (export_request.appCad == null)
					{
						SLog.Write ($"rpcExport answer : appCad == null");
						return;
					}

					export_params_state.ReOpen();
					SLog.Write ($"rpcExport answer : res = {res}, commited:{export_params_state.commited}, change:{export_params_state.changedOnReopen}");
					if (res != RPC.Result.Ok) {
						// After an RPC failure a restart is tried only if the exporter made
						// progress.
						tryRestartCad (export_params_state.changedOnReopen, $"RPC error: {res}");
					}
					else if (data == null) {
						// no arguments
						closeCad ();
						export_request.Exit (Result.Failed, "exporter return data == null");
					}
					else {
						var sres = vim.ExportArgs.Deserialize(data);
						bool done_all = true;
						if (export_request.args.exportArgs.export_params.model3d) {
							if (!export_params_state.model3d_completed)
								done_all = false;
							SLog.Write("Export : model " + (export_params_state.model3d_completed ? "comlpeted" : "uncomlpeted"));
						}
						if (export_params_state.has_more_sheets) {
							done_all = false;
							SLog.Write("Export : {0} sheets completed", export_params_state.sheet_index);
							if (export_params_state.sheet_index != expected_sheet_index)
							{
								SLog.Write(" sheet_index ({0}) != expected_sheet_index ({1})", export_params_state.sheet_index, expected_sheet_index);
								export_params_state.SetSheetIndex(expected_sheet_index);
							}
						}
						if (sres.res == (int)Result.OK && !done_all)
						{
							var mem = getCadMem ();
							var diffMem = mem - startMem;
							diff_avg.Add(diffMem);
							var avail = getAvailMem();
							var diffAvail = avail - startAvail;
							SLog.Write($"Export : continue ({getMemString(mem, avail, diffMem)}/{diff_avg.Get().ToMBString()} diff_avail:{diffAvail.ToMBString()}) : {DateTime.Now}");
							startMem = mem;
							startAvail = avail;
							
							dispatcher.BeginInvoke (
								DispatcherPriority.Normal,
								(Action)(() => {	// is a child loop and can have an memory leak
									// Continues in the same CAD only while free memory exceeds
									// three average per-batch growths; otherwise restarts it.
									if (diff_avg.Get()*3 < avail) {
										doExport();
									}
									else {
										SLog.Write("possible low memory. restarting cad...");
										closeCad();
										doLaunchCad();
									}
							}));
						} else {
							closeCad ();
							if (sres.res != (int)Result.OK) {
								// A non-OK result under a user cancel is reported as Canceled
								// instead of the exporter's code.
								if (export_request.progress.isCancelRequest())
									export_request.Exit (Result.Canceled, sres.error_message);
								else
									export_request.Exit ((Result)sres.res, sres.error_message, sres.user_message);
							} else {
								export_params_state.restoreParams(export_request.args.exportArgs.export_params);
								export_request.Exit (Result.OK, "");
							}
						}
					}
			}));
		}, export_request.progress);
	}
	bool IsDocumentLoaded
	{
		get
		{
			// Loaded means the CAD's active document matches the requested path, case-insensitive.
			return System.String.Equals(export_request.appCad.documentActive, export_request.args.cad_file_path, StringComparison.InvariantCultureIgnoreCase);
		}
	}

	int timeoutLoaingCad = 5;
	void tryLoadingCad(DateTime startLoading) {
		if (IsDocumentLoaded)
		{
			doExport ();
		}
		else if (DateTime.Now-startLoading > TimeSpan.FromMinutes (timeoutLoaingCad)) {
			ScreenshotUtil.MakeScreenshot();
			export_request.Exit (Result.Error, "Timeout Cad loading scene");
		} else {
			if (!export_request.appCad.IsConnected) {
				export_request.Exit (Result.Error, "Cad ended on open scene");
			} else {
				// Polls by re-queuing on the dispatcher so the UI thread keeps processing
				// messages.
				Thread.Sleep (1);
				dispatcher.BeginInvoke (
					DispatcherPriority.Normal,
					(Action)(() => {	// is a child loop and can have an memory leak
						tryLoadingCad (startLoading);
				}));
			}
		}
	}
	void doLoadingCad() {
		SLog.Write ("LoadingCad: {0}", DateTime.Now);
		tryLoadingCad (DateTime.Now);
	}
	void doLaunchCad() {
		string regPath = @"Software\Daltalia LLC\Evvirel4\CADs\";
		string regTimeout = "";
		// The user-level registry value wins over the machine-level one.
		regTimeout = Utils.RegGetString (Utils.HKEY_CURRENT_USER, regPath, "timeoutLoadingCad", true);
		if (String.IsNullOrEmpty(regTimeout))
			regTimeout = Utils.RegGetString (Utils.HKEY_LOCAL_MACHINE, regPath, "timeoutLoadingCad", true);

		int timeoutRes = 0;
		if(!String.IsNullOrEmpty (regTimeout) && Int32.TryParse (regTimeout, out timeoutRes)) {
			timeoutLoaingCad = timeoutRes;
		}

		SLog.Write ($"LaunchCad: {DateTime.Now}, timeout = {timeoutLoaingCad}min");

		var cad_subpath = regPath + export_request.args.cad_id;
		var cadPath = Utils.RegGetString (Utils.HKEY_CURRENT_USER, cad_subpath, regValueLocation, true);
		if (String.IsNullOrEmpty (cadPath))
			cadPath = Utils.RegGetString (Utils.HKEY_LOCAL_MACHINE, cad_subpath, regValueLocation, false);
		if (String.IsNullOrEmpty (cadPath))
		{
			export_request.Exit (Result.Error, 
				$"Location for cad_id='{export_request.args.cad_id}' not found",
				String.Format(Resources.PathToTheCadNotFound, (vim.HostApp.Id)export_request.args.cad_host_app_id));
			return;
		}
		var msg_args = new MsgArg ();
		msg_args.asStrings = new MsgStrings (){ list = new List<string>(2) };
		msg_args.asStrings.list.Add (cadPath);
		msg_args.asBool = new MsgArgBool()
		{
			val = true
		};
		var export_params = export_request.args.exportArgs.export_params;
		var nightEnv = new vim.ExportNightEnv()
		{
			path = export_request.args.cad_file_path,
			view_uuid = export_params.view_uuid,
			suppress_popups = export_params.night_suppress_all_popups
		};
		nightEnv.file_descrip = vim.ObjectDescripData.ToDictionary(export_params.file_descrip);
		if(export_params.night_worksets!= null && export_params.night_worksets.Count>0)
		{
			nightEnv.worksetUUIDs = new List<String>();
			foreach (var ws in export_params.night_worksets)
				nightEnv.worksetUUIDs.Add(ws.uuid);
			nightEnv.sync_with_central = true;
			nightEnv.sync_with_central_relinquish = export_params.night_sync_with_central_relinquish;
			SLog.Write("LaunchCad: Revit use worksets, sync = {0}", nightEnv.sync_with_central);
		}
		var nightEnvJson = LitJson.JsonMapper.ToJson(nightEnv);
		msg_args.asStrings.list.Add(nightEnvJson);
		msg_args.asStrings.list.Add("EVVIREL_EXPORT_FILE");
		// Clears old export state before launch so the new CAD does not read it.
		ExportStateFile.Delete(Utils.MakeLogPath());
		rpc.request (appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes (msg_args), (RPC.Result res_launch, byte[] data_launch) => {
			dispatcher.BeginInvoke (
				DispatcherPriority.Normal,
				(Action)(() => {
					if (res_launch != RPC.Result.Ok) {
						export_request.Exit (Result.Error, 
							$"Error launch {export_request.args.cad_id}: {cadPath} {export_request.args.cad_file_path}");
					} else {
						var peer_id = MsgArgInt.Deserialize(data_launch).val;
						// A negative peer id means the service could not start the CAD.
						if (peer_id < 0) {
							export_request.Exit (Result.Error, $"Error launch {export_request.args.cad_id}: {cadPath} {export_request.args.cad_file_path}");
						} else {
							export_request.appCad = ServiceClient.Singleton.GetApp (peer_id) as AppCadMirrorClient;
							doLoadingCad();
						}
					}
			}));
		});
	}

	public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress) {
		SLog.Write ("OnExport");
		SLog.Flush ();
		export_request.answer = answer;
		export_request.progress = progress;
		try {
			export_request.args = vim.ExportHandlerArgs.Deserialize(data);
		}
		catch (Exception ex) {
			var str = ex.ToString();
			export_request.Exit (Result.Error, "export_request.args: " + str);
			return;
		}
		// Only Revit is accepted; every other host ends the request with Failed.
		if (export_request.args.cad_host_app_id != (int)vim.HostApp.Id.Revit) {
			var str = $"Not supported handled cad: {(vim.HostApp.Id)export_request.args.cad_host_app_id}";
			export_request.Exit (Result.Failed, str);
		}
		else if (String.IsNullOrEmpty(export_request.args.cad_id)) {
			var str = $"cad_id is empty for cad: {(vim.HostApp.Id)export_request.args.cad_host_app_id}";
			var res = Resources.PathToTheCadNotFound;
			export_request.Exit (Result.Failed,
				str,
				string.Format(res,
					(vim.HostApp.Id)export_request.args.cad_host_app_id));
		} else {
			doLaunchCad ();
		}
	}
}
}
