using System;

namespace DorviLin
{
    /// <summary>A viewer as the other apps see it: its window, open project and whether its GUI is ready.</summary>
    public class AppViewerMirrorClient : AppMirrorClient
    {
        public ulong hwnd;
        public ProjectRef projectRef;
        public int projectPositioning;
        public bool isGuiReady;
        public Action<bool> OnGuiReadyChaged;

        public void rpcOnPositioning(AppCommon from, byte[] data)
        {
            projectPositioning = MsgArg.Deserialize(data).asInt.val;
        }

        public void rpcOnGuiReady(AppCommon from, byte[] data)
        {
            isGuiReady = MsgArg.Deserialize(data).asBool.val;
            if (OnGuiReadyChaged != null)
                OnGuiReadyChaged(isGuiReady);
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            if ((msg.type & 63) != 0)
                return;
            var arg = MsgViewer.Deserialize(msg.buf);
            switch (arg.code)
            {
                case MsgViewer.Code.SetHwnd:
                    hwnd = arg.hwnd;
                    break;
                case MsgViewer.Code.CurProjectOpen:
                    projectRef = arg.projectRef;
                    projectPositioning = arg.projectPositioning;
                    onProjectChanged();
                    break;
                case MsgViewer.Code.CurProjectClose:
                    projectRef = null;
                    projectPositioning = 0;
                    onProjectChanged();
                    break;
            }
        }

        /// <summary>A CAD plug-in links its issues to the viewer that has its project open.</summary>
        void onProjectChanged()
        {
            var cad = ServiceClient.Singleton.appMaster as AppCadMasterClient;
            if (cad != null)
                cad.onViewerChangeProject(this, projectRef, projectPositioning);
        }

        public AppViewerMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }

    public class AppEditorMirrorClient : AppMirrorClient
    {
        public AppEditorMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }

    public class AppConsoleMirrorClient : AppMirrorClient
    {
        public AppConsoleMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }

    /// <summary>A CAD plug-in or importer as the other apps see it.</summary>
    public class AppCadMirrorClient : AppMirrorClient
    {
        /// <summary>The document open in the CAD program, as it last announced it.</summary>
        public string documentActive;
        /// <summary>The model name the CAD program announced with its active document.</summary>
        public string ModelName;

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            var active = DocumentActive(documentActive, msg);
            if (active != documentActive)
                ModelName = active == null ? null : vim.SMarkerApi.Deserialize(msg.buf).model_name ?? System.IO.Path.GetFileName(active);
            documentActive = active;
        }

        /// <summary>
        /// The CAD program's document after one of its messages: the document it broadcast as
        /// active, renamed or closed (AppCadMasterClient.PostAsBroadcast), else unchanged.
        /// </summary>
        public static string DocumentActive(string documentActive, Router.Msg msg)
        {
            if ((msg.type & 63) != 0)
                return documentActive;
            var api = vim.SMarkerApi.Deserialize(msg.buf);
            switch (api.code)
            {
                case vim.SMarkerApi.Code.CD_ACTIVE_FILE:
                    return api.file_name;
                case vim.SMarkerApi.Code.CD_ACTIVE_RENAMED_FILE:
                    return string.Equals(documentActive, api.file_name_prev) ? api.file_name : documentActive;
                case vim.SMarkerApi.Code.CD_CLOSED_FILE:
                    return string.Equals(documentActive, api.file_name) ? null : documentActive;
            }
            return documentActive;
        }

        public AppCadMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }
}
