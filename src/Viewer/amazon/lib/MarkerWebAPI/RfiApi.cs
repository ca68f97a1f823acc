using System;
using System.Collections.Generic;
using LitJson;
using ralveto;
using vim;

namespace amazon.lib.MarkerWebAPI
{
    /// <summary>
    /// The issue web API's calls about the Procore RFIs of a cloud project: whether the user may
    /// elevate issues, a search of the RFIs, and the elevation of issues into an RFI. Answers come
    /// on the main thread.
    /// </summary>
    public static class RfiApi
    {
        public static void RequestAccess(ProjectReference project, Action<ResultInfo, bool> answer)
        {
            Web.RequestAsync(Web.Methods.issueRfiAccess, (res, data, sync) =>
            {
                bool allowed = res.IsOk && data != null && data.IsObject && data.ContainsKey("allowed") && data["allowed"].IsBoolean && (bool)data["allowed"];
                MainThreadActions.Add(() => answer(res, allowed));
            }, Web.PROJECT_ID_TAG, project.BucketName);
        }

        public static void RequestSearch(ProjectReference project, string text, Action<ResultInfo, List<Rfi>> answer)
        {
            Web.RequestAsync(Web.Methods.issueRfiSearch, (res, data, sync) =>
            {
                var list = res.IsOk ? Rfi.ListFromJson(data) : new List<Rfi>();
                MainThreadActions.Add(() => answer(res, list));
            }, Web.PROJECT_ID_TAG, project.BucketName, "text", text ?? string.Empty);
        }

        /// <summary>Links the issues to the RFI; manager null leaves the RFI's manager as it is.</summary>
        public static void RequestElevate(ProjectReference project, List<string> issueGuids, Rfi rfi, RfiManager manager, Action<ResultInfo> answer)
        {
            var issues = new JsonData();
            issues.SetJsonType(JsonType.Array);
            foreach (var guid in issueGuids)
            {
                issues.Add(guid);
            }
            var pairs = new List<string> { Web.PROJECT_ID_TAG, project.BucketName, "rfi_id", rfi.id.HasValue ? rfi.id.Value.ToString() : string.Empty, "issues", issues.ToJson() };
            if (manager != null && manager.id.HasValue)
            {
                pairs.Add("manager_id");
                pairs.Add(manager.id.Value.ToString());
            }
            Web.RequestAsync(Web.Methods.issueRfiElevate, (res, data, sync) => MainThreadActions.Add(() => answer(res)), pairs.ToArray());
        }
    }
}
