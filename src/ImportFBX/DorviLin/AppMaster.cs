using System;
using System.Windows;
using ralveto;

namespace DorviLin
{
    /// <summary>
    /// The FBX importer's app in the service: a CAD app of type ImportFBX whose open "document" is the
    /// imported file (Importer posts it), and which hands the export and exit calls to the App's Importer.
    /// </summary>
    public class AppMaster : AppCadMasterClient
    {
        public AppMaster() : base(new AppConfig { type = AppType.ImportFBX, major_version = 1, minor_version = 0 })
        {
        }

        public new void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            (Application.Current as ImportFBX.App).importer.OnExport(from, data, answer, progress);
        }

        public void rpcActionExit(AppCommon from, byte[] data)
        {
            (Application.Current as ImportFBX.App).importer.OnActionExit(from, data);
        }
    }
}
