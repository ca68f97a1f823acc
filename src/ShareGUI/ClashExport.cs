using System;
using amazon.lib;
using DorviLin;
using ralveto;
using vim;

namespace BribeRo
{
    /// <summary>
    /// The steps of a clash export (doExportClashes): the project's issues are held open while
    /// their changes go to the clash program in parts, which is then told the export ended.
    /// </summary>
    public static class ClashExport
    {
        /// <summary>Opens the project's issues and keeps them open until the answer's Dispose; call gets the opening's result.</summary>
        public static void RequestMarkersData_KeepOpenAndCall(this Project project, Action<Result, ResultInfo, SMarkerApi, ProgressAsyncInterface> call)
        {
            ResultInfo res = Marker.api.OpenProject(project, false);
            call(res.res, res, new SMarkerApi { code = SMarkerApi.Code.FinalizeImportExport, markers = new System.Collections.Generic.List<SMarker>() }, new ProgressAsyncBase(null, false));
        }

        /// <summary>Ends a clash export's hold on the issues.</summary>
        public static void Dispose(this SMarkerApi api)
        {
            Marker.api.CloseProject();
        }

        /// <summary>Tells the clash program its clashes are being updated (RPC_LOCKSTATE), then goes on.</summary>
        public static void DoCadMirror_SendToEvvirel_SetLock(this AppCommon appCad, Project project, Result res, ResultInfo resInfo, ProgressAsyncInterface prs, Action<Result, ResultInfo, ProgressAsyncInterface> next)
        {
            if (!resInfo.IsOk)
            {
                next(res, resInfo, prs);
                return;
            }
            appCad.rpc.request("rpcRequestClashes", SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.RPC_LOCKSTATE, result = 1 }),
                (rpcRes, data) => next(res, rpcRes == RPC.Result.Ok ? resInfo : new ResultInfo(rpcRes), prs));
        }

        /// <summary>Sends one part of the issue changes (SMarkerOperations) to the clash program.</summary>
        public static void DoCadMirror_SendToEvvirel_UpdateClashesParts(this AppCommon appCad, byte[] operations)
        {
            appCad.rpc.action("rpcActionClashesParts", operations);
        }

        /// <summary>Tells the clash program the export ended with resInfo; done answers the export.</summary>
        public static void DoCadMirror_SendToEvvirel_SetStateDone(this AppCommon appCad, ResultInfo resInfo, Action<int, int, ProgressAsyncInterface> done)
        {
            appCad.rpc.request("rpcRequestClashes", SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.RPC_LOCKSTATE, result = (int)resInfo.res }),
                (rpcRes, data) => vim.MainThreadActions.Add(() => done(resInfo.IsOk && rpcRes == RPC.Result.Ok ? 0 : -1, -1, null)));
        }
    }
}
