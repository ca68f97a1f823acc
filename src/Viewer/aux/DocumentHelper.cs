/*
 * Static helpers around project documents and sheets. They copy a file into ZENROVEXTmp under a
 * free name and open it with the shell, read and write a document's description entry, and compose
 * display names from the path name, description and revision. They also pick unused names for
 * lists or for files on disk, and create a viewpoint either through the visible viewpoints panel
 * or directly through the manager with a notification. Descriptions are stored as key/value
 * entries under the single key held in descKey, so SetDescription and GetDescription(Document)
 * must agree on it.
 */
using ralveto;
using amazon.lib;
using vim;
using documents;
using notifications;
using UnityEngine;
using System.Text;
using System.Diagnostics;
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using aux;
using ui5;
using ui5.image_snipping_tool;
using DorviLin;

namespace aux
{
    public static class DocumentHelper
    {
        /// <summary>
        /// Copy the file into the temporary folder and open it.
        /// </summary>
        /// <param name="path">The path of the source file</param>
        /// <param name="filename">The name of the file inside the temporary folder</param>
        /// <param name="mimeType">The mime type of the file (can be NULL)</param>
        public static void TryOpenFileViaZENROVEXTmp(string path, string filename, string mimeType)
        {
            ZENROVEXTmp.Clean();

            // At most 20 names are tried: the given one, then "name 1" through "name 19". If
            // Insert rejects all of them, nothing is opened and nothing is reported.
            var attempt = 20;
            if(string.IsNullOrEmpty(filename))
            {
                filename = "temp";
            }
            var name = filename;
            var newName = filename;
            // looking for an empty slot for the file
            for(var suffix = 0; suffix < attempt; suffix++)
            {
                // A non-empty result from Insert is taken as the full path of the stored copy; an
                // empty or null result means this name was not usable, and the next suffix is
                // tried.
                var fullName = ZENROVEXTmp.Insert(path, newName);
                if(string.IsNullOrEmpty(fullName) == false)
                {
                    DocumentHelper.Preview(fullName, mimeType);
                    return;
                }

                // The suffix goes between the base name and the extension, so "plan.pdf" becomes
                // "plan 1.pdf", then "plan 2.pdf". It is built from the original name each time,
                // not from the previous attempt.
                newName = string.Format("{0} {1}{2}", Path.GetFileNameWithoutExtension(name) ?? "", (suffix+1).ToString(), Path.GetExtension(name) ?? "");
            }
        }

        public static void Preview(string documentFullFileName, string mimeType = null)
        {
            if(string.IsNullOrEmpty(documentFullFileName))
            {
                return;
            }

            // Any failure to start the process is logged and swallowed, so callers never see an
            // error.
            try
            {
                // The file path is passed as the argument to explorer.exe, which opens it with
                // whatever application the shell associates with it.
                Process.Start("explorer.exe", documentFullFileName);
            }
            catch(Exception exc)
            {
                Log.Write("{0}", exc.ToString());
            }
        }

        public static void SetDescription(this ralveto.Project.Document doc, string desc)
        {
            // desc and its descriptions list are created on demand, so the lookup below never sees
            // null.
            if(doc.desc == null) doc.desc = new vim.ObjectDescripData();
            if(doc.desc.descriptions == null) doc.desc.descriptions = new List<EntryStringString>();
            
            // Only the first entry with key descKey is updated; if none exists, one is appended,
            // so repeated calls do not add duplicates.
            int index = doc.desc.descriptions.FindIndex(d => d.key == descKey);
            if(index >= 0)
            {
                doc.desc.descriptions[index].value = desc;
            }
            else
            {
                var item = new EntryStringString();
                item.key = descKey;
                item.value = desc;
                doc.desc.descriptions.Add(item);
            }
  
            // The document is saved only when IsChanged returns true.
            if(doc.IsChanged())
            {
                doc.SaveChanges();
            }
        }

        public static string GetDescription(this ralveto.Project.Sheet sheet, string key)
        {
            // Each missing case (null sheet, no description dictionary, absent key) yields an
            // empty string rather than null.
            if (sheet == null) { return string.Empty; }

            Dictionary<string, string> descriptions = sheet.GetDescriptions();
            if (descriptions == null) { return string.Empty; }

            var title = string.Empty;
            if (!descriptions.TryGetValue(key, out title))
            {
                return string.Empty;
            }
            return title;
        }

        public static string GetSourceFileName(this ralveto.Project.Sheet sheet)
        {
            // The null-conditional chain gives an empty string when either the sheet or its inner
            // sheet is null.
            return sheet?.sheet?.owningSourceId ?? string.Empty;
        }

        public static string GetInternalId(this ralveto.Project.Sheet sheet)
        {
            return sheet?.sheet?.guid ?? string.Empty;
        }

        public static string GetFullName(this ralveto.Project.Document doc)
        {
            // Example: the name "A-101" with the description "Ground floor" gives "A-101 - Ground
            // floor"; with no description, the name alone is returned.
            string title = ProjectHelper.Name(doc);
            string desc = GetDescription(doc);
            if (!string.IsNullOrEmpty(desc))
            {
                title += " - " + desc;
            }
            return title;
        }

        public static string GetFullNameWithRevision(this ralveto.Project.Sheet sheet)
        {
            // GetFullName reads the path without a null check, so sheet itself must not be null
            // here, even though its inner sheet may be.
            string title = GetFullName(sheet);
            if(sheet.sheet == null)
            {
                return title;
            }

            string revision = sheet.sheet.GetRevision();
            if (!string.IsNullOrEmpty(revision))
            {
                // The revision is appended in brackets, e.g. "A-101 - Ground floor [C]".
                title = string.Format("{0} [{1}]", title, revision);
            }
            return title;
        }
        
        public static string GetDescription(this ralveto.Project.Document doc)
        {   
            // Unlike SetDescription, this creates nothing; a null desc gives an empty string.
            if(doc.desc == null) return string.Empty;
            int index = doc.desc.descriptions.FindIndex(d => d.key == descKey);
            if(index >= 0){ return doc.desc.descriptions[index].value; }
            return string.Empty;
        }
        public static string GenerateNewName(string name, List<string> existingNames)
        {
            StringBuilder title = new StringBuilder(name);

            int iCopy = 0;
            // IsSameString decides what counts as a clash. Each clash rebuilds the title from the
            // original name with the next counter, so "View" checked against {"View", "View 1"}
            // yields "View 2".
            while (existingNames.Exists(n => title.IsSameString(n)))
            {
                title.Remove(0, title.Length).AppendFormat("{0} {1}", name, ++iCopy);
            }
            return title.ToString();
        }

        public static string GenerateNewNameForFile(string name)
        {
            string outName = name;
            int iCopy = 0;

            // Only the last extension is split off, so "a.tar.gz" becomes "a.tar 1.gz".
            string extension = Path.GetExtension(name);
            string nameWithoutExtension = string.IsNullOrEmpty(extension)
                ? name
                : name.Substring(0, name.Length - extension.Length);

            // The loop runs until a name not present on disk is found; relative names are checked
            // against the current directory.
            while (File.Exists(outName.ToString()) == true)
            {
                outName = string.Format("{0} {1}{2}", nameWithoutExtension, ++iCopy, extension);
            }
            return outName;
        }

        private static string descKey = "descriptionTitle";

        /// <summary>
        /// Creates a new viewpoint in Viewpoints catalog
        /// </summary>
        /// <returns>Document node for a viewpoint if viewpoint was added; 
        ///          Otherwise returns null</returns>
        public static DocumentNode CreateNewViewpoint()
        {
            // Returns null when Scene.vimRoot is not set, before either branch touches the
            // viewpoints manager.
            if(Scene.vimRoot == null) { return null; }

            DocumentNode createdViewpoint = null;

            if(ViewpointsTreePanel.Instance.IsVisible)
            {
                var viewpointsController = ViewpointsTreePanel.Instance.Controller;

                createdViewpoint = viewpointsController.CreateNewViewpoint();
                if(createdViewpoint == null) { return null; }

                // The new node counts as hidden when the panel's filter excludes it, or when a
                // search is active and the node is not among the results. Because && binds tighter
                // than ||, the search test forms a single term.
                bool isNodeFilteredOut =
                    viewpointsController.IsNodeFiltered(createdViewpoint) ||
                    viewpointsController.IsSearchActive && !viewpointsController.DoesNodePresentInSearchResult(createdViewpoint);

                // Resetting the scene-change type filter to None and clearing the search makes the
                // new viewpoint visible in the panel.
                if(isNodeFilteredOut)
                {
                    Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter = SceneChangeTypeEnum.None;
                    viewpointsController.ResetSearch();
                }

                return createdViewpoint;
            }
            else
            {
                var viewpointsManager = Scene.vimRoot.ViewpointsManager;

                var viewpointsCatalogNode = viewpointsManager.Root as ViewpointCatalogNode;
                // The viewpoint is appended at the end of the root catalog, using its child count
                // as the index. If the root is not a ViewpointCatalogNode, null and index 0 are
                // passed instead.
                createdViewpoint = viewpointsManager.CreateNewViewpoint(viewpointsCatalogNode, viewpointsCatalogNode != null ? viewpointsCatalogNode.ChildrenCount : 0);
                if(createdViewpoint == null) { return null; }

                // With the panel hidden, the user learns of the new viewpoint through a
                // notification instead.
                NotificationModel notification = Singleton<NotificationBuilder>.Instance.BuildNewViewPointNotification(createdViewpoint);
                Singleton<NotificationViewer>.Instance.AddNotification(notification);

                return createdViewpoint;
            }
        }
    }
}
