using System;
using System.Windows;
using System.IO.MemoryMappedFiles;

using System.Windows.Threading;
using System.Diagnostics;
using System.Threading;
using System.Windows.Media.Media3D;

using FbxWrapper;
using DorviLin;
using vim;


namespace ImportFBX {
public class App : System.Windows.Application{
	void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
		string msg = e.Exception.ToString();
		amazon.lib.Log.Write("Dispatcher_UnhandledException: {0}", msg);
		amazon.lib.Log.Flush();
		e.Handled = true;

		MainThreadActions.Add(delegate {
			msg += amazon.lib.Log.FullLog(); //we have more [important] data on the main thread
			string userId = ralveto.Utils.GlobalConfig.DeviceId;
			ralveto.ExceptionSubmit.Send("ImportFBX UnhandledException", msg, "editor", "1.0", userId);
		});
	}

	public Importer importer;
	protected override void OnStartup(StartupEventArgs e){
		this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
		System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
		System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

		vim.HostApp.set(vim.HostApp.Runtime.Standalone, vim.HostApp.Id.ImportFBX);

		ralveto.Utils.LogHelper.InitializeLog("fbx", null, null);
		Dispatcher.UnhandledException += Dispatcher_UnhandledException;

		DorviLin.SLog.Write("FBX plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

		DorviLin.ServiceClient.Singleton.Init(new DorviLin.AppMaster());
		
		DorviLin.ServiceClient.Singleton.Begin(30); 

		Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate{


			if(DorviLin.ServiceClient.Singleton.WaitConnect(30)){
				importer = new Importer(e.Args);
			}else{
				DoExit(-1);
			}
		}));

	}

	protected override void OnExit(ExitEventArgs e) {

		DorviLin.ServiceClient.Singleton.End();
		

	}
	public void DoExit(int exitCode) {
		 


		Shutdown(exitCode);
	}
	/// <summary>Application Entry Point.</summary>
	[System.STAThreadAttribute()]
	[System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
	public static void Main() {
		App app = new App();
		app.Run();
	}
}

}//end namespace
