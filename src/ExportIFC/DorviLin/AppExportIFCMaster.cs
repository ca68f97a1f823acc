/*
 * Master app of type ExportIFC, version 1.0; rpcExport queues Evvirel.Program.OnExport on
 * vim.MainThreadActions instead of running it in the caller.
 */
using System;
using vim;

using ralveto;
using DorviLin;

namespace DorviLin
{
	class AppExportIFCMaster : AppMasterClient
	{
		public void rpcExport(AppCommon from, Byte[] data, Action<Byte[]> answer, ProgressAsyncInterface progress)
		{
			vim.MainThreadActions.Add(() => Evvirel.Program.OnExport(data, answer, progress));
		}

		public AppExportIFCMaster() : base( new AppConfig() { type = AppType.ExportIFC, major_version = 1, minor_version = 0 }  )
		{
		}
	}

}
