using System;
using LitJson;

namespace amazon.lib.WebStorage
{
    /// <summary>
    /// The signed-in user as the storage sees it: name and, for a project, the temporary keys
    /// that the web API hands out for its content (projectGetAccess).
    /// </summary>
    public class User
    {
        public string Name { get; private set; }
        public CredentialsProvider Credentials { get; private set; }
        readonly string bucketName;

        User(string name, string bucketName)
        {
            Name = name;
            this.bucketName = bucketName;
        }

        /// <summary>
        /// The current user; with bGetAccountInfo its account (storage server, capabilities) is
        /// fetched first when not known yet; with a bucketName the keys of that project too.
        /// </summary>
        public static ResultInfo GetUser(out User user, bool bGetAccountInfo, string bucketName)
        {
            user = null;
            var current = vim.UserInfo.CurrentUser;
            if (current == null)
                return new ResultInfo(Result.ErrorNotLogged);
            ResultInfo res;
            if (bGetAccountInfo && current.ServerStorage == null)
            {
                var data = Web.Request(Web.Methods.regionServices, out res);
                if (!res.IsOk)
                    return res;
                current.UpdateCaps_v4(data);
            }
            var u = new User(current.EMail, bucketName);
            if (!string.IsNullOrEmpty(bucketName))
            {
                JsonData keys = null;
                res = u.projectGetAccess(ref keys);
                if (!res.IsOk)
                    return res;
                u.Credentials = new CredentialsProvider(u, (string)keys["AccessKeyId"], (string)keys["SecretAccessKey"], (string)keys["SessionToken"],
                    DateTime.UtcNow.AddMinutes(Client.settings.TokenLifeTimeMinutes));
            }
            user = u;
            return ResultInfo.Ok;
        }

        public static Result GetUser(ITicket ticket, out User user, bool bGetAccountInfo, string bucketName)
        {
            return GetUser(out user, bGetAccountInfo, bucketName).res;
        }

        /// <summary>Asks the web API for fresh keys of the project; result stays unchanged on failure.</summary>
        internal ResultInfo projectGetAccess(ref JsonData result)
        {
            ResultInfo res;
            var data = Web.Request(Web.Methods.projectGetAccess, out res, Web.PROJECT_ID_TAG, bucketName);
            if (res.IsOk && data != null)
                result = data;
            return res;
        }

        public static ProjectAccess readAccessLevel(JsonData data, string key)
        {
            int level;
            return data.TryGetValue(key, out level) ? (ProjectAccess)level : ProjectAccess.Unknown;
        }

        /// <summary>"first last" of an author record, else its e-mail.</summary>
        public static string GetFullName(JsonData author)
        {
            string first = null, last = null, email = null;
            if (author == null)
                return null;
            author.TryGetValue("firstname", out first);
            author.TryGetValue("lastname", out last);
            author.TryGetValue("email", out email);
            var full = ((first ?? "") + " " + (last ?? "")).Trim();
            return full.Length > 0 ? full : email;
        }
    }
}
