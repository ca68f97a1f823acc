/*
 * Starts a WPF process that stays alive until it is shut down explicitly, fixes the culture to
 * en-US, sets up logging and a dispatcher exception handler, then connects to a master service.
 * Once WaitConnect succeeds, it creates an Importer from the command-line arguments; if the wait
 * fails, it exits with -1. The Importer broadcasts its file path and then waits for export
 * callbacks, which deserialize ExportArgs, create a ProgressBar holding the answer callback and
 * load the stored file. The exportProgress field allows one export per process: any later request
 * gets res -3 "Protocol conflict" and the app shuts down. Every exit goes through DoExit, and
 * OnExit ends the service client.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;

using amazon;
using amazon.lib;
using ralveto;
using DorviLin;
using Evvirel;
using vim;
using System.Net.Sockets;

namespace ImportIFC
{
    public class App : System.Windows.Application
    {
        public Importer importer;

		// catch unhandled exceptions
		private void Dispatcher_UnhandledException( object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e )
		{
			// The text is captured, logged and flushed at once, before any deferred work runs.
			string errText = e.Exception.ToString();
			Log.Write( "Dispatcher_UnhandledException: {0}", errText );
			Log.Flush();

			// Marking the exception handled keeps the dispatcher alive; the report is only queued
			// on vim.MainThreadActions, so building and sending it happens later.
			e.Handled = true;
			// report
			vim.MainThreadActions.Add( () => {
				// The full log is appended inside the deferred action, so it also holds entries
				// written after this handler returned.
				errText += Log.FullLog( 0 );
				string devId = ralveto.Utils.GlobalConfig.DeviceId;
				ralveto.ExceptionSubmit.Send( "ImportIFC UnhandledException", errText, "editor", "1.0", devId, false );
			} );
		}

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // With OnExplicitShutdown, closing windows never ends the process; only Shutdown,
            // reached through DoExit, does.
            base.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US"); // use to keep ".", "-" in numbers   

            HostApp.set( HostApp.Runtime.PC, HostApp.Id.ImportIFC );

            ralveto.Utils.LogHelper.InitializeLog("ifc");
            // The handler is attached after the log is initialized, because it writes to Log.
            Dispatcher.UnhandledException += Dispatcher_UnhandledException;
            SLog.Write( $"IFC plugin revizion: { typeof(ralveto.Utils).Assembly.GetName().Version }" );

            /// connect to master
            ServiceClient.Singleton.Init(new AppMaster(), null);
            ServiceClient.Singleton.Begin(30, true);

            // start import after connect
            Current.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action(  
                () => {
                    // This runs in a dispatcher callback queued at Normal priority, so OnStartup
                    // has already returned; on a false result no Importer is created.
                    if ( ServiceClient.Singleton.WaitConnect() ) {
                        // Importer reads args[0], so a launch with no arguments throws here and
                        // reaches Dispatcher_UnhandledException, leaving importer null.
                        importer = new Importer( e.Args );
                    } else {
                        DoExit( -1 );
                    }
                }) );
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // Runs for every exit code, ending the service client's connection.
            ServiceClient.Singleton.End();
        }

        public void DoExit(int exitCode)
        {
            // Shutdown sets the process exit code and leads to OnExit.
            Shutdown(exitCode);
        }
    }

    /// <summary>
    /// Serves export requests from the master for one file fixed at construction, reporting
    /// progress and the final result through a ProgressBar.
    /// </summary>
    public class Importer : IProgressBarHolder
    {
        /// <summary>
        /// Taken from the first command-line argument; every export loads this same file.
        /// </summary>
        string imported_file_path;
        /// <summary>
        /// A non-null value means an export has started; this class never resets it, so every later
        /// request is treated as a protocol conflict.
        /// </summary>
        public ProgressBar exportProgress { get; set; }

        #region Parts Mode
        /// <summary>
        /// When isInfo is true, a subject is built with MakeSubjectString; otherwise the subject
        /// passed is null.
        /// </summary>
        void doSendReport( System.Text.StringBuilder error_sb, bool isInfo)
		{
			string appid = "IFC import";
			ralveto.ExceptionSubmit.Send( isInfo ? ralveto.ExceptionSubmit.MakeSubjectString( appid, true ) : null,
					error_sb.ToString(), appid, null, null, true );
		}

        void DoExport( string ifc_file_path, ExportArgs exportArgs, ProgressBar pb )
		{
            // The loader's ResultInfo and the errors Log gathered during loading are merged into
            // one report; pb.End receives the result whether or not a report was sent.
            SLog.Flush();
			ResultInfo resultInfo = vizIFC_Loader.LoadIfc( exportArgs, ifc_file_path, pb );

            StringBuilder error_sb = new StringBuilder();
            Log.GetErrorsString( error_sb );

            if ( !resultInfo.IsSucceeded ) {
                error_sb.AppendLine( resultInfo.ToString() );
                if ( resultInfo.ex != null ) error_sb.AppendLine( resultInfo.ex.Message );
            }

            // Errors are cleared after being copied, so the next GetErrorsString call does not
            // repeat them.
            Log.ClearErrors();

            // Example: a successful load that still logged errors has ex null and is sent as an
            // info report; a failure carrying an exception is sent with a null subject.
            if ( error_sb.Length > 0 ) doSendReport( error_sb, resultInfo.ex == null );

            pb.End( resultInfo, null );
		}
		#endregion

        #region IProgressBarHolder implementation

        public void OnExport( AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress )
        {
            // The whole request is handled on the UI dispatcher thread, including the synchronous
            // DoExport call.
            Application.Current.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action(()=>
            {
                // Reached when a second export request arrives in the same session: it is answered
                // with res -3 and the process exits with -1.
                if ( exportProgress != null ) {
                    // incorrect synchro protocol
                    answer( ExportArgs.SerializeToBytes( new ExportArgs { res = -3, error_message = "Protocol conflict"} ) );
                    ( Application.Current as App ).DoExit( -1 );
                    return;
                }
                ExportArgs ea = null;
                try {
                    ea = ExportArgs.Deserialize( data );
                }
                catch ( Exception ex ) {
                    // A payload that fails to deserialize is answered with res -3 and the full
                    // exception text, then the process exits.
                    string errmsg = ex.ToString();
                    SLog.Write( errmsg );
                    answer( ExportArgs.SerializeToBytes( new ExportArgs { res = -3, error_message = errmsg } ) );
                    ( Application.Current as App ).DoExit( -1 );
                    return;
                }
                // The ProgressBar gets answer and progress so it can reply to the master when
                // DoExport finishes.
                this.exportProgress = new ProgressBar( this, answer, progress );
                DoExport( this.imported_file_path, ea, exportProgress );
            } ) );
        }

        public void OnPartExport( AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress )
        {
            // Same sequence as OnExport, but run directly on the calling thread instead of being
            // queued on the dispatcher.
            if ( exportProgress != null ) {
                // incorrect synchro protocol
                answer( ExportArgs.SerializeToBytes( new ExportArgs { res = -3, error_message = "Protocol conflict" } ) );
                ( Application.Current as App ).DoExit( -1 );
                return;
            }
            ExportArgs ea = null;
            try {
                ea = ExportArgs.Deserialize( data );
            }
            catch ( Exception ex ) {
                string errmsg = ex.ToString();
                SLog.Write( errmsg );
                answer( ExportArgs.SerializeToBytes( new ExportArgs { res = -3, error_message = errmsg } ) );
                ( Application.Current as App ).DoExit( -1 );
                return;
            }
            this.exportProgress = new ProgressBar( this, answer, progress);
            DoExport( this.imported_file_path, ea, exportProgress );
        }

        public void OnActionExit( AppCommon from, byte[] data )
        {
            // The payload is ignored; exit code -1 is queued on the dispatcher.
            Application.Current.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action( () => {
                ( Application.Current as App ).DoExit( -1 );
            } ) );
        }

        public void ExitApp( bool isOk )
        {
            // Code 0 when isOk is true, -1 otherwise; the shutdown runs after the dispatcher's
            // current work.
            Application.Current.Dispatcher.BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal, new Action( () => {
                ( Application.Current as App ).DoExit( isOk ? 0 : -1 );
            } ) );
        }
        #endregion

        public Importer( string[] args )
        {
            // The connectorStart broadcast below carries this path and result 0 to announce the
            // connector.
            imported_file_path = args[ 0 ];
            var appMaster = ServiceClient.Singleton.appMaster as AppMaster;
            appMaster.PostAsBroadcast( new SMarkerApi() {
                code = SMarkerApi.Code.connectorStart,
                file_name = imported_file_path,
                result = 0
            } );
        }
    }
}
