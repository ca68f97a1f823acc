using System;
using System.Collections.Generic;
using LitJson;
using ralveto;
using vim;

namespace amazon.lib
{
    /// <summary>
    /// Web calls of the settings transfer between cloud projects: which options the user may copy from a
    /// source project into each target (Show, NewProject) and the copy itself (Request). Answers come on
    /// the main thread.
    /// </summary>
    public static class TransferSettings
    {
        /// <summary>The rights on one target project, one value per option type.</summary>
        public class Responce
        {
            public enum Right
            {
                NONE,
                DISPLAY,
                LIMITED,
                ALLOWED,
                ALLOWED_BUT_NOT_ENOUGTH_RIGHTS,
                FORBIDDEN
            }

            /// <summary>Uuid of the target project.</summary>
            public string UUID;

            /// <summary>Token the server gives for a later transfer into the target.</summary>
            public string token;

            public Right tags;
            public Right clashSyncSettings;
            public Right sharedIssueFilters;
            public Right stampTemplates;
            public Right reports;
            public Right dashboards;
            public Right usersAndPermissions;

            public static Responce FromJson(JsonData data)
            {
                if (data == null || !data.IsObject)
                {
                    return null;
                }
                var r = new Responce();
                r.UUID = Str(data, "uuid");
                r.token = Str(data, "token");
                JsonData rights = data.ContainsKey("rights") ? data["rights"] : data;
                r.tags = RightOf(rights, "tags");
                r.clashSyncSettings = RightOf(rights, "clashSyncSettings");
                r.sharedIssueFilters = RightOf(rights, "sharedIssueFilters");
                r.stampTemplates = RightOf(rights, "stampTemplates");
                r.reports = RightOf(rights, "reports");
                r.dashboards = RightOf(rights, "dashboards");
                r.usersAndPermissions = RightOf(rights, "usersAndPermissions");
                return r;
            }

            static string Str(JsonData data, string name)
            {
                return data.ContainsKey(name) && data[name] != null ? data[name].ToString() : null;
            }

            /// <summary>An absent or unknown right reads as NONE.</summary>
            static Right RightOf(JsonData data, string name)
            {
                var s = Str(data, name);
                Right right;
                if (s != null && Enum.TryParse(s, true, out right))
                {
                    return right;
                }
                return Right.NONE;
            }
        }

        /// <summary>One transfer into a target project: the options to copy and how conflicts are settled.</summary>
        public class Request
        {
            public string UUID;
            public string token;
            public List<string> options = new List<string>();
            public bool replaceExistingValues;
            public bool setNewUserRoleOnConflict;
            public bool removeNonExistingUser;

            public JsonData ToJson()
            {
                var data = new JsonData();
                data["uuid"] = UUID;
                data["token"] = token;
                var list = new JsonData();
                list.SetJsonType(JsonType.Array);
                foreach (var option in options)
                {
                    list.Add(option);
                }
                data["options"] = list;
                data["replaceExistingValues"] = replaceExistingValues;
                data["setNewUserRoleOnConflict"] = setNewUserRoleOnConflict;
                data["removeNonExistingUser"] = removeNonExistingUser;
                return data;
            }
        }

        /// <summary>The rights for copying from source into each target.</summary>
        public static void RequestShow(ProjectReference source, List<string> targetUuids, Action<ResultInfo, List<Responce>> answer)
        {
            var targets = new JsonData();
            targets.SetJsonType(JsonType.Array);
            foreach (var uuid in targetUuids)
            {
                targets.Add(uuid);
            }
            Web.RequestAsync(Web.Methods.projectSettingsTransferShow, (res, data, sync) => AnswerList(res, data, answer),
                Web.PROJECT_ID_TAG, source.BucketName, "targets", targets.ToJson());
        }

        /// <summary>The rights for copying from source into a project not yet created under the licence.</summary>
        public static void RequestNewProject(ProjectReference source, string licenseUuid, Action<ResultInfo, Responce> answer)
        {
            Web.RequestAsync(Web.Methods.projectSettingsTransferNewProject, (res, data, sync) =>
            {
                var responce = res.IsOk ? Responce.FromJson(data) : null;
                MainThreadActions.Add(() => answer(res, responce));
            }, Web.PROJECT_ID_TAG, source.BucketName, "license_uuid", licenseUuid);
        }

        /// <summary>Copies the chosen options from source into the targets; the answer holds the targets' new rights.</summary>
        public static void RequestRequest(ProjectReference source, List<Request> requests, Action<ResultInfo, List<Responce>> answer)
        {
            var list = new JsonData();
            list.SetJsonType(JsonType.Array);
            foreach (var request in requests)
            {
                list.Add(request.ToJson());
            }
            Web.RequestAsync(Web.Methods.projectSettingsTransferRequest, (res, data, sync) => AnswerList(res, data, answer),
                Web.PROJECT_ID_TAG, source.BucketName, "requests", list.ToJson());
        }

        static void AnswerList(ResultInfo res, JsonData data, Action<ResultInfo, List<Responce>> answer)
        {
            List<Responce> responces = null;
            if (data != null)
            {
                JsonData items = data.IsArray ? data : (data.IsObject && data.ContainsKey("projects") ? data["projects"] : null);
                if (items != null && items.IsArray)
                {
                    responces = new List<Responce>();
                    for (int i = 0; i < items.Count; i++)
                    {
                        var r = Responce.FromJson(items[i]);
                        if (r != null)
                        {
                            responces.Add(r);
                        }
                    }
                }
            }
            MainThreadActions.Add(() => answer(res, responces));
        }
    }
}
