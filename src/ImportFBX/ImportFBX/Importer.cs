/*
 * Drives one import session. The constructor takes the FBX path from args[0] and broadcasts a
 * request for export traverse settings. OnExport gets the serialized ExportArgs back, moves to the
 * UI dispatcher, rejects a second request or bad data with res -3 and an exit, and then runs
 * DoExport. DoExport loads the file, gathers logged errors and sends them as a report, then ends
 * the progress bar with the result.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using FbxWrapper;
using DorviLin;
using System.IO.MemoryMappedFiles;
using vim;


namespace ImportFBX {
	using Evvirel;

public class Importer : Evvirel.IProgressBarHolder{
	public Evvirel.ProgressBar exportProgress { get; set; }

	string imported_file_path;

	void doSendReport(StringBuilder error_sb, bool isInfo){
		string subj = "FBX import";
		ralveto.ExceptionSubmit.Send(isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(subj, isInfo:true) : null, error_sb.ToString(), subj, attachLogs:true);
	}


	void DoExport(string fbx_file_path, ExportArgs exportArgs, Evvirel.ProgressBar pb) {
		DorviLin.SLog.Flush();
		var res = vizFBX_Loader.Load_FBX(exportArgs, fbx_file_path, pb);
		
		var error_sb = new StringBuilder();
		// Collects errors logged during the load and then clears them, so each export reports only
		// its own errors.
		amazon.lib.Log.GetErrorsString(error_sb);

		if (!res.IsSucceeded) {
			error_sb.AppendLine(res.ToString());
			if (res.ex != null) {
				error_sb.AppendLine(res.ex.Message);
			}
		}
		amazon.lib.Log.ClearErrors();

		if(error_sb.Length != 0){
			// With no exception the report goes out as info; a failure with an exception is sent
			// as an error.
			doSendReport(error_sb, res.ex==null);
		}

		pb.End(res);
	}


	public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress){

		Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate{

			// exportProgress is set once per run, so any second export request ends the process.
			if(exportProgress != null){ //unlikely
				answer(ExportArgs.SerializeToBytes(new ExportArgs(){res = -3, error_message = "Protocol conflict"}));
				(Application.Current as App).DoExit(-1);
				return;
			}

			ExportArgs exportArgs = null;
			try{
				exportArgs = ExportArgs.Deserialize(data);
			}catch(Exception ex){
				var msg = ex.ToString();
				DorviLin.SLog.Write(msg);
				answer(ExportArgs.SerializeToBytes(new ExportArgs(){res = -3, error_message = msg}));
				(Application.Current as App).DoExit(-1);
				return;
			}

			exportProgress = new Evvirel.ProgressBar(this, answer, progress);
			DoExport(imported_file_path, exportArgs, exportProgress);

		}));
	}

	public void OnActionExit(AppCommon from, byte[] data){
		Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate{

			(Application.Current as App).DoExit(-1);
		}));
	}

	public void ExitApp(bool isOk){
		Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate{

			(Application.Current as App).DoExit(isOk ? 0 : -1);
		}));
	}

	public Importer(string[] args) {
		
		// Throws when no arguments were passed.
		imported_file_path = args[0];

		(ServiceClient.Singleton.appMaster as AppMaster).PostAsBroadcast(new vim.SMarkerApi{code = SMarkerApi.Code.PluginRequestExportTraverseSettings, file_name = imported_file_path, result = 0});
		
	}
}
}//end namespace
