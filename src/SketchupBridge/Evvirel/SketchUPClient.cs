/*
 * Holds per-session export state and handles the export handshake between the service client and
 * the COM addin. OnButtonExport stores the addin, scene date, location and a progress maximum,
 * then asks the service client to export. OnExport answers export requests and refuses one while
 * another is running. Otherwise it sets up a ProgressBar and the project, then fires the addin's
 * export event.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;

using DorviLin;
using vim;
using amazon.lib;
using ralveto;

namespace Evvirel
{
    public partial class SketchUPClient : IProgressBarHolder
    {
        public static SketchUPClient Instance;
        public Dispatcher dispatcher;
        private static AppSketchupMaster appMaster;

        public ProgressBar exportProgress { get; set; }

        private string m_scene_name = String.Empty;
        private int m_max_progress = 0;

        public skAddin m_addin = null;

        private DateTime sceneDate;
        private double Latitude;
        private double Longitude;
        private double NorthAngle;

        public void OnStartUP()
        {
            // Both static Instance fields point at this object, so this must run before either is
            // read.
            SketchUPClient.Instance = this;
            DorviLin.MarkersApp.Instance = this;
            dispatcher = Dispatcher.CurrentDispatcher;

            appMaster = new AppSketchupMaster();

            ServiceClient.Singleton.Init(appMaster);

            ServiceClient.Singleton.Begin(30, false);
            // The first open is reported as "untitled" until the host calls OnOpen with a real
            // path.
            OnOpen("untitled");
        }

        public void OnOpen(string path)
        {
            m_scene_name = path;
            appMaster.PostAsBroadcast(new SMarkerApi
            {
                code = SMarkerApi.Code.OnOpen,
                file_name = path,
                result = 0
            });
        }

        public void OnQuit()
        {
            ServiceClient.Singleton.End();
        }

        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            // flush and reflash log, because on battle computers are weird events with log file (log is missing)
            SLog.Flush();

            // Only one export runs at a time: while exportProgress is set, the request is answered
            // with -3 and nothing else changes.
            if (this.exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = "Protocol conflict" }));
                return;
            }

            ExportArgs exportParams = null;
            try
            {
                exportParams = ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                var answerError = e.ToString();
                SLog.Write(answerError);
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = answerError }));
                return;
            }

            this.exportProgress = new ProgressBar(this, answer, progress);
            // m_addin is set only in OnButtonExport, so this path relies on that call having come
            // first.
            m_addin.ProgressBar("Export started", m_max_progress, (int)PB_command.START);

            // Pop stack for next scene
            TransformStack.Clear();

           // When no 3D model is requested, the ProgressBar is dropped, the host is told to cancel
           // and the answer is code 4.
           if (!exportParams.export_params.model3d)
            {
                this.exportProgress = null;
                m_addin.RunCancelEvent();
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = 4, error_message = "Nothing selected" }));
                return;
            }

           if (!vimexpProject.InitProject(exportParams, m_scene_name, this.sceneDate, this.Latitude, this.Longitude, this.NorthAngle))
            {
                // From here exportProgress exists, so a failure goes through End, which sends the
                // answer and frees the slot for the next export.
                this.exportProgress.End(new ResultInfo(unchecked((amazon.lib.Result)(-3)), "Can't create a project"));
                m_addin.RunCancelEvent();
                return;
            }

            m_addin.RunEvent();
        }

        public void OnButtonProjectLink()
        {            
             ((AppCadMasterClient)ServiceClient.Singleton.appMaster).CmdProjectLink();
        }

        public void OnButtonExport(skAddin addin, 
            int number_faces_in_model,
            long shadowinfo, 
            double _Latitude, 
            double _Longitude, 
            double _NorthAngle)
        {
            // shadowinfo is a count of seconds from the Unix epoch; for example, 86400 is one day
            // after it.
            sceneDate = new DateTime(1970, 1, 1).AddSeconds(shadowinfo);
            this.Latitude = _Latitude;
            this.Longitude = _Longitude;
            this.NorthAngle = _NorthAngle;

            string res_path = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            m_addin = addin;
            // The progress maximum is twice the face count; for example, 1000 faces give 2000.
            m_max_progress = number_faces_in_model * 2;

            ((AppCadMasterClient)ServiceClient.Singleton.appMaster).CmdExport(null);
        }

        /// <summary>
        /// Does no work; ProgressBar.End calls it with the export result.
        /// </summary>
        public void ExitApp(bool isOk)
        {
        }
    }
}
