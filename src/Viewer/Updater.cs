/*
 * Checks a remote server for a newer revision once the application leaves the initialization
 * screen, then tells the user if one is found. When a project opens at startup, the check waits
 * for the project to load, and also for its 3D viewer scene if one will load. StartTestForUpdate
 * chains two requests through webRequest: first it reads the server revision from XML, then it
 * fetches the changelog for the local revision. It turns the changelog into rich text with
 * GetMessage and shows it in UpdaterMessageBox. OnAnswer handles the user's choice: it records a
 * skipped revision in PlayerPrefs, or it launches updater.exe and quits.
 */
using System;
using System.IO;
using amazon.lib;
using ralveto;
using System.Xml;
using aux;
using UnityEngine;
public class Updater : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key for the last server revision the user chose to skip. StartTestForUpdate
    /// reads it only when useSkipRevision is true, and OnAnswer writes it.
    /// </summary>
    const string keyLastSkipRevision = "keyLastSkipVersion";
    const string iniFileName = "update.ini";
    /// <summary>
    /// Chooses between the viewer and editor URL sets in the three properties below, and is
    /// evaluated again on every access.
    /// </summary>
    private static bool HasEditor { get { return RevisionControl.IsEditorAvalable(); } }
    /// <summary>
    /// Endpoint that returns XML whose installerInformation/versionId node holds the latest server
    /// revision.
    /// </summary>
    private string update_server
    {
        get
        { 
            if (!HasEditor)            
                return "https://update.evvirel.example/v4/viewer";            
            return "https://update.evvirel.example/v4/editor";
        }
    }
    /// <summary>
    /// Base of the changelog URL. StartTestForUpdate appends a fixed prefix and the local revision
    /// to it.
    /// </summary>
    private string changelogUrl
    {
        get
        {
            const string _changelog_srv_ = "https://update.evvirel.example/v4/changelog/";
            if (!HasEditor)
                return _changelog_srv_ + "viewer/";
            return _changelog_srv_ + "editor/";
        }
    }
    /// <summary>
    /// Base URL passed to updater.exe after -url, with the current revision appended in OnAnswer.
    /// </summary>
    private string patchString
    {
        get
        {
            const string _patch_change_srv_ = "https://update.evvirel.example/patch/v4/";

            if (!HasEditor)
                return _patch_change_srv_ + "viewer/";
            return _patch_change_srv_ + "msi64/";
        }
    }
    private string IniFilePath
    {
        get
        {
            return iniFileName;
        }
    }
    void Awake()
    {
    }
    // Use this for initialization
    void Start()
    {
        // Consolidated binaries register no handler, so they never run an automatic check.
        if (config.StartupSettings.IsBinaryConsolidated)
            return;


        // Fires on every screen change but acts only when the transition leaves INITIALIZATiON, so
        // the automatic check starts after startup completes.
        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged +=
            (application.logic.ScreensEnum from, application.logic.ScreensEnum to) =>
            {
                if (from == application.logic.ScreensEnum.INITIALIZATiON)
                {
                    try
                    {
                        // Runs inside the Unity Editor never check automatically.
                        if (!Application.isEditor)
                        {
                            // When a project is given at startup, the check is deferred so it runs
                            // after that project has loaded.
                            if (string.IsNullOrEmpty(config.StartupSettings.ProjectToOpen))
                            {
                                Debug.Log("Updater: start normal check");
                                StartTestForUpdate(true);
                            }
                            else
                            {
                                Debug.Log("Updater: delay check until project is loaded");
                                // HandleProjectLoaded removes itself from AfterLoad, so each
                                // registration leads to at most one check.
                                aux.Singleton<ProjectOpener>.Instance.AfterLoad += HandleProjectLoaded;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
            };
    }

    /// <summary>
    /// Second deferral stage: if a 3D viewer scene will load, it waits for SceneLoaded; otherwise
    /// it checks right away. It unsubscribes first, so later project loads do not trigger more
    /// checks.
    /// </summary>
    private void HandleProjectLoaded(ralveto.Project prj, bool willLoad3d)
    {
        aux.Singleton<ProjectOpener>.Instance.AfterLoad -= HandleProjectLoaded;
        if (willLoad3d && prj != null && prj.Prj4_IsExistViewerScene())
        {
            Debug.Log("Updater: delay check until scene is loaded");
            SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
        }
        else
        {
            Debug.Log("Updater: project is loaded, checking new version");
            StartTestForUpdate(true);
        }
    }

    private void HandleSceneLoaded()
    {
        Debug.Log("Updater: scene is loaded, checking new version");
        SceneLoader.Instance.SceneLoaded -= HandleSceneLoaded;
        StartTestForUpdate(true);
    }

    /// <summary>
    /// Skip stores serverRevision, so checks that honour skips stay quiet until a higher revision
    /// appears. Later does nothing.
    /// </summary>
    private void OnAnswer(UpdaterMessageBox.Answer answer, int serverRevision)
    {
        if (answer == UpdaterMessageBox.Answer.Skip)
        {
            PlayerPrefs.SetInt(keyLastSkipRevision, serverRevision);
        }
        else if (answer == UpdaterMessageBox.Answer.Install)
        {
            Debug.LogError("Updater: onAnswer install started, version: " + serverRevision);
            // updater.exe is looked for two directories above Application.dataPath. If it is
            // absent, nothing happens and the application keeps running.
            string path = System.IO.Path.Combine(System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, @"..\..\")), "updater.exe");
            if (System.IO.File.Exists(path))
            {
                // For local revision 1234 this gives "/checknow -url " + patchString + "1234". An
                // unparsable revision produces -1 here.
                string args = "/checknow -url " + patchString + GetCurrentRevision();

                Debug.Log("Updater: start " + path + " " + args);
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = path;
                process.StartInfo.Arguments = args;
                try
                {
                    process.Start();
                }
                catch (Exception ex2)
                {
                    Log.Write("{0}", ex2.ToString());
                }
                // Quit happens even when process.Start threw. The silentQuit flag is set on
                // ApplicationQuitter before Application.Quit is called.
                aux.Singleton<ApplicationQuitter>.Instance.silentQuit = true;
                Application.Quit();
            }
        }
    }

    /// <summary>
    /// Non-numeric, zero or negative revision strings all map to -1, which StartTestForUpdate
    /// treats as an unknown version and stops.
    /// </summary>
    int GetCurrentRevision()
    {
        int v;
        if (int.TryParse(RevisionHolder.revisionN, out v) && v > 0)
            return v;
        return -1;
    }
    /// <summary>
    /// The request runs asynchronously, and its result is queued onto vim.MainThreadActions, so
    /// answer always runs on the main thread. Null response data yields answer(null); otherwise the
    /// bytes are decoded to a string by StreamReader.
    /// </summary>
    void webRequest(string request, Action<string> answer)
    {
        IWebRequestSimpleWrap req = ralveto.WebRequestSimpleFactory.New();
        req.Url = request;
        req.RequestAsync((IWebRequestSimpleWrap _req) =>
        {
            vim.MainThreadActions.Add(() =>
            {
                if (_req.ResponceData == null) 
                {
                    answer(null);
                    return;
                }
                // we got something
                using (MemoryStream ms = new MemoryStream(_req.ResponceData))
                {
                    using (StreamReader sr = new StreamReader(ms))
                    {
                        string text = sr.ReadToEnd();
                        answer(text);
                    }
                }
            });
        });
    }
    /// <summary>
    /// useSkipRevision applies the stored skipped revision. showMsg reports an unreachable server
    /// or an up-to-date version with warnings; without it those outcomes stay silent.
    /// </summary>
    public void StartTestForUpdate(bool useSkipRevision, bool showMsg = false)
    {
        int currentServerRevision = -1;
        bool gotValidServerRevision = false;

        // The lambda captures the variable currentServerRevision, so it passes the revision parsed
        // later in the first response, not -1.
        Action<UpdaterMessageBox.Answer> answerCallBack = (UpdaterMessageBox.Answer a) =>
        {
            OnAnswer(a, currentServerRevision);
        };


        webRequest(update_server, (string responce_text) =>
        {
            if (!string.IsNullOrEmpty(responce_text))
            {
                try
                {
                    XmlDocument xmlMesseg = new XmlDocument();
                    // With a null resolver, no external DTDs or entities are fetched while
                    // parsing.
                    xmlMesseg.XmlResolver = null;
                    xmlMesseg.LoadXml(responce_text);


                    // A missing versionId node throws, and the catch below handles it, leaving
                    // gotValidServerRevision false. A failed TryParse also leaves it false.
                    if (int.TryParse(xmlMesseg.SelectSingleNode("installerInformation/versionId").InnerText, out currentServerRevision))
                        gotValidServerRevision = true;
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex.ToString());
                }
            }

            if (!gotValidServerRevision)
            {
                if (showMsg)
                    Trace.Warning(UserText.CantConnectUpdateServer);
                return;
            }


            int currentUserRevision = GetCurrentRevision();
            // An unknown local revision ends the check silently, even when showMsg is true.
            if (currentUserRevision < 0)
            {
                return;
            }
            // The URL is changelogUrl + fixed prefix + local revision; for revision 1234 it ends
            // with the prefix followed by "1234".
            string changelog = string.Format("{0}{1}{2}", changelogUrl, "4.16.5.", currentUserRevision);

            // If the changelog request fails or returns empty text, nothing is shown, even when
            // the server revision is newer.
            webRequest(changelog, (string changelog_text) =>
            {
                if (!string.IsNullOrEmpty(changelog_text))
                {
                    try
                    {
                        XmlDocument xmlMesseg = new XmlDocument();
                        xmlMesseg.XmlResolver = null;
                        xmlMesseg.LoadXml(changelog_text);
                        XmlNodeList changeLogItems = xmlMesseg.DocumentElement.ChildNodes; 
                        string message = GetMessage(changeLogItems);

                        // Example: user 1234, server 1240, skipped 1240 gives 1240 < 1240, which
                        // is false, so there is no prompt. If the server later reports 1241, the
                        // prompt shows again.
                        int lastSkipRevison = useSkipRevision ? PlayerPrefs.GetInt(keyLastSkipRevision, -1) : -1;

                        if (currentUserRevision >= 0)
                        {
                            if (currentServerRevision > currentUserRevision)
                            {
                                if (lastSkipRevison < 0 || lastSkipRevison < currentServerRevision)
                                {
                                    aux.Singleton<UpdaterMessageBox>.Instance.Show(answerCallBack, message);
                                    return;
                                }
                            }
                        }

                        // Reached when the server is not newer or the revision was skipped.
                        if (showMsg)
                            Trace.Warning(UserText.YouAreOnTheLastestVersion);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(ex.ToString());
                    }

                }
            });
        });
    }

    /// <summary>
    /// Walks each child of the changelog root and appends a version header, the published date
    /// formatted in the current localization culture, and content converted to Unity rich text.
    /// Three blank lines separate entries; they are added only after a content node and not after
    /// the last entry.
    /// </summary>
    string GetMessage(XmlNodeList nodes)
    {
        Daltalia.Localization.LocalizationImpl locService = Singleton<Daltalia.Localization.LocalizationImpl>.Instance;

        string messageFull = string.Empty;
        for (int i = 0; i < nodes.Count; i++)
        {

            XmlNodeList childs = nodes.Item(i).ChildNodes;
            for (int j = 0; j < childs.Count; j++)
            {
                XmlNode child = childs.Item(j);
                string innerText = child.InnerText;
                if (child.Name == "version")
                {
                    messageFull += "<size=15><color=black>Version : " + innerText + "</color></size>";
                }
                else if (child.Name == "published")
                {
                    // A date that fails to parse throws into the caller's catch, so no dialog is
                    // shown for that check.
                    DateTime time = DateTime.Parse(innerText);

                    messageFull += time.ToString(" (dd MMMM yyyy)", locService.currentCulture);
                }
                else if (child.Name == "content")
                {
                    // Definition-list item boundaries become newlines, non-breaking-space entities
                    // are dropped, and bold tags become black colour tags.
                    innerText = innerText.Replace("</dd><dd>", "\n");
                    innerText = innerText.Replace("&nbsp;", "");
                    innerText = innerText.Replace("<b>", "<color=black>");
                    innerText = innerText.Replace("</b>", "</color>");
                    messageFull += "\n" + innerText;
                    if (i != nodes.Count - 1)
                        messageFull += "\n\n\n";
                }

            }
        }
        return messageFull;
    }
}
