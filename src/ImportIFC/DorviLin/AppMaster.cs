using System;
using System.Windows;
using ralveto;

namespace DorviLin
{
    /// <summary>
    /// The IFC importer's app in the service: a CAD app of type ImportIFC whose open "document" is the
    /// imported file (Importer posts it), and which hands the export (whole or part) and exit calls to the App's Importer.
    /// </summary>
    public class AppMaster : AppCadMasterClient
    {
        public AppMaster() : base(new AppConfig { type = AppType.ImportIFC, major_version = 1, minor_version = 0 })
        {
        }

        public new void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            (Application.Current as ImportIFC.App).importer.OnExport(from, data, answer, progress);
        }

        public new void rpcPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            (Application.Current as ImportIFC.App).importer.OnPartExport(from, data, answer, progress);
        }

        public void rpcActionExit(AppCommon from, byte[] data)
        {
            (Application.Current as ImportIFC.App).importer.OnActionExit(from, data);
        }
    }
}
