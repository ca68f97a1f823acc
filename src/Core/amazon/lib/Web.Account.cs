using System;
using LitJson;
using amazon.lib.WebStorage;
using User = amazon.lib.WebStorage.User;
using vim;

namespace amazon.lib
{
    public static partial class Web
    {
        /// <summary>
        /// Signs in with e-mail and password: the ticket of the new current user, or null with the
        /// reason in rr (a user with two-factor sign-in gets NO_AUTH_DATA here: see
        /// RevisionControl.RequestLogin2fa). region becomes the one the server answers for.
        /// </summary>
        public static ITicket GetAuthTicket(string userName, char[] password, ref ServerNode region, out ResultInfo rr)
        {
            var data = Request(Methods.userLogin, out rr, "email", userName, "password", new string(password), "region", region == null ? "" : region.id);
            if (!rr.IsOk)
                return null;
            if (data.Keys.Contains("twoFactor"))
            {
                rr = new ResultInfo(Result.NO_AUTH_DATA, "two-factor sign-in");
                return null;
            }
            return TicketFromLogin(userName, data, ref region, out rr);
        }

        /// <summary>
        /// Makes the current user of a sign-in answer {token, avatar, uid, expires, expiration,
        /// region}.
        /// </summary>
        internal static ITicket TicketFromLogin(string userName, JsonData data, ref ServerNode region, out ResultInfo rr)
        {
            if (data.Keys.Contains("region"))
                region = JsonMapper.ToObject<ServerNode>(data["region"].ToJson());
            rr = ChangeRegion(region);
            if (!rr.IsOk)
                return null;
            return Utils.CreateTicketAndCurrentUser(userName, userName, (string)data["token"], (string)data["avatar"], (string)data["uid"],
                data["expires"].ToString(), data["expiration"].ToString(), region);
        }

        static ServerNode currentRegion;

        /// <summary>Talks to region's own web API from now on (when it names one).</summary>
        public static ResultInfo ChangeRegion(ServerNode region)
        {
            currentRegion = region;
            if (region != null && !string.IsNullOrEmpty(region.url))
                EvvirelDomain = region.url;
            return ResultInfo.Ok;
        }

        public static ResultInfo GetAvatar(out string avatar, out string user_uid)
        {
            avatar = user_uid = null;
            ResultInfo res;
            var data = Request(Methods.userAuthCheck, out res);
            if (res.IsOk && data != null)
            {
                data.TryGetValue("avatar", out avatar);
                data.TryGetValue("uid", out user_uid);
            }
            return res;
        }

        /// <summary>
        /// Creates the server side of a project that is checked in for the first time, under the
        /// licence licenseId (the licence check of the service decides), and gives it its id.
        /// </summary>
        internal static ResultInfo CreateUserForNewProject(out User user, BelbevikProject project, string licenseId)
        {
            user = null;
            ResultInfo res;
            var data = Request(Methods.projectCreate, out res, LICENSE_ID_TAG, licenseId ?? "", "title", project.Name ?? "");
            if (!res.IsOk)
                return res;
            project.Params.bucketName = data["id"].ToString();
            return User.GetUser(out user, true, project.Params.bucketName);
        }

        /// <summary>The storage a project's content is kept in now: S3 service and bucket.</summary>
        static string currentCloudStorage()
        {
            // An app that took its sign-in from the service has not asked for the user's storage
            // server (regionServices) nor pointed the storage client at it yet.
            var usr = UserInfo.CurrentUser;
            User account;
            if (Client.settings.S3ServiceURL == null && usr != null && User.GetUser(out account, true, null).IsOk && usr.ServerStorage != null)
                RevisionControl.ApplyEndpoint_v4(usr.ServerRegion != null ? usr.ServerRegion.id : null);
            return (Client.settings.S3ServiceURL ?? "") + "/" + Client.settings.ProjectsBucket;
        }

        /// <summary>
        /// Points the storage client at the current user's storage server and records that
        /// storage in cs (made when missing).
        /// </summary>
        public static void UpdateCloudStorageParam(ref ralveto.ProjectParams.CloudStorage cs)
        {
            var usr = UserInfo.CurrentUser;
            if (usr != null && usr.ServerStorage != null)
                RevisionControl.ApplyEndpoint_v4(usr.ServerRegion != null ? usr.ServerRegion.id : null);
            if (cs == null)
                cs = new ralveto.ProjectParams.CloudStorage();
            cs.api = currentCloudStorage();
        }

        /// <summary>Whether content recorded with cs is in the storage used now (true when cs names none).</summary>
        public static bool CheckSameCloudStorage(ralveto.ProjectParams.CloudStorage cs)
        {
            return cs == null || string.IsNullOrEmpty(cs.api) || cs.api == currentCloudStorage();
        }
    }
}
