// Stand-in for the Autodesk Forge data API that the client reaches through the cloud server's
// address ("forge/..."): one hub; each folder under the data folder's forge/ is a project whose
// files are items with one version each (JSON:API answers: data, included, links). A call needs
// the bearer token that forgeTokenInformation hands out to a user whose Forge account is connected.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class Server
    {
        /// <summary>Folder whose subfolders Forge serves as projects.</summary>
        public string ForgeDir { get { return Path.Combine(DataDir, "forge"); } }

        static string forgeId(string kind, string rel)
        {
            // Ids are a kind letter, a dot and the unpadded URL-safe base64 of the path under
            // ForgeDir, so they come from file paths, unlike the opaque URN ids the real service
            // issues.
            return kind + "." + Convert.ToBase64String(Encoding.UTF8.GetBytes(rel)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        string forgePath(string id)
        {
            var b64 = id.Substring(id.IndexOf('.') + 1).Replace('-', '+').Replace('_', '/');
            b64 += new string('=', (4 - b64.Length % 4) % 4);
            var full = Path.Combine(ForgeDir, Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            if (!Directory.Exists(full) && !File.Exists(full))
                throw new ApiError(Code.NotFound, "no forge object " + id, HttpStatusCode.NotFound);
            return full;
        }

        string rel(string full)
        {
            return full.Substring(ForgeDir.Length).Trim(Path.DirectorySeparatorChar);
        }

        JObject forgeNode(string type, string id, string name, DateTime modified, string parent)
        {
            // Creator and last modifier are always the fixed "u1"/"owner", and the create time is
            // the last write time, unlike the real service, which records actual users and times.
            var time = modified.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var node = new JObject
            {
                ["type"] = type, ["id"] = id,
                ["attributes"] = new JObject
                {
                    ["name"] = name, ["displayName"] = name, ["createTime"] = time, ["createUserId"] = "u1", ["createUserName"] = "owner",
                    ["lastModifiedTime"] = time, ["lastModifiedTimeRollup"] = time, ["lastModifiedUserId"] = "u1", ["lastModifiedUserName"] = "owner",
                    ["hidden"] = false,
                },
            };
            if (parent != null)
                node["relationships"] = new JObject { ["parent"] = new JObject { ["data"] = new JObject { ["type"] = "folders", ["id"] = parent } } };
            return node;
        }

        JObject forgeFolder(string full)
        {
            var r = rel(full);
            var node = forgeNode("folders", forgeId("f", r), Path.GetFileName(full), Directory.GetLastWriteTimeUtc(full),
                r.Contains(Path.DirectorySeparatorChar) ? forgeId("f", rel(Path.GetDirectoryName(full))) : null);
            node["attributes"]["objectCount"] = Directory.GetFileSystemEntries(full).Length;
            return node;
        }

        JObject forgeItem(string file)
        {
            return forgeNode("items", forgeId("i", rel(file)), Path.GetFileName(file), File.GetLastWriteTimeUtc(file), forgeId("f", rel(Path.GetDirectoryName(file))));
        }

        JObject forgeVersion(string file)
        {
            var r = rel(file);
            var node = forgeNode("versions", forgeId("v", r), Path.GetFileName(file), File.GetLastWriteTimeUtc(file), null);
            var a = (JObject)node["attributes"];
            // Each file is exactly one version, numbered 1, whereas the real service keeps a
            // version history per item.
            a["versionNumber"] = 1;
            a["storageSize"] = new FileInfo(file).Length;
            a["fileType"] = Path.GetExtension(file).TrimStart('.');
            a["mimeType"] = "application/octet-stream";
            node["relationships"] = new JObject
            {
                ["item"] = new JObject { ["data"] = new JObject { ["type"] = "items", ["id"] = forgeId("i", r) } },
                ["storage"] = new JObject { ["meta"] = new JObject { ["link"] = new JObject { ["href"] = Url + "forge/oss/" + forgeId("s", r) } } },
            };
            return node;
        }

        static JObject page(JArray data, JArray included)
        {
            var answer = new JObject { ["data"] = data, ["links"] = new JObject { ["self"] = new JObject() } };
            if (included != null)
                answer["included"] = included;
            return answer;
        }

        void serveForge(HttpListenerContext ctx, string path)
        {
            var auth = ctx.Request.Headers["Authorization"] ?? "";
            lock (sync)
            {
                Ticket t;
                if (!(auth.StartsWith("Bearer t") && state.tickets.TryGetValue(auth.Substring(8), out t) && state.users[t.email].services.ContainsKey("forge")))
                    throw new ApiError(Code.TicketExpired, "unauthorized", HttpStatusCode.Unauthorized);
            }
            Directory.CreateDirectory(ForgeDir);
            var p = path.Substring("forge/".Length).Split('/');
            // The query is parsed, but no filter or page parameter is applied and no next link is
            // given: all entries come in one answer, unlike the real API, which filters and pages.
            var q = System.Web.HttpUtility.ParseQueryString(ctx.Request.Url.Query);
            if (p[0] == "oss")
            {
                sendFile(ctx, forgePath(p[1]));
                return;
            }
            JObject answer;
            if (p.Length == 3 && p[2] == "hubs")
                answer = page(new JArray(new JObject { ["type"] = "hubs", ["id"] = "h.1", ["attributes"] = new JObject { ["name"] = "Hub" } }), null);
            else if (p.Length == 5 && p[4] == "projects")
                answer = page(new JArray(Directory.GetDirectories(ForgeDir).OrderBy(d => d).Select(d =>
                    new JObject { ["type"] = "projects", ["id"] = forgeId("b", rel(d)), ["attributes"] = new JObject { ["name"] = Path.GetFileName(d) } })), null);
            else if (p.Length == 7 && p[6] == "topFolders")
                answer = page(new JArray(forgeFolder(forgePath(p[5]))), null);
            else if (p[0] == "data" && p.Length == 6 && p[4] == "folders")
                answer = new JObject { ["data"] = forgeFolder(forgePath(p[5])) };
            else if (p[0] == "data" && p.Length == 7 && p[4] == "folders" && (p[6] == "contents" || p[6] == "search"))
            {
                var dir = forgePath(p[5]);
                var files = p[6] == "search" ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : Directory.GetFiles(dir);
                var data = new JArray();
                if (p[6] == "contents")
                    foreach (var d in Directory.GetDirectories(dir).OrderBy(d => d)) data.Add(forgeFolder(d));
                foreach (var f in files.OrderBy(f => f)) data.Add(forgeItem(f));
                answer = page(data, new JArray(files.OrderBy(f => f).Select(forgeVersion)));
            }
            else if (p[0] == "data" && p.Length == 6 && p[4] == "items")
            {
                var file = forgePath(p[5]);
                answer = new JObject { ["data"] = forgeItem(file), ["included"] = new JArray(forgeVersion(file)) };
            }
            else if (p[0] == "data" && p.Length == 7 && p[4] == "items" && p[6] == "versions")
                answer = page(new JArray(forgeVersion(forgePath(p[5]))), null);
            else
                throw new ApiError(Code.NotFound, "not served: " + path, HttpStatusCode.NotFound);
            send(ctx, HttpStatusCode.OK, answer);
        }
    }
}
