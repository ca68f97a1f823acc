// Stand-in for the vendor's cloud web API: the viewer's calls about Procore (the user's connected
// account, its companies and projects, the link of a project and the folders of its documents,
// served from the data folder's procore/COMPANY/PROJECT/... tree; the RFIs of a linked project) and
// the settings transfer between projects (the rights on each target, then the copy).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class Server
    {
        /// <summary>Companies (folders) and their projects (subfolders) of the Procore account; a project's own tree is its documents.</summary>
        public string ProcoreDir { get { return Path.Combine(DataDir, "procore"); } }

        static readonly string[] transferOptions = { "tags", "clashSyncSettings", "sharedIssueFilters", "stampTemplates", "reports", "dashboards", "usersAndPermissions" };

        /// <summary>Tokens handed out by a rights answer: token to "user|source|target".</summary>
        readonly Dictionary<string, string> transferTokens = new Dictionary<string, string>();

        /// <summary>Answers the viewer's calls; false for a call that is not one of them.</summary>
        bool dispatchViewer(string method, Call c, out JToken answer)
        {
            answer = null;
            switch (method)
            {
                case "procoreLoggedIn": c.user.services["procore"] = c.user.email; return true;
                case "procoreCompanies":
                    answer = new JObject { ["companies"] = new JArray(procoreDirs(procoreRoot(c)).Select(d => procoreEntry(d))) };
                    return true;
                case "procoreProjects":
                    answer = new JObject { ["projects"] = new JArray(procoreDirs(procoreById(procoreRoot(c), c.Need("company_id"), 0)).Select(d => procoreEntry(d))) };
                    return true;
                case "procoreFolder": answer = procoreFolder(c); return true;
                case "projectAttachProcore": answer = procoreLink(c, true); return true;
                case "projectDetachProcore": answer = procoreLink(c, false); return true;
                case "projectChangeSettingsProcore": answer = procoreLink(c, true); return true;
                case "issueRfiAccess":
                {
                    var p = project(c, 0);
                    answer = new JObject { ["allowed"] = p.externalLinks["procore"] != null && c.user.services.ContainsKey("procore") && p.team.First(m => m.email == c.user.email).access >= 50 };
                    return true;
                }
                case "issueRfiSearch":
                {
                    var text = (c["text"] ?? "").ToLowerInvariant();
                    answer = new JObject { ["rfis"] = new JArray(project(c, 0).rfis.Where(r => ((string)r["subject"] + " " + (string)r["number"]).ToLowerInvariant().Contains(text))) };
                    return true;
                }
                case "issueRfiElevate": answer = rfiElevate(c); return true;
                case "issueRfiCreate": answer = rfiCreate(c); return true;
                case "projectSettingsTransferShow":
                {
                    var source = project(c, 50);
                    answer = new JArray(JArray.Parse(c.Need("targets")).Select(t => transferRights(c.user, source, (string)t)));
                    return true;
                }
                case "projectSettingsTransferNewProject":
                    // A project not yet created is the user's own: every option may go there.
                    answer = transferRights(c.user, project(c, 50), null);
                    return true;
                case "projectSettingsTransferRequest": answer = transfer(c); return true;
            }
            return false;
        }

        DirectoryInfo procoreRoot(Call c)
        {
            if (!c.user.services.ContainsKey("procore"))
                throw new ApiError(Code.NotAuthorized, "procore account not connected");
            return Directory.CreateDirectory(ProcoreDir);
        }

        /// <summary>A folder's id: the first bytes of the hash of its path under procore/, so ids stay without being kept.</summary>
        long procoreId(FileSystemInfo f)
        {
            var rel = f.FullName.Substring(Path.GetFullPath(ProcoreDir).Length).Trim(Path.DirectorySeparatorChar);
            using (var md5 = MD5.Create())
                return BitConverter.ToInt64(md5.ComputeHash(Encoding.UTF8.GetBytes(rel)), 0) & 0xFFFFFFFFFFFFL;
        }

        static IEnumerable<DirectoryInfo> procoreDirs(DirectoryInfo d) { return d.GetDirectories().OrderBy(x => x.Name); }

        JObject procoreEntry(FileSystemInfo f) { return new JObject { ["id"] = procoreId(f), ["name"] = f.Name }; }

        /// <summary>The folder with that id under dir, depth levels down (0: dir's children; -1: any depth).</summary>
        DirectoryInfo procoreById(DirectoryInfo dir, string id, int depth)
        {
            var found = dir.GetDirectories("*", depth == 0 ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories)
                .FirstOrDefault(d => procoreId(d).ToString() == id);
            if (found == null)
                throw new ApiError(Code.NotFound, "no such procore folder " + id);
            return found;
        }

        /// <summary>The project's Procore project folder (its documents' root), from the project's link.</summary>
        DirectoryInfo procoreProject(Call c, Project p)
        {
            var l = p.externalLinks["procore"];
            if (l == null)
                throw new ApiError(Code.NotFound, "project not linked to procore");
            var company = procoreById(procoreRoot(c), (string)l["externalCompanyId"], 0);
            return procoreById(company, (string)l["relatedId"], 0);
        }

        JObject procoreFolder(Call c)
        {
            var root = procoreProject(c, project(c, 0));
            var id = c["folder_id"];
            var dir = string.IsNullOrEmpty(id) ? root : procoreById(root, id, -1);
            var o = procoreEntry(dir);
            o["is_root"] = dir.FullName == root.FullName;
            if (dir.FullName != root.FullName)
                o["parent_id"] = dir.Parent.FullName == root.FullName ? procoreId(root) : procoreId(dir.Parent);
            o["folders"] = new JArray(procoreDirs(dir).Select(d => { var e = procoreEntry(d); e["parent_id"] = procoreId(dir); return e; }));
            o["files"] = new JArray(dir.GetFiles().OrderBy(f => f.Name).Select(f =>
            {
                var e = procoreEntry(f);
                e["file_versions"] = new JArray(new JObject { ["id"] = procoreId(f) });
                return e;
            }));
            return o;
        }

        /// <summary>Attaches the project to a Procore project of the user's account (or changes which modules go there), or detaches it.</summary>
        JObject procoreLink(Call c, bool attach)
        {
            var p = project(c, 50);
            if (!attach)
                p.externalLinks.Remove("procore");
            else if (c["company_id"] != null)
            {
                var company = procoreById(procoreRoot(c), c.Need("company_id"), 0);
                var prj = procoreById(company, c.Need("procore_project_id"), 0);
                p.externalLinks["procore"] = new JObject
                {
                    ["relatedId"] = procoreId(prj), ["externalProjectName"] = prj.Name,
                    ["externalCompanyId"] = procoreId(company), ["externalCompanyName"] = company.Name,
                    ["externalConnectionSettings"] = new JObject { ["procore_coordination_issues"] = 1, ["procore_documents"] = 1 },
                };
            }
            else
            {
                var l = p.externalLinks["procore"] as JObject;
                if (l == null)
                    throw new ApiError(Code.NotFound, "project not linked to procore");
                l["externalConnectionSettings"] = new JObject { ["procore_coordination_issues"] = c.Int("coordination_issues", 1), ["procore_documents"] = c.Int("documents", 1) };
            }
            return new JObject { ["external_links"] = p.externalLinks };
        }

        static JObject rfiRecord(JObject rfi)
        {
            return new JObject
            {
                ["type"] = "rfi", ["id"] = rfi["id"].ToString(), ["RFINumber"] = rfi["number"], ["RFISubject"] = rfi["subject"],
                ["status"] = rfi["status"], ["RFILink"] = rfi["link"], ["RFIDraft"] = rfi["draft"],
            };
        }

        JObject newRfi(Project p, string subject, bool draft)
        {
            var rfi = new JObject
            {
                ["id"] = ++state.nextId, ["number"] = (p.rfis.Count + 1).ToString(), ["subject"] = subject,
                ["status"] = draft ? "draft" : "open", ["draft"] = draft,
            };
            rfi["link"] = Url + "procore/rfis/" + rfi["id"];
            p.rfis.Add(rfi);
            return rfi;
        }

        /// <summary>A new RFI (open) of the linked Procore project made of the issues (its subject, question and manager given); the answer is its link.</summary>
        JToken rfiCreate(Call c)
        {
            var p = project(c, 50);
            procoreProject(c, p);
            var rfi = newRfi(p, c.Need("subject"), false);
            rfi["question"] = c.Need("question");
            rfi["manager_id"] = c["manager_id"];
            rfiLink(p, rfi, c);
            return new JObject { ["link"] = rfi["link"] };
        }

        /// <summary>Links the issues to an existing RFI (its manager set when given).</summary>
        JToken rfiElevate(Call c)
        {
            var p = project(c, 50);
            var rfi = p.rfis.FirstOrDefault(r => r["id"].ToString() == c.Need("rfi_id"));
            if (rfi == null)
                throw new ApiError(Code.NotFound, "no such rfi");
            if (c["manager_id"] != null)
                rfi["manager_id"] = c["manager_id"];
            rfiLink(p, rfi, c);
            return null;
        }

        /// <summary>The call's issues take the RFI's record.</summary>
        void rfiLink(Project p, JObject rfi, Call c)
        {
            foreach (string uuid in JArray.Parse(c.Need("issues")))
            {
                var i = p.issues.FirstOrDefault(x => (string)x["uuid"] == uuid);
                if (i == null)
                    throw new ApiError(Code.NotFound, "no such issue " + uuid);
                i["procore"] = new JObject { ["value"] = rfiRecord(rfi), ["timestamp"] = stamp() };
                touch(i);
            }
        }

        /// <summary>
        /// The user's rights for copying from source into target (its uuid; null: a new project of the user's): owners
        /// of the target may copy every option, its editors all but the users and permissions, others none.
        /// </summary>
        JObject transferRights(User user, Project source, string targetId)
        {
            int access = 100;
            if (targetId != null)
            {
                var t = state.projects.Values.FirstOrDefault(x => x.uuid == targetId);
                if (t == null || t.removed)
                    throw new ApiError(Code.NotFound, "no such project " + targetId);
                var m = t.team.FirstOrDefault(x => x.email == user.email);
                access = m == null ? 0 : m.access;
            }
            var tk = Guid.NewGuid().ToString("N");
            transferTokens[tk] = user.email + "|" + source.id + "|" + targetId;
            var rights = new JObject();
            foreach (var o in transferOptions)
                rights[o] = access >= 100 || (access >= 50 && o != "usersAndPermissions") ? "ALLOWED"
                    : access >= 50 ? "ALLOWED_BUT_NOT_ENOUGTH_RIGHTS" : "FORBIDDEN";
            return new JObject { ["uuid"] = targetId, ["token"] = tk, ["rights"] = rights };
        }

        /// <summary>Copies the options of each request that the user may copy from the source into its target (with the token of a rights answer); answers the targets' rights now.</summary>
        JToken transfer(Call c)
        {
            var source = project(c, 50);
            var answer = new JArray();
            foreach (JObject r in JArray.Parse(c.Need("requests")))
            {
                string targetId = (string)r["uuid"], tk = (string)r["token"], owner;
                if (tk == null || !transferTokens.TryGetValue(tk, out owner) || owner != c.user.email + "|" + source.id + "|" + targetId)
                    throw new ApiError(Code.Forbidden, "the rights on " + targetId + " are to be asked again");
                transferTokens.Remove(tk);
                var rights = (JObject)transferRights(c.user, source, targetId)["rights"];
                var target = state.projects.Values.First(x => x.uuid == targetId);
                bool replace = (bool?)r["replaceExistingValues"] ?? false;
                // An option the user may not copy there is left as it is (the answer's rights say why).
                foreach (string o in r["options"].Select(x => (string)x).Where(x => (string)rights[x] == "ALLOWED"))
                {
                    if (o == "tags")
                        target.issueTags.AddRange(source.issueTags.Where(t => !target.issueTags.Contains(t)));
                    else if (o == "usersAndPermissions")
                        transferTeam(source, target, (bool?)r["setNewUserRoleOnConflict"] ?? false, (bool?)r["removeNonExistingUser"] ?? false);
                    else if (source.settings[o] != null && (replace || target.settings[o] == null))
                        target.settings[o] = source.settings[o].DeepClone();
                }
                answer.Add(transferRights(c.user, source, targetId));
            }
            return answer;
        }

        /// <summary>The source's members join the target with their role (a member of both takes the source's role when asked); the target's owner stays.</summary>
        void transferTeam(Project source, Project target, bool newRole, bool removeOthers)
        {
            foreach (var m in source.team)
            {
                var t = target.team.FirstOrDefault(x => x.email == m.email);
                if (t == null)
                    target.team.Add(new Member { id = ++state.nextId, email = m.email, role = m.role, access = m.access });
                else if (newRole && t.email != target.owner)
                {
                    t.role = m.role;
                    t.access = m.access;
                }
            }
            if (removeOthers)
                target.team.RemoveAll(t => t.email != target.owner && !source.team.Any(m => m.email == t.email));
        }
    }
}
