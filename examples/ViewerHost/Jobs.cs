using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using UnityEngine;

namespace ViewerHost
{
    /// <summary>
    /// The viewer's jobs run below its screens (the scene file's references are not here): each calls the
    /// controller or handler its button calls, on the start-up state, and plays frames until it is done.
    ///   signin EMAIL PASSWORD [MAILDIR]  LoginScreen's sign-in (RevisionControl.LoginAsync); a two-factor
    ///                                    user's code is read from MAILDIR/EMAIL (the cloud replacement's mail/)
    ///   signout                          the sign-out (RevisionControl.LogoutAsync, as LogoutWithSyncQuestion runs it)
    ///   open PATH|BUCKET                 ProjectOpener.Open of a local project file or a cloud project
    ///   cad-issue TITLE                  waits for a CAD app's new issue (its rpcMarker) in the open project
    ///   show-in-cad TITLE                the issue's "show in CAD" (Markers2.SendMarkerSelectionOutside)
    ///   gallery TITLE                    the projects gallery's list, then its item's click (ProjectsGalleryController.Open)
    ///   sheets                           the sheets gallery of the open project, then its first item's click
    ///   import-sheets [SHEET]            the sheets import of the files EVVIREL_DIALOG_OPEN names (for SHEET: the full view's
    ///                                    update with a file), its screen's pages, then their confirmation (SheetsImportController)
    ///   issue TITLE                      a new issue at the 3D view (Markers2's creation, as a CAD's issue is made)
    ///   thumbnail FILE                   the project settings' new thumbnail (ProjectSettingsModel.ApplyChanges)
    ///   sync                             the project menu's sync (ProjectOpener.SyncLoadedProject)
    ///   link BOXFOLDER FORGEPROJECT [PROCORECOMPANY/PROJECT]  connects the open project to a Box folder (ConnectBoxFolderRequest),
    ///                                    a Forge project (ForgeIntegrationScreen) and a Procore project (ProcoreIntegrationScreen)
    ///   linked                           the documents gallery's home (every connected service's shortcuts of the open project), each
    ///                                    opened, and the names of the Box and Procore integration lists
    ///   rfi TITLE SUBJECT                the issue elevated to a new Procore RFI (the multi-edit's CreateNewRFIPopup.Create)
    ///   rfi-link TITLE                   waits for the issue's Procore RFI record (synced from the cloud) and prints it
    ///   transfer SOURCE [TARGET...]      the settings transfer of every option: the picker's project list (CloudProjectsLoader), the
    ///                                    targets (none named: the open project, as the import screen takes it), their rights, the transfer
    ///   team EMAIL LEVEL                 ShareProjectScreen2 on the open project: EMAIL invited at LEVEL, or the member moved to LEVEL (ProjectTeamManager)
    ///   sleep SECONDS                    frames go on (another computer commits meanwhile)
    ///   info TITLE [clear]               the projects gallery item's info (ProjectInfoPopup): its cache size; clear: its "Clear cache"
    ///   profile [FIRST LAST]             the profile tab's save of that name (RequestUserEdit), then its account data (RequestUserData)
    ///   language [NAME]                  the general settings' language choice; prints the translator's current language
    ///   saveas TITLE                     the project menu's save as with the name typed (ShowSaveAsDialog's answer)
    ///   field                            the project menu's "Download for field" (ProjectHelper.LoadFullCache)
    ///   exe                              the project menu's export to EXE (its save dialog answers EVVIREL_DIALOG_SAVE)
    /// </summary>
    static class Jobs
    {
        public static void HideToolbars()
        {
            var hidden = new GameObject("Toolbars (hidden)");
            hidden.SetActive(false);
            hidden.AddComponent<MainBottomToolbar>();
            hidden.AddComponent<SuperTopToolbar>();
            hidden.AddComponent<GUIMarkers>();
            // The stamps' panel and its list and gestures, as the scene holds them (the issues' logic makes
            // the stamps mode, which takes them).
            var stamps = new GameObject("Stamps (hidden)");
            stamps.SetActive(false);
            var ui = stamps.AddComponent<StampsMode3DUI>();
            ui.list = stamps.AddComponent<StampsListUI>();
            ui.gestureSystem = stamps.AddComponent<GestureSystem>();
            // The scene's 3D camera (an issue takes its view).
            new GameObject("MainCamera").AddComponent<Camera>();
        }

        public static bool Run(string[] args, int at)
        {
            bool ok = true;
            while (at >= 0 && at + 1 < args.Length)
            {
                int next = Array.IndexOf(args, "--job", at + 1);
                var job = args.Skip(at + 1).Take((next < 0 ? args.Length : next) - at - 1).ToArray();
                bool done = false;
                Program.UserAction(job[0], () => done = run(job));
                Console.WriteLine("job {0}: {1}", job[0], done ? "done" : "FAILED");
                ok &= done;
                at = next;
            }
            return ok;
        }

        /// <summary>Plays frames (the answers run in them) until done, for at most 60 s.</summary>
        internal static bool FramesUntil(Func<bool> done)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            while (!done())
            {
                if (DateTime.UtcNow > end)
                    return false;
                EngineLoop.Frame();
                System.Threading.Thread.Sleep(10);
            }
            return true;
        }

        static bool run(string[] job)
        {
            switch (job[0])
            {
                case "signin": return signIn(job[1], job[2], job.Length > 3 ? job[3] : null);
                case "signout":
                    threading.IAsyncProcess logout = aux.Singleton<RevisionControl>.Instance.LogoutAsync();
                    FramesUntil(() => logout.IsCompleted);
                    Console.WriteLine("  sign-out: {0}, signed in: {1}", logout.Result, vim.UserInfo.IsLogin ? vim.UserInfo.CurrentUserEMail : "no");
                    return logout.Result.IsOk && !vim.UserInfo.IsLogin;
                case "open": return open(job[1]);
                case "cad-issue": return FramesUntil(() => issue(job[1]) != null);
                case "show-in-cad": return showInCad(job[1]);
                case "gallery": return gallery(job[1]);
                case "sheets": return sheets();
                case "import-sheets": return importSheets(job.Length > 1 ? job[1] : null);
                case "sync": return sync();
                case "issue":
                    var shot = new Texture2D(4, 4);
                    DorviLin.ViewerMaster.CreateExternalIssue(new vim.SMarker { GUID = Guid.NewGuid(), version = 1, title = job[1],
                        snapshot = new vim.SMarker.Snapshot { filename = "snapshot.png", buffer_original = shot.EncodeToPNG(), buffer_small = shot.EncodeToPNG() } });
                    if (!FramesUntil(() => issue(job[1]) != null))
                        return false;
                    // A cloud project's issue goes up to the cloud (its server number).
                    bool posted = LoadedProject.Instance.IsLocal || FramesUntil(() => issue(job[1]).isPosted && !vim.Marker.api.IsUploading());
                    Console.WriteLine("  issue {0}: {1}", job[1], LoadedProject.Instance.IsLocal ? "local" : posted ? "posted as " + issue(job[1]).Id : "not posted");
                    return posted;
                case "thumbnail":
                    // The project settings' thumbnail (ProjectSettingsModel.ApplyChanges), committed by the next sync.
                    var settings = new ProjectSettingsModel(LoadedProject.Instance) { ThumbnailFilePath = Path.GetFullPath(job[1]) };
                    threading.IAsyncProcess change = settings.ApplyChanges();
                    FramesUntil(() => change.IsCompleted);
                    Console.WriteLine("  thumbnail: {0}", change.Result);
                    return change.Result.IsOk;
                case "linked": return linked();
                case "link": return link(job[1], job[2]) && (job.Length < 4 || linkProcore(job[3]));
                case "rfi": return rfi(job[1], job[2]);
                case "rfi-link":
                    bool read = FramesUntil(() => issue(job[1]) != null && ProcoreHelper.IsProcoreRFI(issue(job[1])));
                    var record = read ? issue(job[1]).procore.data : null;
                    Console.WriteLine("  issue {0}: {1}", job[1], read ? "RFI " + record.RFINumber + " " + record.RFISubject + " " + record.RFILink : "no RFI");
                    return read;
                case "transfer": return transfer(job[1], job.Skip(2).ToList());
                case "team": return team(job[1], int.Parse(job[2]));
                case "info": return info(job[1], job.Length > 2 && job[2] == "clear");
                case "profile": return profile(job.Length > 2 ? job[1] : null, job.Length > 2 ? job[2] : null);
                case "language":
                    if (job.Length > 1)
                        SettingsService.Instance.CurrentSettings.CurrentLanguage = (settings.SupportedLanguageEnum)Enum.Parse(typeof(settings.SupportedLanguageEnum), job[1]);
                    Console.WriteLine("  translator: {0}", Daltalia.Localization.LocalizationImpl.Instance.CurrentLanguage);
                    return job.Length < 2 || Daltalia.Localization.LocalizationImpl.Instance.CurrentLanguage == job[1];
                case "saveas": return saveAs(job[1]);
                case "field":
                    aux.ProjectHelper.LoadFullCache(LoadedProject.Instance.GetProjectReference(), LoadedProject.Instance.Title);
                    return menuJobDone(() => LoadedProject.Instance != null && LoadedProject.Instance.LastDateLoadFullCache != default(DateTime));
                case "exe":
                    aux.ProjectHelper.ShowExportToExeDialog();
                    return menuJobDone(() => File.Exists(Environment.GetEnvironmentVariable("EVVIREL_DIALOG_SAVE")));
                case "sleep":
                    DateTime until = DateTime.UtcNow.AddSeconds(int.Parse(job[1]));
                    return FramesUntil(() => DateTime.UtcNow > until);
            }
            Console.WriteLine("unknown job " + job[0]);
            return false;
        }

        static bool signIn(string email, string password, string mailDir)
        {
            var control = aux.Singleton<RevisionControl>.Instance;
            threading.IAsyncProcess login = control.LoginAsync(email, password, null);
            FramesUntil(() => login.IsCompleted);
            Console.WriteLine("  sign-in: {0}", login.Result);
            if (login.Result.res == Result.TwoFactorRequired)
            {
                // LoginScreen's two-factor branch: the model, then the code the user got.
                var pair = (KeyValuePair<string, string>)login.ResultObject;
                var model = tfa.TwoFactorAuthentificationModel.Create(pair.Key, pair.Value, email, password.ToCharArray(), control.Region, true);
                Console.WriteLine("  asked for the code sent by {0}", model == null ? "(unsupported)" : model.Method);
                string mail = mailDir == null ? null : Path.Combine(mailDir, email);
                if (model == null || mail == null || !File.Exists(mail))
                    return false;
                ResultInfo? submitted = null;
                model.Submit(File.ReadAllText(mail).Trim(), res => submitted = res);
                FramesUntil(() => submitted != null);
                Console.WriteLine("  code: {0}", submitted);
            }
            Console.WriteLine("  signed in: {0}", vim.UserInfo.IsLogin ? vim.UserInfo.CurrentUserEMail : "no");
            return vim.UserInfo.IsLogin;
        }

        static vim.Marker issue(string title)
        {
            List<vim.Marker> issues;
            vim.Marker.api.GetAllLoaded(out issues);
            return issues.FirstOrDefault(m => m.Title == title);
        }

        static bool showInCad(string title)
        {
            int? answer = null;
            // Markers2.SendMarkerSelectionOutside asks the CAD apps through ViewerMaster.OpMarkerView.
            DorviLin.ViewerMaster.instance.OpMarkerView(issue(title), false, DorviLin.ClashView.None, -1, null, res => answer = res);
            FramesUntil(() => answer != null);
            Console.WriteLine("  CAD answered: {0}", answer);
            return answer >= 0;
        }

        static bool info(string title, bool clear)
        {
            var gallery = aux.Singleton<ui.screens.gallery.mvc.ProjectsScreen>.Instance.Controller;
            aux.Singleton<application.logic.FeaturesController>.Instance.ChangeCurrentState(application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN);
            FramesUntil(() => gallery.IsVisible && !gallery.IsLoading);
            var item = gallery.Projects.FirstOrDefault(p => p.name == title);
            var popup = ProjectInfoPopup.Instance;
            if (item == null || !FramesUntil(() => gallery.Info(item)) || !FramesUntil(() => !popup.IsGettingSizeProcessActive))
                return false;
            Console.WriteLine("  {0}: cache size {1} bytes", title, popup.DataSize);
            if (!clear)
                return true;
            // The popup's "Clear cache" button (the scene file's element is not here).
            ((Action)typeof(ProjectInfoPopup).GetField("_deleteDataCallback", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(popup))();
            FramesUntil(() => !popup.IsGettingSizeProcessActive);
            Console.WriteLine("  cleared: cache size {0} bytes", popup.DataSize);
            return popup.DataSize == 0;
        }

        static bool profile(string first, string last)
        {
            ResultInfo? edited = null;
            if (first != null)
                amazon.lib.RevisionControl.RequestUserEdit(new Dictionary<string, string> { { "firstname", first }, { "lastname", last } }, res => edited = res);
            FramesUntil(() => first == null || edited != null);
            Console.WriteLine("  saved: {0}", edited);
            amazon.lib.RevisionControl.UserDataInfo data = null;
            Result? got = null;
            amazon.lib.RevisionControl.RequestUserData((res, info) => { got = res; data = info; });
            FramesUntil(() => got != null);
            Console.WriteLine("  profile: {0} {1} <{2}> ({3})", data?.firstname, data?.lastname, data?.email, got);
            return data != null && (first == null || data.firstname == first && data.lastname == last);
        }

        static bool gallery(string title)
        {
            var screen = aux.Singleton<ui.screens.gallery.mvc.ProjectsScreen>.Instance;
            aux.Singleton<application.logic.FeaturesController>.Instance.ChangeCurrentState(application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN);
            FramesUntil(() => screen.Controller.IsVisible && !screen.Controller.IsLoading);
            Console.WriteLine("  gallery: {0} ({1})", string.Join(", ", screen.Controller.Projects.Select(p => p.name)), screen.Controller.LastResult);
            var item = screen.Controller.Projects.FirstOrDefault(p => p.name == title);
            if (item == null)
                return false;
            Console.WriteLine("  open {0}: {1}", item.bucketName, screen.Controller.Open(item));
            FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning);
            Console.WriteLine("  result: {0}, project: {1}", aux.Singleton<ProjectOpener>.Instance.OperationResult, LoadedProject.Instance == null ? "none" : LoadedProject.Instance.Title);
            return LoadedProject.Instance != null;
        }

        /// <summary>The documents gallery's loader of a folder (MainGalleryMode's items panel): prints what it is given.</summary>
        public class GalleryList : zenrovex.maingallery.IMainGalleryItemsLoader
        {
            public List<string> Items;
            public string Error;
            public void HandleLoadingStarted(zenrovex.maingallery.PathSource pathSource) { }
            public void HandleItemsLoaded(List<zenrovex.maingallery.IMainGalleryItemModel> items, string folderName, bool isOffline, bool isWaitingForAdditionalData)
            {
                Items = items.Select(i => i.Title).ToList();
            }
            public void HandleLoadError(string errorText, string errorActionText = null) { Error = errorText ?? "error"; }

            /// <summary>Loads the folder and plays frames until its items or error came.</summary>
            public static GalleryList Of(zenrovex.maingallery.BaseOpenData folder)
            {
                var list = new GalleryList();
                folder.LoadIn(list);
                FramesUntil(() => list.Items != null || list.Error != null);
                return list;
            }
        }

        /// <summary>The documents gallery's home (HomeFolderMode's shortcuts of every connected service) of the open project, each opened, and the Box and Procore integration lists' names.</summary>
        static bool linked()
        {
            // Forge's top folders come a moment after the project's links (asked as the services' list is made).
            var cdes = ZenrovexHelper.CDEs;
            DateTime until = DateTime.UtcNow.AddSeconds(3);
            FramesUntil(() => DateTime.UtcNow > until);
            var items = new List<zenrovex.homefolder.IHomeFolderItemModel>();
            foreach (var cde in cdes)
                cde.nn.GetGalleryHomeFolderShortcuts(items);
            int lists = 0;
            foreach (var item in items)
            {
                var list = GalleryList.Of(item.GetOpenData());
                Console.WriteLine("  {0}: {1}", item.Title, list.Error ?? string.Join(", ", list.Items));
                lists += list.Items != null ? 1 : 0;
            }
            Func<Func<string>, string> name = label => { try { return label(); } catch (InvalidOperationException e) { return e.Message; } };
            Console.WriteLine("  integration lists: {0}, {1}", name(() => new integration.box.BoxListSubview().IntegrationSortingLabel), name(() => new integration.procore.ProcoreListSubview().IntegrationSortingLabel));
            Console.WriteLine("  home shortcuts listed: {0}", lists);
            return lists > 0;
        }

        static T answer<T>(Action<Action<T>> request)
        {
            bool done = false;
            T result = default(T);
            request(r => { result = r; done = true; });
            FramesUntil(() => done);
            return result;
        }

        static bool link(string boxFolder, string forgeProject)
        {
            var root = answer<amazon.lib.Box.Folder>(done => BoxHelper.RequestFolder("0", (p, res, f) => done(f)));
            var folder = root == null ? null : root.item_collection.entries.FirstOrDefault(e => e.name == boxFolder);
            var boxed = folder == null ? new ResultInfo(Result.NotFound, boxFolder) : answer<ResultInfo>(done => BoxHelper.RequestAddShortcut(folder.id, folder.name, done));
            Console.WriteLine("  Box {0}: {1}", boxFolder, boxed);
            var hubs = answer<amazon.lib.Forge.AnswerHubs>(done => amazon.lib.Forge.RequestHubs((res, a) => done(a)));
            var hub = hubs == null ? null : hubs.hubs.FirstOrDefault();
            var projects = hub == null ? null : answer<amazon.lib.Forge.AnswerProjects>(done => amazon.lib.Forge.RequestProjects(hub.id, (res, a) => done(a)));
            var site = projects == null ? null : projects.projects.FirstOrDefault(x => x.name == forgeProject);
            var forged = site == null ? new ResultInfo(Result.NotFound, forgeProject) : answer<ResultInfo>(done => amazon.lib.Forge.RequestAttachCurrentProjectToForge(hub, site, done));
            Console.WriteLine("  Forge {0}: {1}", forgeProject, forged);
            return boxed.IsOk && forged.IsOk;
        }

        static bool linkProcore(string companyProject)
        {
            var names = companyProject.Split('/');
            var companies = answer<List<Procore.Company>>(done => ProcoreHelper.RequestOrganizations((res, l) => done(l)));
            var company = companies == null ? null : companies.FirstOrDefault(c => c.Name == names[0]);
            var projects = company == null ? null : answer<List<Procore.Project>>(done => ProcoreHelper.RequestProjects(company, (res, l) => done(l)));
            var project = projects == null ? null : projects.FirstOrDefault(p => p.Name == names[names.Length - 1]);
            var linked = project == null ? new ResultInfo(Result.NotFound, companyProject) : answer<ResultInfo>(done => ProcoreHelper.RequestAttachProject(company, project, done));
            Console.WriteLine("  Procore {0}: {1}", companyProject, linked);
            return linked.IsOk;
        }

        /// <summary>The new-RFI popup as the scene holds it (its subject field and Create button), shown for the issue.</summary>
        static bool rfi(string title, string subject)
        {
            var go = new GameObject("CreateNewRFIPopup");
            go.SetActive(false);
            var popup = go.AddComponent<CreateNewRFIPopup>();
            foreach (var field in new[] { "holder", "subjectField", "createButton" })
                typeof(CreateNewRFIPopup).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(popup, field == "subjectField" ? go.AddComponent<iGUI.iGUITextfield>() : go.AddComponent<iGUI.iGUIElement>());
            go.SetActive(true);
            bool? finished = null;
            popup.Show(new List<vim.Marker> { issue(title) }, ok => finished = ok);
            popup.Subject = subject;
            popup.Create();
            FramesUntil(() => finished != null);
            var rfis = answer<List<amazon.lib.MarkerWebAPI.Rfi>>(done => amazon.lib.MarkerWebAPI.RfiApi.RequestSearch(LoadedProject.Instance.GetProjectReference(), subject, (res, l) => done(l)));
            Console.WriteLine("  new RFI: {0}; on the cloud: {1}", finished == true ? "created" : "FAILED", rfis == null ? "" : string.Join(", ", rfis.Select(r => r.number + " " + r.subject)));
            return finished == true && rfis != null && rfis.Count > 0;
        }

        static bool transfer(string source, List<string> targets)
        {
            var listed = answer<List<settings.transfer.ProjectWrapper>>(done => new settings.transfer.CloudProjectsLoader(done));
            Console.WriteLine("  projects: {0}", string.Join(", ", listed.Select(p => p.Title)));
            var options = new settings.transfer.Options(true);
            options.SetSourceProject(listed.FirstOrDefault(p => p.Title == source));
            // ImportSettingsProjectPicker's target: the open project's item of the list.
            string open = LoadedProject.Instance == null ? null : RevisionControl.GetProjectsListItem(LoadedProject.Instance.GetProjectReference()).CloudUUID;
            options.SetTargetProjects(listed.Where(p => targets.Count > 0 ? targets.Contains(p.Title) : p.Uuid == open).ToList());
            Console.WriteLine("  from {0} to {1}", source, string.Join(", ", options.targetProjects.Select(p => p.Title)));
            if (options.sourceProject == null || options.targetProjects.Count == 0)
                return false;
            // The options picker's rights (OptionRightsLoader, taken by ApplyRightsData), then TransferRequestHandler's requests.
            var rights = answer<List<TransferSettings.Responce>>(done => new settings.transfer.OptionRightsLoader(options.sourceProject.Reference, options.targetProjects.ConvertAll(p => p.Uuid)).Load(done));
            foreach (var target in options.targetProjects)
                target.Rights = rights == null ? null : rights.FirstOrDefault(r => r.UUID == target.Uuid);
            var requests = settings.transfer.TransferRequestHandler.GetRequestsForTargets(options);
            var res = answer<ResultInfo>(done => TransferSettings.RequestRequest(options.sourceProject.Reference, requests, (r, list) => done(r)));
            Console.WriteLine("  transfer ({0}) to {1} project(s): {2}", requests.Count > 0 ? string.Join(", ", requests[0].options) : "", requests.Count, res);
            return res.IsOk && requests.Count == options.targetProjects.Count;
        }

        static bool team(string email, int level)
        {
            var manager = global::project.settings.ProjectTeamManager.Instance;
            if (manager == null || !FramesUntil(() => manager.Team.Count > 0))
                return false;
            var right = new global::project.settings.RightLevelDescriptor(new amazon.lib.RevisionControl.EdAccessRoleHeader(level, "level " + level));
            bool updated = false;
            manager.OnTeamChanged += () => updated = true;
            threading.IAsyncProcess process = manager.TeamMap.ContainsKey(email) ? manager.Change(manager.TeamMap[email], right) : manager.Invite(new[] { email }, right);
            FramesUntil(() => process.IsCompleted && (updated || !process.Result.IsOk));
            Console.WriteLine("  {0} at level {1}: {2}; team: {3}", email, level, process.Result, string.Join(", ", manager.Team.Select(u => u.EMail + " (" + u.AccessLevel + ")")));
            return process.Result.IsOk;
        }

        static bool sync()
        {
            aux.Singleton<ProjectOpener>.Instance.SyncLoadedProject();
            FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && !aux.Singleton<ProjectOpener>.Instance.Buzy);
            var project = LoadedProject.Instance;
            Console.WriteLine("  result: {0}, revision: {1}", aux.Singleton<ProjectOpener>.Instance.OperationResult, project == null ? -1 : project.currentProjectRev.number);
            Console.WriteLine("  sheets: {0}", project == null ? "" : string.Join(", ", project.GetListSheets().Select(s => string.Join("/", s.path))));
            List<vim.Marker> issues;
            vim.Marker.api.GetAllLoaded(out issues);
            Console.WriteLine("  issues: {0}", vim.Marker.api.IsOpen() ? string.Join(", ", issues.Select(m => m.Title)) : "not open");
            return project != null && aux.Singleton<ProjectOpener>.Instance.OperationResult.IsSucceeded;
        }

        /// <summary>Waits for the project menu's job (the progress screen's process), prints its result and the loaded project's files.</summary>
        static bool menuJobDone(Func<bool> done)
        {
            var opener = aux.Singleton<ProjectOpener>.Instance;
            FramesUntil(() => opener.Buzy);
            FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && !opener.Buzy);
            var project = LoadedProject.Instance;
            Console.WriteLine("  result: {0}, project: {1}, downloaded for field: {2}", opener.OperationResult, project == null ? "none" : project.Title,
                project == null ? "" : project.LastDateLoadFullCache.ToString());
            if (project != null)
                Console.WriteLine("  files: {0}", string.Join(", ", Directory.GetFiles(project.Prj4_FolderPath(), "*", SearchOption.AllDirectories).Select(Path.GetFileName)));
            return opener.OperationResult.IsSucceeded && done();
        }

        static bool saveAs(string title)
        {
            var opener = aux.Singleton<ProjectOpener>.Instance;
            Console.WriteLine("  save as {0}: {1}", title, opener.Dublicate(title, null, false, true, new CommonSkipContext()));
            FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && !opener.Buzy);
            var project = LoadedProject.Instance;
            Console.WriteLine("  result: {0}, project: {1} in {2}", opener.OperationResult, project == null ? "none" : project.Title, project == null ? "" : project.Prj4_FolderPath());
            if (project != null)
                Console.WriteLine("  sheets: {0}; files: {1}", string.Join(", ", project.GetListSheets().Select(s => string.Join("/", s.path))),
                    string.Join(", ", Directory.GetFiles(project.Prj4_FolderPath(), "*", SearchOption.AllDirectories).Select(Path.GetFileName)));
            return opener.OperationResult.IsOk && project != null && project.Title == title;
        }

        static bool sheets()
        {
            var screen = aux.Singleton<ui.screens.gallery.mvc.SheetsScreen>.Instance;
            aux.Singleton<application.logic.FeaturesController>.Instance.ChangeCurrentState(application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN);
            FramesUntil(() => screen.Controller.IsVisible);
            Console.WriteLine("  sheets: {0}", string.Join(", ", screen.Controller.Sheets.Select(s => aux.DocumentHelper.GetFullName(s))));
            if (screen.Controller.Sheets.Count == 0)
                return false;
            screen.Controller.Open(screen.Controller.Sheets[0]);
            var features = aux.Singleton<application.logic.FeaturesController>.Instance;
            FramesUntil(() => features.CurrentState == application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN);
            Console.WriteLine("  screen: {0}", features.CurrentState);
            return features.CurrentState == application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN;
        }

        /// <summary>
        /// A sheets import of the files the open dialog answers (EVVIREL_DIALOG_OPEN): SheetsImport as the full view's
        /// update button starts it for the sheet named (else for new sheets), then the import screen's pages and confirmation.
        /// </summary>
        static bool importSheets(string replaced)
        {
            var features = aux.Singleton<application.logic.FeaturesController>.Instance;
            var screen = aux.Singleton<SheetsImportScreen>.Instance;
            var project = LoadedProject.Instance;
            // The error box's message (a file that is no document), which has no window here.
            Action<string, string> shown = (message, title) => Console.WriteLine("  error: {0}", message);
            aux.Trace.ErrorReceiver += shown;
            SheetsImport.Instance.SelectFilesFromFileSystemAndImport(new List<string>(), replaced == null ? null : project.GetListSheets().First(s => aux.DocumentHelper.GetFullName(s) == replaced));
            aux.Trace.ErrorReceiver -= shown;
            if (features.CurrentState != application.logic.ScreensEnum.SHEETS_IMPORT_SCREEN)
            {
                Console.WriteLine("  no document to import (screen: {0})", features.CurrentState);
                return false;
            }
            foreach (var page in screen.Controller.Models)
                Console.WriteLine("  page {0} of {1}: {2} {3}x{4}{5}", page.pageIndx + 1, page.fileName, page.sheetName, page.sheetSize.x, page.sheetSize.y,
                    page.doc2Replace == null ? "" : " replaces " + aux.DocumentHelper.GetFullName(page.doc2Replace) + (SheetsImport.IsShouldKeepViewports(page, page.doc2Replace) ? " (keeps its viewports)" : ""));
            screen.Controller.Import();
            FramesUntil(() => features.CurrentState == application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN);
            Console.WriteLine("  screen: {0}, sheets: {1}", features.CurrentState, string.Join(", ", project.GetListSheets().Select(s => aux.DocumentHelper.GetFullName(s) + " (" + s.Revisions().Count + " revisions)")));
            return features.CurrentState == application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN;
        }

        static bool open(string what)
        {
            // A bucket opens as a start-up argument's does (Platform.OpenPassedProject): into its cache path.
            var reference = what.EndsWith(".vimproj") ? new ralveto.ProjectReference(Path.GetFullPath(what))
                : new ralveto.ProjectReference(what, RevisionControl.ProjectCachePath(what, -1), null);
            var opener = aux.Singleton<ProjectOpener>.Instance;
            Console.WriteLine("  open {0}: {1}", aux.ProjectHelper.Uri(reference), opener.Open(what, reference));
            // The open runs as the progress screen's process (ProgressScreen.Run) until LoadingHasFinished.
            FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && !opener.Buzy);
            var project = LoadedProject.Instance;
            Console.WriteLine("  result: {0}, project: {1}", opener.OperationResult, project == null ? "none" : project.Title);
            if (project == null)
                return false;
            Console.WriteLine("  revision: {0} ({1} branch), sheets: {2}", project.currentProjectRev.number, project.currentProjectRev.branch_type,
                string.Join(", ", project.GetListSheets().Select(s => string.Join("/", s.path))));
            List<vim.Marker> issues;
            vim.Marker.api.GetAllLoaded(out issues);
            Console.WriteLine("  issues: {0}", vim.Marker.api.IsOpen() ? string.Join(", ", issues.Select(m => m.Title)) : "not open");
            var share = DorviLin.ViewerMaster.instance.appShare;
            string folder = ralveto.ProjectReference.GetFolderName(project.GetProjectReference().FilePath);
            bool locked = share != null && FramesUntil(() => share.IsLockHost("LockHostProject", folder));
            Console.WriteLine("  project lock held: {0}", locked);
            var room = amazon.lib.Notifier.NetworkBaseClient.Instance;
            if (!project.IsLocal)
                Console.WriteLine("  notification room: {0}", room != null && FramesUntil(() => room.IsReady) ? "entered" : "not entered");
            return true;
        }
    }
}
