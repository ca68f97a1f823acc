/*
 * Static helpers for the loaded project. Dialogs for save-as, export to IFC, exe or app.zip, and
 * source import each hand a callback to the dialog, which forwards the chosen path to
 * ProjectOpener or ViewerMaster. Path and file-name cleaning relies on lazily built regexes, and
 * preview images are either loaded into TextureCache by id or requested asynchronously. Cache ids
 * combine Id(project), which is the path for local projects and the bucket name otherwise, with a
 * file name and a preview kind. LastVideoPreview keeps the last track preview in a static field
 * and raises OnLastPreviewWasChanged when it changes.
 */
using aux;
using vim;
using ralveto;
using amazon.lib;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using DorviLin;

namespace aux
{
    public static class ProjectHelper
    {
        /// <summary>
        /// Show dialog to save active prject as something
        /// </summary>
        public static void ShowSaveAsDialog()
        {
            ralveto.Project project = LoadedProject.Instance;
            // Nothing is shown when no project is loaded.
            if(project == null){ return; }

            // Save-as passes the new name and no path, while the export dialogs below pass no name
            // and a path, through the same Dublicate call.
            Action<string> answerName = name =>
            {
                Statistics.AddStat(StatActionType.ProjectSaveAs);

                var context = new CommonSkipContext();
                Singleton<ProjectOpener>.Instance.Dublicate(name, null, false, true, context);
            };
            // The dialog is prefilled with "<title> - " followed by UserText.copySuffix.
            var titleWithBraches = project.Title + " - " + UserText.copySuffix;
            Singleton<ProjectSaveAsMessage>.Instance.Show(titleWithBraches, answerName);
        }

        /// <summary>
        /// Show dialog for project export to ifc
        /// </summary>
        public static void ShowExportToIFCDialog()
        {
            ralveto.Project project = LoadedProject.Instance;
            if(project == null) { return; }

            Action<bool, string, uint> result = (approved, path, index) =>
            {
                // A cancel or an empty path ends here, with nothing stored or exported.
                if(approved == false){ return; }
                if(string.IsNullOrEmpty(path)){ return; }

                // The chosen filter index is saved so the next dialog opens with the same format
                // preselected.
                PlayerPrefs.SetInt("ExportToIFCFilterIndex", (int)index);

                // Index 1 is the first filter entry, IFC 4, and maps to IFCType.IFC; any other
                // index, including 2, gives IFC2x3.
                ArgsExportIFC.IFCType ifcType = index == 1 /*IFC 4*/ ? ArgsExportIFC.IFCType.IFC : ArgsExportIFC.IFCType.IFC2x3;
                Singleton<ProjectOpener>.Instance.ExportToIFC(path, ifcType);
            };
            // The indices are one-based positions of the entries in the filter string below.
            const int Default = 1/*IFC 4*/;
            const int Max = 2/*IFC 2x3*/;
            // A stored index outside 1..2 is clamped, e.g. 0 becomes 1 and 5 becomes 2; with
            // nothing stored, the default 1 selects IFC 4.
            uint currentIndex = (uint)Mathf.Clamp(PlayerPrefs.GetInt("ExportToIFCFilterIndex", Default), Default, Max);
            // Display text and pattern alternate, separated by |, and the list ends with ||. Both
            // entries use *.ifc, so the two formats are told apart only by index.
            const string filter = "IFC 4|*.ifc|IFC 2x3|*.ifc||";
            NativeDialogs.ShowSaveFileDialog(result, project.Title, filter, currentIndex, UserText.GetLocalizedString("Export to IFC"));
        }

        /// <summary>
        /// Show dialog for project export to exe
        /// </summary>
        public static void ShowExportToExeDialog()
        {
            ShowExportToDialog(false);
        }
        /// <summary>
        /// Show dialog for project export to app.zip
        /// </summary>
        public static void ShowExportToAppDialog()
        {
            ShowExportToDialog(true);
        }

        /// <summary>
        /// Show dialog for project export to exe or app.zip
        /// </summary>
        /// <param name="toApp">export type</param>
        private static void ShowExportToDialog(bool toApp)
        {
            // Export is a Dublicate call with no name, the chosen path, the toApp flag and the
            // user's exportIssues choice.
            Action<bool, string, bool> answerName = (approved, path, exportIssues) =>
            {
                if(approved == false){ return; }
                if(string.IsNullOrEmpty(path)){ return; }

                Statistics.AddStat(StatActionType.ProjectExport);

                var context = new CommonSkipContext();
                Singleton<ProjectOpener>.Instance.Dublicate(null, path, toApp, exportIssues, context);
            };
            // The two variants differ only in the filter text and default extension passed to the
            // same dialog. LoadedProject.Instance is read without a null check, so a project must
            // already be loaded.
            if (toApp)
            {
                NativeDialogs.ShowExportToExeDialog(answerName, LoadedProject.Instance.Title,
                    "Archive Files|*.app.zip||",
                    "app.zip");
            }
            else
            {
                NativeDialogs.ShowExportToExeDialog(answerName, LoadedProject.Instance.Title,
                    "Archive Files|*.zip||",
                    "zip");
            }
        }

        /// <summary>
        /// Show dialog to select new source.
        /// </summary>
        public static void ShowImportNewSourceDialog()
        {
            // A locked host database blocks the import with an error before any dialog opens.
            if(ViewerMaster.instance.IsLockHostDB == true)
            {
                MessageBoxPopup.Instance.ShowError(UserText.ErrorProjectIsLocked);
                return;
            }
            Action<bool, string[]> result = (approved, pathes) =>
            {
                if(approved == false){ return; }
                if(pathes == null || pathes.Length == 0){ return; }
                // Only the first selected path is imported.
                string path = pathes[0];
                if(string.IsNullOrEmpty(path)){ return; }

                // A failure while recording statistics is logged and does not stop the import that
                // follows.
                try
                {
                    var ext = Path.GetExtension(path);
                    var crud = new Dictionary<string, string> { { "type", ext } };
                    Statistics.AddStat(StatActionType.ImportNewSource, crud);
                }
                catch (Exception exc)
                {
                    Debug.LogException(exc);
                }
                ViewerMaster.instance.ActivateImport(path);
            };

            // The point-cloud patterns are always part of the combined entry; they get an entry of
            // their own only when GetTypes returns non-empty text.
            string pointCloudFilter = ralveto.Utils.PointCloud.GetFilterString();
            
            var pointFileTypes = ralveto.Utils.PointCloud.GetTypes();
            
            var filter = new Dictionary<string, string>
            {
                {"All import files", "*.ifc;*.fbx;*.obj;" + pointCloudFilter},
                {"FBX (*.fbx)", "*.fbx"},
                {"IFC (*.ifc)", "*.ifc"},
                {"OBJ (*.obj)", "*.obj"}
            };

            if (!string.IsNullOrEmpty(pointFileTypes)) { filter.Add("PointCloud (" + pointFileTypes + ")", pointCloudFilter); }

            NativeDialogs.OpenSelectFileDialog(result, filter, false);
        }
        #region Paths and File Names

        /// <summary>
        /// Adapt string to use as part of path. (remove invalid symbols)
        /// </summary>
        /// <param name="value">string value</param>
        /// <returns>adaptive string</returns>
        public static string AdaptForPath(string value)
        {
            // Valid input is returned unchanged; otherwise each character from
            // Path.GetInvalidPathChars is removed.
            if(IsValidPath(value) == true){ return value; }

            // A null value fails IsValidPath through its caught exception and then throws here, so
            // it ends as an empty string; any other regex failure is logged the same way.
            try
            {
                return ContainsABadCharacter.Replace(value, string.Empty);
            }
            catch (Exception exc)
            {
                DebugConsole.LogError("{0}", exc);
                return string.Empty;
            }
        }

        /// <summary>
        /// Adapt string to use as file name. (remove invalid symbols)
        /// </summary>
        /// <param name="value">string value</param>
        /// <param name="replace">string to replace all wrong symbols</param>
        /// <returns>adaptive string</returns>
        public static string AdaptForFileName(string value, string replace = null)
        {
            // When replace is given, each invalid file-name character becomes that text instead of
            // being removed, e.g. replace "_" turns "a/b" into "a_b".
            if(IsValidFileName(value) == true){ return value; }

            try
            {
                return ContainsABadFileNameCharacter.Replace(value, replace == null ? string.Empty : replace);
            }
            catch (Exception exc)
            {
                DebugConsole.LogError("{0}", exc);
                return string.Empty;
            }
        }
        private static Regex _containsABadFileNameCharacter;
        /// <summary>
        /// The regex is built on first use and reused. The invalid characters form one character
        /// class, so IsMatch finds any single bad character.
        /// </summary>
        private static Regex ContainsABadFileNameCharacter
        {
            get
            {
                if(_containsABadFileNameCharacter != null){ return _containsABadFileNameCharacter; }
                var badchar = Path.GetInvalidFileNameChars();
                // Regex.Escape is applied so that a backslash among the invalid characters is not
                // read as an escape in the pattern.
                _containsABadFileNameCharacter = new Regex("["+Regex.Escape(new string(badchar))+"]");
                return _containsABadFileNameCharacter;
            }
        }
        /// <summary>
        /// Valide string to use as file or folder name.
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>is valid</returns>
        public static bool IsValidFileName(string value)
        {
            try
            {
                // Any exception, such as one caused by a null value, counts as invalid.
                if(ContainsABadFileNameCharacter.IsMatch(value) == true){ return false; }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        private static Regex containsABadCharacter;
        private static Regex ContainsABadCharacter
        {
            get
            {
                if(containsABadCharacter != null){ return containsABadCharacter; }
                // Uses the same lazy pattern as the file-name regex, but built from
                // Path.GetInvalidPathChars, which leaves out '/', so "a/b" can pass here.
                containsABadCharacter = new Regex("["+Regex.Escape(new string(Path.GetInvalidPathChars()))+"]");
                return containsABadCharacter;
            }
        }
        /// <summary>
        /// Valide string to use as path.
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>is valid</returns>
        public static bool IsValidPath(string value)
        {
            try
            {
                if( ContainsABadCharacter.IsMatch(value) == true){ return false; }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GetPathWithoutName(this ralveto.Project.Document doc)
        {
            if (doc.path == null || doc.path.Count == 0)
            {
                return string.Empty;
            }
            string path = string.Empty;
            // The last path element is the document's own name (see Name), so the loop stops one
            // short and only the folders are combined; e.g. ["x/y", " B ", "doc"] gives
            // Path.Combine("x_y", "B").
            for (int i = 0; i < doc.path.Count - 1; i++)
            {
                string legalPath = doc.path[i];
                legalPath = ReplaceInvalidCharsInFileOrFolderName(legalPath);
                legalPath = legalPath.Trim();
                path = Path.Combine(path, legalPath);
            }
            return path;
        }

        public static string ReplaceInvalidCharsInFileOrFolderName(string fileOrFolderName)
        {
            // Each invalid file-name character becomes '_', whereas AdaptForFileName removes them
            // by default.
            string invalidName = fileOrFolderName;
            foreach (var badChar in Path.GetInvalidFileNameChars())
            {
                invalidName = invalidName.Replace(badChar.ToString(), "_");
            }
            return invalidName;
        }

        public static string Name(this ralveto.Project.Document doc)
        {
            // The name is the last path element; a missing or empty path gives an empty string.
            if(doc.path == null || doc.path.Count == 0){ return string.Empty; }
            return doc.path[doc.path.Count-1];
        }

        public static string GetIdForCache(ralveto.Project project, string filename, bool small)
        {
            // E.g. a project with id "bkt" and the file "a.png" gives "bkt_a.png_PreviewStream_"
            // when small, and "bkt_a.png_ImageStream_" otherwise.
            return Id(project) + '_' + filename + (small? "_PreviewStream_" : "_ImageStream_");
        }
        public static void CreateImage(ralveto.Project.IContent content, bool small, Action<Texture> setPreview)
        {
            // Nothing happens, and setPreview is not called, when either argument is null.
            if(content == null || setPreview == null) return;

            try
            {
                // Runs when the content request answers. A non-empty source is downloaded through
                // TextureCache, with point filtering for small images and trilinear otherwise; an
                // empty source reports null.
                Action<ResultInfo, string> downlad = (result, source) =>
                {
                    if(string.IsNullOrEmpty(source) == false)
                    {
                        RequestToDownloadImage(source, true, small ? FilterMode.Point : FilterMode.Trilinear, setPreview);
                    }
                    else
                    {
                        setPreview.Invoke(null);
                    }
                };
                RevisionControl.Prj4_RequestContent(content, small ?
                    ralveto.Project.ContentSubtype.FullscreenResolution :
                    ralveto.Project.ContentSubtype.ThumbnailResolution, downlad);
            }
            catch(Exception exc)
            {
                // A failure thrown before the request completes is logged and answered with null,
                // so the caller is not left waiting.
                Debug.LogException(exc);
                setPreview.Invoke(null);
            }
        }
        public static Texture CreateImage(ralveto.Project.IContent content, bool small)
        {
            if(content == null) return null;

            try
            {
                string path = content.LocalPath(small ?
                    ralveto.Project.ContentSubtype.FullscreenResolution :
                    ralveto.Project.ContentSubtype.ThumbnailResolution);
                // No local path means no image; the path also becomes part of the cache id.
                if(string.IsNullOrEmpty(path) == true) return null;
                string id = GetIdForCache(content.project, path, small);
                // Bytes are read and cached only on a miss; later calls reuse the entry by id.
                if(TextureCache.Contains(id) == false)
                {
                    using(var stream = content.GetStream(small ?
                        ralveto.Project.ContentSubtype.FullscreenResolution :
                        ralveto.Project.ContentSubtype.ThumbnailResolution))
                    {
                        if(stream == null)
                        {
                            Debug.LogWarning("stream is null, id: " + id + ", filename: "+path);
                            return null;
                        }
                        bool makeNoLongerReadable = true;
                        // The whole stream is read into one buffer sized by stream.Length, so the
                        // stream must report its length.
                        byte[] bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        // The image is cached with point filtering and marked no longer readable.
                        TextureCache.Add(id, bytes, FilterMode.Point, makeNoLongerReadable);
                    }
                }
                // Both a hit and a miss end by taking the texture through TextureCache.Use.
                return TextureCache.Use(id);
            }
            catch(Exception exc)
            {
                Debug.LogException(exc);
                return null;
            }
        }
        public static Texture CreatePreview(ralveto.Project.IContent content)
        {
            // Shorthand for the small variant of CreateImage.
            return ProjectHelper.CreateImage(content, true);
        }
        
        /// <summary>
        /// Request Texture from url.
        /// </summary>
        /// <param name="url">url</param>
        /// <param name="makeNoLongerReadable">make image no longer readable to save memory(if true you can't get image/data from image)</param>
        /// <param name="filterMode">filter mode for texture</param>
        /// <param name="answer">Action with texture and bytes array if success, otherwise Action with (null, null)</param>
        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture, byte[]> answer)
        {
            // The three overloads differ only in the answer delegate type, which selects the
            // matching TextureCache.Request overload and so what is delivered.
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }
        /// <summary>
        /// Request Texture from url.
        /// </summary>
        /// <param name="url">url</param>
        /// <param name="makeNoLongerReadable">make image no longer readable to save memory(if true you can't get image/data from image)</param>
        /// <param name="filterMode">filter mode for texture</param>
        /// <param name="answer">Action with texture if success, otherwise Action with null</param>
        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture> answer)
        {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }
        /// <summary>
        /// Request image bytes from url.
        /// </summary>
        /// <param name="url">url</param>
        /// <param name="makeNoLongerReadable">make image no longer readable to save memory(if true you can't get image/data from image)</param>
        /// <param name="filterMode">filter mode for texture</param>
        /// <param name="answer">Action with bytes array if success, otherwise Action with null</param>
        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<byte[]> answer)
        {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }
        public static string GetScreenShotTitle(this ralveto.Project project, string screenShotId)
        {
            try
            {
                ralveto.Project.MiscFileItem miscFileItem;
                // Looks the screenshot up among Static file items. Without a match, the id minus
                // its extension becomes the title; on an exception, the raw id is returned.
                project.getItemInfoByGuid(screenShotId, ralveto.Project.FileType.Static, out miscFileItem);
                return miscFileItem != null ? miscFileItem.title : Path.GetFileNameWithoutExtension(screenShotId);
            }
            catch (Exception exc)
            {
                DebugConsole.LogError("{0}", exc);
                return screenShotId;
            }
        }
        #endregion

        #region Project's Id
        /// <summary>
        /// Check the given Id matches the Id of the project.
        /// </summary>
        /// <param name="projectId">Id of the project</param>
        /// <returns>matches</returns>
        public static bool Match(this ralveto.Project project, string projectId, bool doesCheckIdBeforeDetaching = false)
        {
            if(project == null || string.IsNullOrEmpty(projectId)) return false;
            projectId = ToACanonicalForm(projectId);
            string id1 = project.Id();
            string id2 = project.ProjectPath;
            string idBeforeDetaching = project.IsLocal ? project.Params.bucketNameBeforeDetaching : string.Empty;
            // Comparison ignores case. A match on the project's Id, its ProjectPath or, when
            // requested for a local project, the bucket name it had before detaching is enough.
            return string.Compare(id1, projectId, true) == 0 || 
                    string.Compare(id2, projectId, true) == 0 || 
                    (doesCheckIdBeforeDetaching && string.Compare(idBeforeDetaching, projectId, true) == 0);
        }
        public static amazon.lib.ResultInfo GetProjectAcess(this ralveto.Project project, out ProjectAccess access)
        {
            // Access starts as Denied, so a null project returns Ok while still Denied; a local
            // project gets Administrator without a remote call.
            access = ProjectAccess.Denied;
            if(project == null)
            {
                return amazon.lib.ResultInfo.Ok;
            }
            else if(project.IsLocal)
            {
                access = ProjectAccess.Administrator;
                return amazon.lib.ResultInfo.Ok;
            }
            BelbevikProjectInfo info = null;
            // Cloud projects ask RevisionControl. Access stays Denied if no info comes back, and
            // the call's own result is returned either way.
            var result = amazon.lib.RevisionControl.GetProjectInfo(project.GetProjectReference(), out info);
            if(info != null)
            {
                access = info.accessLevel;
            }
            return result;
        }

        public static string Id(this ralveto.Project project)
        {
            if(project == null) return string.Empty;
            // Local projects are identified by their path, others by their bucket name; this value
            // also prefixes the cache ids.
            if(project.IsLocal) return project.ProjectPath;
            return project.Params.bucketName;
        }

        public static string LastVideoPreviewId
        {
            get
            {
                ralveto.Project project = LoadedProject.Instance;
                if(project == null) return string.Empty;
                try
                {
                    // The preview id is the UUID of the last track. No tracks gives an empty
                    // string, and any exception is logged and also gives an empty string.
                    var tracks = project.GetTracks();
                    if(tracks.Count > 0)
                    {
                        return tracks[tracks.Count - 1].UUID;
                    }
                    return string.Empty;
                }
                catch (Exception exc)
                {
                    Debug.LogException(exc);
                    return string.Empty;
                }
            }
        }
        public static Texture LastVideoPreview
        {
            get
            {
                try
                {
                    string id = LastVideoPreviewId;
                    if(string.IsNullOrEmpty(id)) return null;
                    ralveto.Project project = LoadedProject.Instance;
                    if(project == null) return null;
                    ralveto.Project.Track track = project.Prj4_GetTrack(id);
                    if(track == null || track.Body == null) return null;
                    Action<Texture> set = texture =>
                    {
                        LastVideoPreviewInternal = texture;
                    };
                    // CreateImage may answer later, so the getter returns what
                    // LastVideoPreviewInternal holds now. That can be the texture from an earlier
                    // call until the callback arrives.
                    ProjectHelper.CreateImage(track.Body, true, set);
                    return LastVideoPreviewInternal;
                }
                catch (Exception exc)
                {
                    Debug.LogException(exc);
                    return null;
                }
            }
        }
        private static Texture _lastVideoPreview;
        private static Texture LastVideoPreviewInternal
        {
            get { return _lastVideoPreview; }
            set
            {
                // Setting the same texture again raises no event; any change, including to null,
                // notifies subscribers.
                if(_lastVideoPreview == value){ return; }
                _lastVideoPreview = value;
                if(OnLastPreviewWasChanged != null)
                {
                    OnLastPreviewWasChanged.Invoke(_lastVideoPreview);
                }
            }
        }
        public static event Action<Texture> OnLastPreviewWasChanged;
        #endregion

        #region URIs
        public static string Uri(this ralveto.ProjectReference reference)
        {
            if(reference == null) return string.Empty;
            if(Web.LastConnected && reference.IsCloudProject())
            {
                return reference.BucketName;
            }
            return ToUri(reference.FilePath);
        }

        /// <summary>
        /// Return true if the given URI links to data from the cloud service.
        /// </summary>
        /// <param name="uri">The uri for checking.</param>
        public static bool UriToTheCloud(string uri)
        {
            // True means no http, https or file scheme was found anywhere in the string, since the
            // pattern is not anchored.
            return Regex.Match(uri, @"(http|https|file):(\\|/)*", RegexOptions.None).Success == false;
        }
        public static bool UriToTheWebSolidProject(string uri)
        {
            return Regex.Match(uri, @"(http|https):(\\|/)*", RegexOptions.None).Success == false;
        }
        public static bool IsUri(string path)
        {
            return Regex.Match(path, @"(http|https|file):(\\|/)*", RegexOptions.None).Success;
        }
        public static string ToUri(string path)
        {
            if(IsUri(path)){ return path; }
            return string.Format("file://{0}", path);
        }
        public static string ToACanonicalForm(string uri)
        {
            return Regex.Replace(uri, @"file://", string.Empty);
        }
        #endregion

        #region Debug on writing
        public static string ToString2(this amazon.lib.RevisionControl.ProjectItem project)
        {
            if(project == null) { return "null"; }
            // Multi-line dump for logs; Reference is dereferenced without a check, so it must be
            // set.
            return string.Format("project Id: {0}\n Title: {1}\n FilePath: {2}\n IsCloud: {3}\n HasCache: {4}\n SmallPreviewLink: {5}",
                                 project.Id, project.Title, project.Reference.FilePath, project.IsCloud, project.HasCache, project.SmallPreviewLink);
        }
        #endregion
        /// <summary>
        /// Synchronize the loaded project.
        /// </summary>
        public static void SyncLoadedProject()
        {
           Singleton<ProjectOpener>.Instance.SyncLoadedProject();
        }

        /// <summary>
        /// Download all project cache included preview.
        /// </summary>
        /// <param name="reference">Project reference.</param>
        /// <param name="title">Project title.</param>
        public static void LoadFullCache(ralveto.ProjectReference reference, string title)
        {
            // A null reference does nothing; otherwise the statistic is recorded before the
            // project is opened through ProjectOpener with its third argument set to true.
            if(reference == null) return;

            Statistics.AddStat(StatActionType.DownloadFullCloudProject);

            var context = new CommonSkipContext();
            Singleton<ProjectOpener>.Instance.Open(title, reference, true, context);
        }
    }
}
