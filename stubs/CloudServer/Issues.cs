// Stand-in for the vendor's cloud web API: the issues of a project (the JSON form of vim.SMarker,
// each field {"value", "timestamp"}), their comments, read marks and the project's issue tags, and the
// files sent with them (an issue's snapshot, a comment's attachment or markups picture), served by link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class Server
    {
        /// <summary>Server time as the issue API writes it; text of this form sorts as time.</summary>
        static string stamp() { return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"); }

        JToken dispatchIssue(string method, Call c)
        {
            var p = project(c, 0);
            switch (method)
            {
                case "issueAdd": return issueAdd(p, c);
                case "issueGet": return issueJson(issue(p, c), c.user);
                case "issueEdit": return issueEdit(p, c);
                case "issueRemove":
                {
                    var i = mayChange(p, c);
                    i["status"] = new JObject { ["value"] = "deleted", ["timestamp"] = stamp() };
                    touch(i);
                    return null;
                }
                case "issueGetChanges":
                {
                    // Issues changed since the given server time (inclusive: a change in that same second comes again).
                    var since = c["synchronized"] ?? "";
                    var now = stamp();
                    return new JObject
                    {
                        ["issues"] = new JArray(p.issues.Where(i => string.CompareOrdinal((string)i["updated"], since) >= 0).Select(i => issueJson(i, c.user))),
                        ["tags"] = new JArray(p.issueTags), ["synchronized"] = now,
                    };
                }
                case "issueCommentsAdd": return commentsAdd(p, c);
                case "issueGetComments":
                {
                    var i = issue(p, c);
                    int from = c.Int("from", 0);
                    return new JObject { ["issue"] = issueJson(i, c.user), ["comments"] = new JArray(((JArray)i["_comments"]).Where(x => (int)x["id"] > from)) };
                }
                case "issueRead":
                {
                    var i = issue(p, c);
                    i["_readBy"][c.user.email] = ((JArray)i["_comments"]).Count;
                    return null;
                }
                case "issueTagsEdit": return tagsEdit(p, c);
            }
            throw new ApiError(Code.NotFound, "unknown method " + method, System.Net.HttpStatusCode.NotFound);
        }

        JObject issue(Project p, Call c)
        {
            var uuid = c.Need("issue_uuid");
            var i = p.issues.FirstOrDefault(x => (string)x["uuid"] == uuid);
            if (i == null)
                throw new ApiError(Code.NotFound, "no such issue " + uuid);
            return i;
        }

        /// <summary>The issue of a call, when the user may change it: editors any, other members those they reported.</summary>
        JObject mayChange(Project p, Call c)
        {
            var i = issue(p, c);
            if (p.team.First(m => m.email == c.user.email).access < 50 && (string)i["author"]["email"] != c.user.email)
                throw new ApiError(Code.Forbidden, "not your issue");
            return i;
        }

        static void touch(JObject i)
        {
            i["version"] = (int)i["version"] + 1;
            i["updated"] = stamp();
        }

        /// <summary>An issue as the client reads it: without the server's own members, with its comment count and what this user has not read.</summary>
        static JObject issueJson(JObject i, User user)
        {
            var o = new JObject(i.Properties().Where(x => !x.Name.StartsWith("_")));
            int comments = ((JArray)i["_comments"]).Count;
            var read = i["_readBy"][user.email];
            o["comments"] = comments;
            o["unread"] = new JObject { ["issue"] = read == null, ["comments"] = comments - (read == null ? 0 : (int)read) };
            return o;
        }

        JObject issueAdd(Project p, Call c)
        {
            var uuid = c.Need("issue_uuid");
            if (p.issues.Any(x => (string)x["uuid"] == uuid))
                throw new ApiError(Code.Conflict, "issue " + uuid + " exists");
            var i = JObject.Parse(c.Need("data"));
            var now = stamp();
            i["uuid"] = uuid;
            i["id"] = p.issues.Count + 1;
            i["version"] = 1;
            i["author"] = new JObject { ["email"] = c.user.email };
            i["created"] = new JObject { ["value"] = now };
            i["updated"] = now;
            i["_comments"] = new JArray();
            i["_readBy"] = new JObject { [c.user.email] = 0 };
            p.issues.Add(i);
            addTags(p, i);
            takeSnapshot(p, c, i, null);
            if (c["comments"] != null)
                addComments(p, c, i, JArray.Parse(c["comments"]));
            return issueJson(i, c.user);
        }

        /// <summary>Takes the fields sent (each with its timestamp) in place of the stored ones; a field older than the stored one is kept.</summary>
        JObject issueEdit(Project p, Call c)
        {
            var i = mayChange(p, c);
            var snapshot = i["snapshot"];
            foreach (var f in JObject.Parse(c.Need("data")).Properties())
            {
                var old = i[f.Name] as JObject;
                if (f.Name.StartsWith("_") || f.Name == "created" || (old != null && string.CompareOrdinal((string)old["timestamp"], (string)f.Value["timestamp"]) > 0))
                    continue;
                i[f.Name] = f.Value;
            }
            if (i["snapshot"] != snapshot)
                takeSnapshot(p, c, i, snapshot);
            touch(i);
            addTags(p, i);
            return issueJson(i, c.user);
        }

        JObject commentsAdd(Project p, Call c)
        {
            var i = issue(p, c);
            var added = addComments(p, c, i, JArray.Parse(c.Need("comments")));
            touch(i);
            return new JObject { ["issue"] = issueJson(i, c.user), ["comments"] = new JArray(added) };
        }

        /// <summary>Keeps a file sent with an issue call under files/ and answers its link (original and small alike).</summary>
        JObject keepFile(Project p, Call c, string field)
        {
            var rel = "files/" + p.id + "/" + ++state.nextId;
            Directory.CreateDirectory(Path.Combine(DataDir, "files", p.id));
            File.WriteAllBytes(Path.Combine(DataDir, rel), c.files[field]);
            return new JObject { ["original"] = Url + rel, ["small"] = Url + rel };
        }

        /// <summary>The snapshot sent ("snapshot" file): its name becomes the snapshot's value and its links the issue's preview; sent without one, the name kept stays.</summary>
        void takeSnapshot(Project p, Call c, JObject i, JToken kept)
        {
            var snapshot = i["snapshot"] as JObject;
            if (snapshot != null && c.files.ContainsKey("snapshot"))
            {
                snapshot["value"] = c.heads["snapshot"].Item1;
                i["preview"] = keepFile(p, c, "snapshot");
            }
            else if (snapshot != null && snapshot["value"] == null && kept != null)
                snapshot["value"] = kept["value"];
        }

        /// <summary>
        /// Numbers the comments (id: their order in the issue) and records who wrote them; one already there (same uuid)
        /// is not added twice. A comment's file (sent under its uuid, also for one already there) is kept: its links and MIME type go with it.
        /// </summary>
        List<JObject> addComments(Project p, Call c, JObject i, JArray comments)
        {
            var list = (JArray)i["_comments"];
            var added = new List<JObject>();
            foreach (JObject cm in comments)
            {
                var uuid = (string)cm["uuid"];
                var known = (JObject)list.FirstOrDefault(x => (string)x["uuid"] == uuid);
                if (known == null)
                {
                    cm["id"] = list.Count + 1;
                    cm["author"] = new JObject { ["email"] = c.user.email };
                    if (cm["created"] == null) cm["created"] = stamp();
                    list.Add(cm);
                    known = (JObject)list.Last;     // the array keeps a copy of a token from another
                }
                // The file may come with a later call than the comment (sent first with its issue).
                if (c.files.ContainsKey(uuid))
                {
                    known["preview"] = keepFile(p, c, uuid);
                    known["mimetype"] = c.heads[uuid].Item2;
                }
                added.Add(known);
            }
            i["commented"] = stamp();
            return added;
        }

        static void addTags(Project p, JObject i)
        {
            var tags = i["tags"] == null ? null : i["tags"]["value"] as JArray;
            if (tags != null)
                foreach (var t in tags.Select(x => (string)x).Where(t => !p.issueTags.Contains(t)))
                    p.issueTags.Add(t);
        }

        /// <summary>add: the tags join the project's list; rename (tags: the old one, tag: the new); remove: out of the list and of every issue (replaced by tag when given).</summary>
        JToken tagsEdit(Project p, Call c)
        {
            var tags = JArray.Parse(c.Need("tags")).Select(x => (string)x).ToList();
            var to = c["tag"];
            var op = c.Need("op");
            if (op == "add")
            {
                p.issueTags.AddRange(tags.Where(t => !p.issueTags.Contains(t)));
                return null;
            }
            if (p.team.First(m => m.email == c.user.email).access < 50)
                throw new ApiError(Code.Forbidden, "only editors manage the project's tags");
            p.issueTags.RemoveAll(tags.Contains);
            if (!string.IsNullOrEmpty(to) && !p.issueTags.Contains(to)) p.issueTags.Add(to);
            foreach (var i in p.issues)
            {
                var value = i["tags"] == null ? null : i["tags"]["value"] as JArray;
                if (value == null || !value.Any(x => tags.Contains((string)x))) continue;
                var now = value.Select(x => (string)x).Where(t => !tags.Contains(t)).ToList();
                if (!string.IsNullOrEmpty(to) && !now.Contains(to)) now.Add(to);
                i["tags"] = new JObject { ["value"] = new JArray(now), ["timestamp"] = stamp() };
                touch(i);
            }
            return null;
        }
    }
}
