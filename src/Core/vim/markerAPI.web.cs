/*
 * Supplies a default Web implementation that does no network work: each request calls its answer
 * callback at once with a NoConnections result, and the operation switches report disabled. The
 * members are virtual, so a subclass can supply real behaviour.
 */
using System;
using System.Collections.Generic;
using ralveto;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Web
        {
            public const string START_SYNC_TIME = "2000-01-01 00:00:00";
            /// <summary>
            /// Reports NoConnections without downloading anything; a null answer is accepted.
            /// </summary>
            public virtual void Request_DownloadFile(string url, string outputFileName, Action<amazon.lib.ResultInfo> answer, ProgressAsyncInterface progress = null)
            {
                answer?.Invoke(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections));
            }

            public virtual bool MarkerOperationEnabled()
            { return false; }
            public virtual void MarkerOperationEnable(bool enable)
            { }

            public virtual bool MarkerWebOperationEnabled()
            { return false; }

            /// <summary>
            /// Sets op.result to NoConnections and hands the same op back; with a null answer, op
            /// is left unchanged.
            /// </summary>
            public virtual void MarkerOperationExec(SMarkerOperation op, Action<SMarkerOperation> answer)
            {
                if (answer != null)
                {
                    op.result = new SMarkerOperation.Result(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections));
                    answer(op);
                }
            }
            public virtual void FilterPresetsOperationExec(MarkerFilterPresetOperation op, Action<amazon.lib.ResultInfo, MarkerFilterPresetOperation> answer) {
                answer?.Invoke(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), op);
            }
            public virtual void PresetsOperationExec(MarkerPresetOperation op, Action<amazon.lib.ResultInfo, MarkerPresetOperation> answer)
            {
                answer?.Invoke(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), op);
            }

            /// <summary>
            /// Answers with an empty team list rather than null, so callbacks can iterate the
            /// result directly.
            /// </summary>
            public virtual void Request_ProjectTeam(ProjectReference projectReference, Action<amazon.lib.ResultInfo, ProjectReference, List<Project.TeamUser>> answer)
            {
                answer?.Invoke(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), projectReference, new List<Project.TeamUser>());
            }

            /// <summary>
            /// Answers with null permissions alongside NoConnections.
            /// </summary>
            public virtual void Request_ProjectPermissions(ProjectReference projectReference, Action<amazon.lib.ResultInfo, ProjectReference, SPermissions> answer)
            {
                answer?.Invoke(new amazon.lib.ResultInfo(amazon.lib.Result.NoConnections), projectReference, (SPermissions)null);
            }
        }
    }
}
