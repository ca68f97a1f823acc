// Stand-in for the APIs of the linked services that the client reaches through the cloud server's
// address: Box ("box/2.0/...") serves the files under the data folder's box/ as folders, files and
// versions (one version per file); a call needs the bearer token that boxTokenInformation hands out
// to a user whose Box account is connected. Forge ("forge/...") is in Forge.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class Server
    {
        /// <summary>Folder whose tree Box serves; folder "0" is its root.</summary>
        public string BoxDir { get { return Path.Combine(DataDir, "box"); } }

        void serveLinked(HttpListenerContext ctx, string path)
        {
            if (path.StartsWith("forge/"))
            {
                serveForge(ctx, path);
                return;
            }
            if (!path.StartsWith("box/2.0/"))
            {
                send(ctx, HttpStatusCode.NotFound, new JObject { ["type"] = "error", ["message"] = "not served: " + path });
                return;
            }
            var auth = ctx.Request.Headers["Authorization"] ?? "";
            bool known;
            lock (sync)
            {
                Ticket t;
                known = auth.StartsWith("Bearer t") && state.tickets.TryGetValue(auth.Substring(8), out t) && state.users[t.email].services.ContainsKey("box");
            }
            if (!known)
            {
                send(ctx, HttpStatusCode.Unauthorized, new JObject { ["type"] = "error", ["code"] = "unauthorized" });
                return;
            }
            var parts = path.Substring(8).Split('/');
            var q = System.Web.HttpUtility.ParseQueryString(ctx.Request.Url.Query);
            Directory.CreateDirectory(BoxDir);
            string file;
            if (parts[0] == "folders" && parts.Length == 2)
                send(ctx, HttpStatusCode.OK, boxFolder(boxPath(parts[1], true)));
            else if (parts[0] == "folders" && parts.Length == 3 && parts[2] == "items")
                send(ctx, HttpStatusCode.OK, boxItems(Directory.GetFileSystemEntries(boxPath(parts[1], true))));
            else if (parts[0] == "files" && parts.Length == 2)
                send(ctx, HttpStatusCode.OK, boxItem(boxPath(parts[1], false), true));
            else if (parts[0] == "files" && parts.Length == 3 && parts[2] == "versions")
            {
                file = boxPath(parts[1], false);
                var v = boxVersion(file);
                v["name"] = Path.GetFileName(file);
                v["size"] = new FileInfo(file).Length;
                v["created_at"] = v["modified_at"] = File.GetLastWriteTimeUtc(file).ToString("o");
                send(ctx, HttpStatusCode.OK, new JObject { ["total_count"] = 1, ["entries"] = new JArray(v), ["offset"] = 0, ["limit"] = 1000 });
            }
            else if (parts[0] == "files" && parts.Length == 3 && parts[2] == "content")
                sendFile(ctx, boxPath(parts[1], false));
            else if (parts[0] == "search")
            {
                // Only a case-insensitive substring of item names is matched, whereas Box search
                // also looks at file content and other fields.
                var query = (q["query"] ?? "").ToLowerInvariant();
                var found = Directory.GetFileSystemEntries(BoxDir, "*", SearchOption.AllDirectories)
                    .Where(f => Path.GetFileName(f).ToLowerInvariant().Contains(query)).ToArray();
                send(ctx, HttpStatusCode.OK, boxItems(found));
            }
            else
                send(ctx, HttpStatusCode.NotFound, new JObject { ["type"] = "error", ["message"] = "not served: " + path });
        }

        /// <summary>The id of a file or folder under BoxDir; ids are kept in the state, so they stay.</summary>
        string boxId(string fullPath)
        {
            var rel = fullPath.Substring(BoxDir.Length).Trim(Path.DirectorySeparatorChar);
            if (rel.Length == 0)
                return "0";
            lock (sync)
            {
                var id = state.boxIds.FirstOrDefault(kv => kv.Value == rel).Key;
                if (id == null)
                {
                    id = (++state.nextId).ToString();
                    state.boxIds[id] = rel;
                    save();
                }
                return id;
            }
        }

        string boxPath(string id, bool folder)
        {
            string rel = "";
            lock (sync)
                if (id != "0" && !state.boxIds.TryGetValue(id, out rel))
                    throw new ApiError(Code.NotFound, "no item " + id, HttpStatusCode.NotFound);
            var full = Path.Combine(BoxDir, rel);
            if (folder ? !Directory.Exists(full) : !File.Exists(full))
                throw new ApiError(Code.NotFound, "no " + (folder ? "folder " : "file ") + id, HttpStatusCode.NotFound);
            return full;
        }

        static string sha1(string file)
        {
            using (var alg = SHA1.Create())
            using (var f = File.OpenRead(file))
                return BitConverter.ToString(alg.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        JObject boxVersion(string file)
        {
            return new JObject { ["type"] = "file_version", ["id"] = "v" + boxId(file), ["sha1"] = sha1(file) };
        }

        JObject boxItem(string full, bool details)
        {
            bool dir = Directory.Exists(full);
            var item = new JObject { ["type"] = dir ? "folder" : "file", ["id"] = boxId(full), ["name"] = full == BoxDir ? "All Files" : Path.GetFileName(full) };
            var modified = (dir ? Directory.GetLastWriteTimeUtc(full) : File.GetLastWriteTimeUtc(full)).ToString("o");
            item["content_modified_at"] = modified;
            if (!dir)
            {
                item["sha1"] = sha1(full);
                item["size"] = new FileInfo(full).Length;
                item["file_version"] = boxVersion(full);
            }
            if (details)
            {
                item["created_at"] = item["modified_at"] = item["content_created_at"] = modified;
                if (full != BoxDir)
                    item["parent"] = boxItem(Path.GetDirectoryName(full), false);
            }
            return item;
        }

        JObject boxItems(string[] entries)
        {
            // Every entry comes in one page, and the offset, limit and marker query fields are
            // ignored, while Box pages folder items and search results by them.
            var list = entries.OrderBy(e => e).Select(e => boxItem(e, false)).ToList();
            return new JObject { ["total_count"] = list.Count, ["entries"] = new JArray(list), ["offset"] = 0, ["limit"] = 1000, ["next_marker"] = "" };
        }

        JObject boxFolder(string full)
        {
            var folder = boxItem(full, true);
            folder["item_collection"] = boxItems(Directory.GetFileSystemEntries(full));
            return folder;
        }
    }
}
