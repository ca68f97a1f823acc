// Stand-in for the vendor's cloud web API: the calls, one handler each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class Server
    {
        const int PageSize = 100;
        static readonly Random random = new Random();

        JToken dispatch(string method, Call c)
        {
            switch (method)
            {
                case "ping": return null;
                case "regionList": return new JObject { ["auto"] = region(), ["nodes"] = new JArray(region()) };
                case "userLogin": return login(c);
                case "userLogin2fa": return login2fa(c);
                case "userLogin2faResend": return resend(c);
            }
            c.user = auth(c);
            JToken viewerAnswer;
            if (dispatchViewer(method, c, out viewerAnswer))
                return viewerAnswer;
            if (method.StartsWith("issue"))
                return dispatchIssue(method, c);
            switch (method)
            {
                case "userLogout": state.tickets.Remove(token(c)); return null;
                case "userAuthCheck": return new JObject { ["email"] = c.user.email, ["uid"] = c.user.uid, ["avatar"] = "", ["fullname"] = fullname(c.user) };
                case "userGet": return userJson(c["user_id"] == null ? c.user : state.users.Values.FirstOrDefault(u => u.uid == c["user_id"] || u.email == c["user_id"]) ?? throw new ApiError(Code.NotFound, "no such user"));
                case "userEdit": return userEdit(c);
                case "regionServices": return services(c);
                case "userRegionSetDefault": c.user.region = c["region"] ?? c.user.region; return null;
                // Licences: this stand-in grants none, so every licence check refuses.
                case "userLicenses":
                case "projectCreate":
                case "licenseTeam":
                case "licenseRole":
                case "licenseRoleList":
                case "licenseRoleCreate":
                case "licenseRoleEdit":
                case "licenseRoleDelete":
                    throw new ApiError(Code.LicenseDenied, "no licence");
                case "projectGetList": return projectList(c);
                case "projectGet": return header(project(c, 0), c.user);
                case "projectEdit": return projectEdit(c);
                case "projectRemove": project(c, 100).removed = true; return null;
                case "projectArchive": project(c, 100).archived = true; return null;
                case "projectGetAccess": project(c, 0); return access();
                case "projectAddRevision": return addRevision(c);
                case "projectAddContents": return addRows(c, "contents");
                case "projectAddDocuments": return addRows(c, "documents");
                case "projectAddDocumentContents": return addRows(c, "documentContents");
                case "projectAddDocumentParts": return addRows(c, "documentParts");
                case "projectAddDocumentPartContents": return addRows(c, "documentPartContents");
                case "projectCommitRevision": return commit(c);
                case "projectGetRevisions": return page(c, p => committed(p, c).Select(revisionRow));
                case "projectGetContents": return page(c, p => rows(p, c, "contents"));
                case "projectGetDocuments": return page(c, p => rows(p, c, "documents"));
                case "projectGetDocumentContents": return page(c, p => rows(p, c, "documentContents"));
                case "projectGetDocumentParts": return page(c, p => rows(p, c, "documentParts"));
                case "projectGetDocumentPartContents": return page(c, p => rows(p, c, "documentPartContents"));
                case "projectTeam": return new JObject { ["entities"] = new JArray(project(c, 0).team.Select(memberJson)) };
                case "projectTeamRoleInvite": return invite(c);
                case "projectTeamRoleEdit": { var m = member(c); m.role = c.Int("role_id", 0); m.access = accessOfRole(m.role); return null; }
                case "projectTeamRoleDelete": { var p = project(c, 100); p.team.Remove(member(c)); return null; }
                case "projectChangeOwner": return changeOwner(c);
                case "viewpointAdd": return addViewpoint(project(c, 10), formObject(c));
                case "viewpointAddBatch": return batch(c, (p, vp) => addViewpoint(p, vp));
                case "viewpointEdit": case "viewpointEditMetaInfo": return editViewpoint(project(c, 10), formObject(c));
                case "viewpointEditBatch": return batch(c, (p, vp) => editViewpoint(p, vp));
                case "viewpointGetChanges": return viewpoint(c.Need("viewpoint_id"), c.user).Item2;
                case "viewpointList": return new JObject { ["entities"] = new JArray(project(c, 0).viewpoints) };
                case "viewpointRemove": { var v = viewpoint(c.Need("viewpoint_id"), c.user); v.Item1.viewpoints.Remove(v.Item2); return null; }
                case "viewpointRemoveBatch": return removeViewpoints(c);
                case "trackList": return new JObject { ["entities"] = new JArray(tracks(project(c, 0))) };
                case "screenShotUploadPreview": return uploadScreenshot(c);
                case "screenShotList": return new JArray(project(c, 0).screenshots);
                case "screenShotRemove": return removeScreenshot(c);
                case "boxTokenInformation": return linkedToken(c, "box");
                case "forgeTokenInformation": return linkedToken(c, "forge");
                // The page a browser opens to connect a linked account (its sign-in is not served: opening it connects).
                case "boxLoggedIn": c.user.services["box"] = c.user.email; return null;
                case "forgeLoggedIn": c.user.services["forge"] = c.user.email; return null;
                // The notification room of a project (presence of the users who have it open).
                case "notifierJoin": return roomJoin(c);
                case "notifierLeave": project(c, 0).room.Remove(c.user.email); return null;
                case "externalServiceConnections":
                    return new JArray(c.user.services.Select(kv => new JObject { ["service"] = kv.Key, ["name"] = kv.Value, ["login"] = kv.Value }));
                case "externalServiceConnectionDelete": c.user.services.Remove(c.Need("service")); return null;
                case "projectAttachBox": return link(c, "box", true);
                case "projectDetachBox": return link(c, "box", false);
                case "projectChangeShortcutsBox": return link(c, "box", true);
                case "projectAttachForge": return link(c, "forge", true);
                case "projectDetachForge": return link(c, "forge", false);
                case "statisticsSyncProject":
                case "statisticsTrackEvent":
                case "statisticsCrashFeedbackBatch":
                case "projectUploadStatistic":
                case "errorReport":
                    var ev = formObject(c);
                    ev["method"] = method;
                    state.events.Add(ev);
                    return new JObject { ["id"] = state.events.Count.ToString() };
            }
            throw new ApiError(Code.NotFound, "unknown method " + method, HttpStatusCode.NotFound);
        }

        JObject region()
        {
            return new JObject { ["id"] = "local", ["name"] = "local", ["url"] = Url };
        }

        static string token(Call c)
        {
            var f = (c["ticket"] ?? "").Split('&');
            return f.Length > 1 ? f[1] : null;
        }

        /// <summary>The signed-in user of a call; an unknown or expired ticket is refused with 401.</summary>
        User auth(Call c)
        {
            Ticket t;
            var tk = token(c);
            if (tk == null || !state.tickets.TryGetValue(tk, out t))
                throw new ApiError(Code.TicketExpired, "not signed in", HttpStatusCode.Unauthorized);
            if (t.expires < DateTime.UtcNow.Ticks)
            {
                state.tickets.Remove(tk);
                throw new ApiError(Code.TicketExpired, "ticket expired", HttpStatusCode.Unauthorized);
            }
            return state.users[t.email];
        }

        JObject login(Call c)
        {
            User u;
            if (!state.users.TryGetValue((c["email"] ?? "").ToLowerInvariant(), out u) || u.password != c["password"])
                throw new ApiError(Code.NotAuthorized, "wrong e-mail or password");
            if (!u.twoFactor)
                return ticket(u);
            var key = Guid.NewGuid().ToString("N");
            state.pending[key] = new Pending { email = u.email, code = random.Next(100000, 999999).ToString() };
            mail(u.email, state.pending[key].code);
            return new JObject { ["twoFactor"] = new JObject { ["key"] = key, ["method"] = "email" } };
        }

        JObject login2fa(Call c)
        {
            Pending p;
            var key = c.Need("key");
            if (!state.pending.TryGetValue(key, out p) || p.code != c["code"])
                throw new ApiError(Code.NotAuthorized, "wrong code");
            state.pending.Remove(key);
            return ticket(state.users[p.email]);
        }

        JToken resend(Call c)
        {
            Pending p;
            if (!state.pending.TryGetValue(c.Need("key"), out p))
                throw new ApiError(Code.NotFound, "no such sign-in");
            p.code = random.Next(100000, 999999).ToString();
            mail(p.email, p.code);
            return null;
        }

        /// <summary>Mail is not sent: the code is written to the data folder's mail/ for whoever checks it.</summary>
        void mail(string email, string code)
        {
            Directory.CreateDirectory(Path.Combine(DataDir, "mail"));
            File.WriteAllText(Path.Combine(DataDir, "mail", email), code);
        }

        JObject ticket(User u)
        {
            var tk = Guid.NewGuid().ToString("N");
            var expires = DateTime.UtcNow + TicketLifetime;
            state.tickets[tk] = new Ticket { email = u.email, expires = expires.Ticks };
            return new JObject
            {
                ["token"] = tk, ["avatar"] = "", ["uid"] = u.uid, ["expires"] = (long)TicketLifetime.TotalSeconds,
                ["expiration"] = expires.Ticks, ["region"] = region(),
            };
        }

        JObject services(Call c)
        {
            var s3 = S3Url != null ? new Uri(S3Url) : new Uri(Url);
            return new JObject
            {
                ["storage"] = new JObject { ["protocol"] = s3.Scheme, ["host"] = s3.Host, ["port"] = s3.Port, ["buckets"] = new JObject { ["projects"] = "projects" } },
                ["caps"] = new JObject { ["issues"] = true, ["screenSharing"] = false },
                ["fullname"] = fullname(c.user),
            };
        }

        static string fullname(User u)
        {
            var name = (u.firstname + " " + u.lastname).Trim();
            return name.Length > 0 ? name : u.email;
        }

        static JObject userJson(User u)
        {
            return new JObject { ["email"] = u.email, ["uid"] = u.uid, ["firstname"] = u.firstname, ["lastname"] = u.lastname, ["avatar"] = "", ["receiveemails"] = u.receiveemails };
        }

        /// <summary>The profile's fields that were sent (a new password with the current one; a new e-mail moves the account, its tickets and memberships).</summary>
        JObject userEdit(Call c)
        {
            var u = c.user;
            if (c["password"] != null && c["oldpassword"] != u.password)
                throw new ApiError(Code.NotAuthorized, "wrong password");
            var email = (c["email"] ?? u.email).ToLowerInvariant();
            if (email != u.email)
            {
                if (state.users.ContainsKey(email))
                    throw new ApiError(Code.Conflict, "e-mail taken");
                foreach (var t in state.tickets.Values.Where(t => t.email == u.email))
                    t.email = email;
                foreach (var m in state.projects.Values.SelectMany(p => p.team).Where(m => m.email == u.email))
                    m.email = email;
                state.users.Remove(u.email);
                state.users[u.email = email] = u;
            }
            u.password = c["password"] ?? u.password;
            u.firstname = c["firstname"] ?? u.firstname;
            u.lastname = c["lastname"] ?? u.lastname;
            u.receiveemails = c["receiveemails"] != null ? c["receiveemails"] == "1" : u.receiveemails;
            return userJson(u);
        }

        JObject access()
        {
            return new JObject { ["AccessKeyId"] = "local", ["SecretAccessKey"] = "local-secret", ["SessionToken"] = Guid.NewGuid().ToString("N") };
        }

        /// <summary>The project of a call ("project_id"), when the user's team access is at least minAccess.</summary>
        Project project(Call c, int minAccess)
        {
            return projectById(c.Need("project_id"), c.user, minAccess);
        }

        Project projectById(string id, User user, int minAccess)
        {
            Project p;
            if (!state.projects.TryGetValue(id, out p) || p.removed)
                throw new ApiError(Code.NotFound, "no such project");
            var m = p.team.FirstOrDefault(x => x.email == user.email);
            if (m == null || m.access < minAccess)
                throw new ApiError(Code.Forbidden, "no access to project " + id);
            return p;
        }

        static Revision head(Project p)
        {
            return p.revisions.Where(r => r.committed).OrderBy(r => r.number).LastOrDefault();
        }

        JObject header(Project p, User user)
        {
            var h = head(p);
            var m = p.team.First(x => x.email == user.email);
            return new JObject
            {
                ["id"] = p.id, ["uuid"] = p.uuid, ["title"] = p.title, ["accessLevel"] = m.access,
                ["created"] = p.created, ["updated"] = h != null ? h.created : p.created,
                ["deleteProject"] = m.access >= 100, ["archiveProject"] = m.access >= 100, ["shareProject"] = m.access >= 50,
                ["preview"] = p.preview, ["smallPreview"] = p.preview,
                ["isLocal"] = S3Url == null, ["localPath"] = S3Url == null ? Path.GetFullPath(StorageDir) : null,
                ["frozen"] = false, ["archived"] = p.archived, ["viewpoint"] = viewpointNumber(p),
                ["license_id"] = 0, ["licenseRole"] = m.role,
                ["owner"] = new JObject { ["fullname"] = p.owner },
                ["revision"] = h != null ? revisionJson(h) : new JObject
                {
                    ["number"] = 0, ["size"] = 0, ["description"] = "", ["project_version"] = "v4.00",
                    ["created"] = p.created, ["author"] = new JObject { ["id"] = 0, ["firstname"] = p.owner, ["lastname"] = "" },
                },
                ["issueTags"] = new JArray(p.issueTags), ["externalLinks"] = p.externalLinks,
                ["permissions"] = permissions(m),
            };
        }

        /// <summary>The user enters the room of a project they are a member of; the answer lists who is in it.</summary>
        JObject roomJoin(Call c)
        {
            var p = project(c, 0);
            if (p.room == null)
                p.room = new HashSet<string>();
            p.room.Add(c.user.email);
            return new JObject
            {
                ["room"] = p.id,
                ["users"] = new JArray(p.room.OrderBy(e => e).Select(e => new JObject { ["email"] = e, ["firstname"] = e, ["lastname"] = "", ["avatar"] = "" })),
            };
        }

        static readonly string[] permissionNames =
        {
            "createMarker", "createTag", "createComment", "deleteMarker", "changeReporter", "changeTitle", "changeStatus",
            "changePriority", "changeAssigned", "changeWatchers", "watchMarker", "changeVisibility", "changeTags",
            "changeDeadline", "changeMarkup", "closeIssue", "edit3d", "append3d", "edit2d", "append2d", "changeVideotracks",
            "changeViewpoints", "viewPublicIssue", "manageProjectRights", "revertProjectToOlderRevision", "changeProjectOwner",
            "createProject", "deleteProject", "inviteNewLicenseMember", "changeGuest", "changeCollaborator",
            "changeContentCreator", "changeAdministrate", "changeSuperAdministrate", "changeMetadata", "controlSyncVimed",
            "archiveProject", "manageIssueTagsAcrossProject", "changeCamera", "changeSelections", "changeSectioncuts",
            "changeClash", "changeVisibilitySelection", "changePhaseSelection", "changeColorSelection", "changeSheet",
            "manageIssueFilterSet", "manageExportSheetsToPdf", "manageExportProjectToExe", "changeInternalProperties",
            "editIssueStampColor", "editIssueStampAbbr", "editIssueStampScale", "manageIssuePreset",
            "attachProjectToProcore", "attachIssueToProcore", "detachIssueFromProcore", "detachProjectFromProcore",
            "editIssuePin", "changeProjectConnectionToProcore", "attachProjectToBox", "detachProjectFromBox",
            "changeConnectedShortcutsToExternalService", "attachZENROVEXLink", "detachZENROVEXLink",
            "attachProjectToForge", "detachProjectFromForge",
        };

        static readonly HashSet<string> memberPermissions = new HashSet<string>
        {
            "createMarker", "createComment", "watchMarker", "viewPublicIssue", "changeCamera", "changeSelections",
            "changeSectioncuts", "changeVisibilitySelection", "changePhaseSelection", "changeColorSelection",
        };

        /// <summary>
        /// What a member may do, per operation as bits (1 on issues they reported, 2 on issues
        /// assigned to them, 4 on any): editors (access 50 and up) may do everything; other members
        /// raise and comment issues and change the rest of their own issues only.
        /// </summary>
        static JObject permissions(Member m)
        {
            var json = new JObject();
            foreach (var name in permissionNames)
                json[name] = m.access >= 50 || memberPermissions.Contains(name) ? 7 : 1;
            return json;
        }

        static int viewpointNumber(Project p)
        {
            var h = head(p);
            var vp = h == null ? null : p.viewpoints.FirstOrDefault(v => (string)v["uuid"] == h.home_viewpoint_uuid);
            return vp == null ? -1 : (int)vp["id"];
        }

        JObject revisionJson(Revision r)
        {
            return new JObject
            {
                ["uuid"] = r.uuid, ["number"] = r.number, ["notes"] = r.notes ?? "", ["description"] = r.description ?? "",
                ["project_version"] = r.project_version ?? "", ["created"] = r.created, ["size"] = 0,
                ["home_viewpoint_uuid"] = r.home_viewpoint_uuid,
                ["author"] = new JObject { ["id"] = 0, ["email"] = r.author, ["firstname"] = r.author, ["lastname"] = "" },
            };
        }

        /// <summary>A revision as projectGetRevisions lists it (date as UTC text).</summary>
        static JObject revisionRow(Revision r)
        {
            return new JObject
            {
                ["uuid"] = r.uuid, ["number"] = r.number, ["author"] = new JObject { ["fullname"] = r.author, ["email"] = r.author },
                ["created"] = DateTimeOffset.FromUnixTimeSeconds(r.created).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss"), ["notes"] = r.notes,
                ["description"] = r.description, ["project_version"] = r.project_version, ["home_viewpoint_uuid"] = r.home_viewpoint_uuid,
            };
        }

        JObject projectList(Call c)
        {
            var mine = state.projects.Values.Where(p => !p.removed && p.team.Any(m => m.email == c.user.email)).OrderBy(p => int.Parse(p.id)).ToList();
            int limit = c.Int("limit", 20), pg = c.Int("page", 1);
            var list = mine.Skip(Math.Max(0, pg - 1) * limit).Take(limit).Select(p => header(p, c.user));
            return new JObject { ["count"] = mine.Count, ["data"] = new JArray(list) };
        }

        /// <summary>Changes the fields given (title, viewpoint: the home viewpoint's id, issueTags: JSON list).</summary>
        JToken projectEdit(Call c)
        {
            var p = project(c, 50);
            bool any = false;
            if (c["title"] != null)
            {
                p.title = c.Need("title");
                any = true;
            }
            if (c["viewpoint"] != null)
            {
                var vp = p.viewpoints.FirstOrDefault(v => (string)v["id"] == c["viewpoint"]);
                var h = head(p);
                if (vp == null || h == null)
                    throw new ApiError(Code.NotFound, "no such viewpoint or revision");
                h.home_viewpoint_uuid = (string)vp["uuid"];
                any = true;
            }
            if (c["issueTags"] != null)
            {
                p.issueTags = JArray.Parse(c["issueTags"]).Select(t => (string)t).ToList();
                any = true;
            }
            if (!any)
                throw new ApiError(Code.InvalidParams, "no field that can be edited");
            return null;
        }

        JToken addRevision(Call c)
        {
            var p = project(c, 50);
            var uuid = c.Need("uuid");
            if (p.revisions.Any(r => r.uuid == uuid))
                throw new ApiError(Code.Conflict, "revision " + uuid + " exists");
            var h = head(p);
            p.revisions.Add(new Revision
            {
                uuid = uuid, notes = c["notes"], description = c["description"], project_version = c["project_version"],
                author = c.user.email, created = now(), baseNumber = h == null ? 0 : h.number,
            });
            return null;
        }

        /// <summary>The pending revision with this uuid, in a project the user may write.</summary>
        Revision pending(string uuid, User user, out Project project)
        {
            foreach (var p in state.projects.Values)
            {
                var r = p.revisions.FirstOrDefault(x => x.uuid == uuid);
                if (r == null)
                    continue;
                projectById(p.id, user, 50);
                if (r.committed)
                    throw new ApiError(Code.Conflict, "revision " + uuid + " is already committed");
                project = p;
                return r;
            }
            throw new ApiError(Code.NotFound, "no such revision " + uuid);
        }

        JToken addRows(Call c, string kind)
        {
            Project p;
            var r = pending(c.Need("revision_uuid"), c.user, out p);
            List<JObject> list;
            if (!r.rows.TryGetValue(kind, out list))
                r.rows[kind] = list = new List<JObject>();
            foreach (JObject row in JArray.Parse(c.Need("data")))
            {
                row["revision_uuid"] = r.uuid;
                list.Add(row);
            }
            return null;
        }

        /// <summary>Commits a pending revision (project_id carries its uuid). It gets the next
        /// number, unless another revision was committed since it was begun: that is a conflict.</summary>
        JToken commit(Call c)
        {
            Project p;
            var r = pending(c.Need("project_id"), c.user, out p);
            var h = head(p);
            int headNumber = h == null ? 0 : h.number;
            if (headNumber != r.baseNumber)
                throw new ApiError(Code.Conflict, string.Format("revision {0} was committed meanwhile", headNumber));
            r.number = headNumber + 1;
            r.committed = true;
            r.created = now();
            if (!string.IsNullOrEmpty(c["home_viewpoint_uuid"]))
                r.home_viewpoint_uuid = c["home_viewpoint_uuid"];
            // The committed revision as the list gives it: the client takes its number, author and time.
            return revisionRow(r);
        }

        /// <summary>Committed revisions numbered from "from" to "to" (both inclusive; "to" 0 or less: all).</summary>
        IEnumerable<Revision> committed(Project p, Call c)
        {
            int from = c.Int("from", 0), to = c.Int("to", 0);
            return p.revisions.Where(r => r.committed && r.number >= from && (to <= 0 || r.number <= to)).OrderBy(r => r.number);
        }

        IEnumerable<JObject> rows(Project p, Call c, string kind)
        {
            List<JObject> list;
            return committed(p, c).SelectMany(r => r.rows.TryGetValue(kind, out list) ? list : new List<JObject>());
        }

        JObject page(Call c, Func<Project, IEnumerable<JObject>> select)
        {
            var all = select(project(c, 0)).ToList();
            int pg = c.Int("page", 0);
            return new JObject
            {
                ["pages"] = Math.Max(1, (all.Count + PageSize - 1) / PageSize),
                ["data"] = new JArray(all.Skip(pg * PageSize).Take(PageSize)),
            };
        }

        static JObject memberJson(Member m)
        {
            return new JObject
            {
                ["id"] = m.id, ["role"] = m.role, ["access"] = m.access,
                ["user"] = new JObject { ["id"] = m.id, ["email"] = m.email, ["firstname"] = m.email, ["lastname"] = "", ["avatar"] = "", ["activated"] = true, ["frozen"] = false },
            };
        }

        Member member(Call c)
        {
            var p = project(c, 100);
            int id = c.Int("member_id", c.Int("team_member_id", -1));
            var m = p.team.FirstOrDefault(x => x.id == id);
            if (m == null)
                throw new ApiError(Code.NotFound, "no such team member");
            if (m.email == p.owner)
                throw new ApiError(Code.Forbidden, "the owner's role cannot change");
            return m;
        }

        static int accessOfRole(int role)
        {
            return role >= 5 ? 100 : role >= 3 ? 50 : 10;
        }

        /// <summary>Adds known users to the team (added), and keeps the others as invitations (invited).</summary>
        JObject invite(Call c)
        {
            var p = project(c, 100);
            int role = c.Int("role_id", 1);
            var added = new JArray();
            var invited = new JArray();
            foreach (var e in JArray.Parse(c.Need("invitations")).Select(x => ((string)x).ToLowerInvariant()))
            {
                if (p.team.Any(m => m.email == e))
                    continue;
                if (state.users.ContainsKey(e))
                {
                    p.team.Add(new Member { id = ++state.nextId, email = e, role = role, access = accessOfRole(role) });
                    added.Add(new JObject { ["email"] = e, ["code"] = 0 });
                }
                else
                {
                    invited.Add(new JObject { ["email"] = e, ["code"] = 0 });
                }
            }
            return new JObject
            {
                ["link"] = Url + "invite/" + p.id, ["slots"] = new JObject { ["busy"] = p.team.Count, ["total"] = 100 },
                ["added"] = added, ["invited"] = invited,
            };
        }

        JToken changeOwner(Call c)
        {
            var p = project(c, 100);
            var m = member(c);
            var old = p.team.First(x => x.email == p.owner);
            old.role = c.Int("newOwnerRole_id", 4);
            old.access = accessOfRole(old.role);
            m.role = 5;
            m.access = 100;
            p.owner = m.email;
            return null;
        }

        JObject formObject(Call c)
        {
            var o = new JObject();
            foreach (string k in c.form.AllKeys)
                if (k != "ticket" && k != "project_id")
                    o[k] = c.form[k];
            return o;
        }

        /// <summary>A viewpoint's fields as the API keeps them: its view type a number, synchronizable a flag (forms send text).</summary>
        static JObject typed(JObject vp)
        {
            int type;
            if (vp["type"] != null && vp["type"].Type == JTokenType.String && int.TryParse((string)vp["type"], out type))
                vp["type"] = type;
            bool sync;
            if (vp["synchronizable"] != null && vp["synchronizable"].Type == JTokenType.String && bool.TryParse((string)vp["synchronizable"], out sync))
                vp["synchronizable"] = sync;
            return vp;
        }

        JObject addViewpoint(Project p, JObject vp)
        {
            typed(vp);
            var uuid = (string)vp["uuid"];
            if (uuid != null && p.viewpoints.Any(v => (string)v["uuid"] == uuid))
                throw new ApiError(Code.VpsExist, "viewpoint " + uuid + " exists");
            vp.Remove("viewpoint_id");
            vp["id"] = ++state.nextId;
            vp["created"] = vp["updated"] = now();
            p.viewpoints.Add(vp);
            return new JObject { ["id"] = vp["id"], ["uuid"] = uuid };
        }

        JObject editViewpoint(Project p, JObject changes)
        {
            typed(changes);
            var id = (string)(changes["viewpoint_id"] ?? changes["id"]);
            var uuid = (string)changes["uuid"];
            var vp = p.viewpoints.FirstOrDefault(v => (id != null && (string)v["id"] == id) || (id == null && uuid != null && (string)v["uuid"] == uuid));
            if (vp == null)
                throw new ApiError(Code.NotFound, "no such viewpoint");
            foreach (var kv in changes)
                if (kv.Key != "viewpoint_id" && kv.Key != "id")
                    vp[kv.Key] = kv.Value;
            vp["updated"] = now();
            return new JObject { ["id"] = vp["id"], ["uuid"] = vp["uuid"] };
        }

        /// <summary>Each item of "viewpoints" gets its own result, so one failure spares the rest.</summary>
        JArray batch(Call c, Func<Project, JObject, JObject> each)
        {
            var p = project(c, 10);
            var results = new JArray();
            foreach (JObject vp in JArray.Parse(c.Need("viewpoints")))
            {
                try { results.Add(new JObject { ["result"] = 0, ["data"] = each(p, vp) }); }
                catch (ApiError e) { results.Add(new JObject { ["result"] = (int)e.Code, ["message"] = e.Message }); }
            }
            return results;
        }

        Tuple<Project, JObject> viewpoint(string id, User user)
        {
            foreach (var p in state.projects.Values.Where(x => !x.removed))
            {
                var vp = p.viewpoints.FirstOrDefault(v => (string)v["id"] == id);
                if (vp != null)
                    return Tuple.Create(projectById(p.id, user, 0), vp);
            }
            throw new ApiError(Code.NotFound, "no such viewpoint " + id);
        }

        JArray removeViewpoints(Call c)
        {
            var p = project(c, 10);
            var results = new JArray();
            foreach (var id in JArray.Parse(c.Need("viewpoints")).Select(x => (string)x))
            {
                var vp = p.viewpoints.FirstOrDefault(v => (string)v["id"] == id);
                if (vp == null)
                {
                    results.Add(new JObject { ["result"] = (int)Code.NotFound, ["message"] = "no viewpoint " + id });
                    continue;
                }
                p.viewpoints.Remove(vp);
                results.Add(new JObject { ["result"] = 0, ["data"] = new JObject { ["id"] = vp["id"], ["uuid"] = vp["uuid"] } });
            }
            return results;
        }

        /// <summary>Keeps the uploaded picture under files/; a title starting with "preview" also sets the project's preview.</summary>
        /// <summary>
        /// The project's camera paths as the clients stored them (.tracks/name, a JSON "cameraStream" of
        /// frames with a "timer" in seconds): name, whole seconds to the last frame, the first frame.
        /// </summary>
        IEnumerable<JObject> tracks(Project p)
        {
            var dir = Path.Combine(S3Url == null ? StorageDir : Path.Combine(DataDir, "s3", "projects"), p.id, ".tracks");
            foreach (var f in Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0])
            {
                JArray frames;
                try { frames = JObject.Parse(File.ReadAllText(f))["cameraStream"] as JArray; }
                catch (Newtonsoft.Json.JsonException) { continue; }
                if (frames != null && frames.Count > 0)
                    yield return new JObject { ["name"] = Path.GetFileName(f), ["duration"] = (int)Math.Round((double)frames.Last["timer"]), ["preview"] = frames[0].ToString(Newtonsoft.Json.Formatting.None) };
            }
        }

        JObject uploadScreenshot(Call c)
        {
            var p = project(c, 10);
            if (c.files.Count == 0)
                throw new ApiError(Code.InvalidParams, "no picture");
            int id = ++state.nextId;
            var rel = "files/" + p.id + "/" + id + ".jpg";
            Directory.CreateDirectory(Path.Combine(DataDir, "files", p.id));
            File.WriteAllBytes(Path.Combine(DataDir, rel), c.files.Values.First());
            var shot = new JObject
            {
                ["id"] = id, ["title"] = c["title"] ?? "", ["created"] = now(),
                ["url"] = new JObject { ["small"] = Url + rel, ["original"] = Url + rel },
            };
            p.screenshots.Add(shot);
            if (((string)shot["title"]).StartsWith("preview", StringComparison.OrdinalIgnoreCase))
                p.preview = Url + rel;
            return new JObject { ["id"] = id, ["url"] = shot["url"] };
        }

        JToken removeScreenshot(Call c)
        {
            foreach (var p in state.projects.Values)
            {
                var s = p.screenshots.FirstOrDefault(x => (string)x["id"] == c.Need("screenshot_id"));
                if (s == null)
                    continue;
                projectById(p.id, c.user, 10);
                p.screenshots.Remove(s);
                return null;
            }
            throw new ApiError(Code.NotFound, "no such screenshot");
        }

        /// <summary>The bearer token for a linked service's API, while the user's account there is connected.</summary>
        JObject linkedToken(Call c, string service)
        {
            if (!c.user.services.ContainsKey(service))
                throw new ApiError(Code.NotAuthorized, service + " account not connected");
            return new JObject { ["token"] = "t" + token(c) };
        }

        /// <summary>Links a project to a folder of a linked service (Box, Forge), or removes the link.</summary>
        JObject link(Call c, string service, bool attach)
        {
            var p = project(c, 50);
            if (!attach)
            {
                p.externalLinks.Remove(service);
                return new JObject { ["externalLinks"] = p.externalLinks };
            }
            var l = p.externalLinks[service] as JObject ?? new JObject { ["shortcuts"] = new JArray() };
            var shortcuts = (JArray)l["shortcuts"];
            for (int i = 0; c["shortcuts[" + i + "][path_id]"] != null; i++)
            {
                var path = c["shortcuts[" + i + "][path_id]"];
                if (c["action"] == "remove")
                    foreach (var s in shortcuts.Where(s => (string)s["path_id"] == path).ToList()) s.Remove();
                else
                    shortcuts.Add(new JObject { ["name"] = c["shortcuts[" + i + "][name]"], ["path_id"] = path });
            }
            foreach (string k in c.form.AllKeys.Where(k => k != "ticket" && k != "project_id" && !k.StartsWith("shortcuts[")))
                l[k] = c.form[k];
            p.externalLinks[service] = l;
            return l;
        }
    }
}
