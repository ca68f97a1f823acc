using System;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// A folder field: the path shown in a label and a browse button that opens the system's folder
    /// dialog at the current path. Choosing another folder sets Path and raises OnPathWasChanged;
    /// PathSilent shows a path without raising it.
    /// </summary>
    public class BrowseFolderController : MonoBehaviour
    {
        [SerializeField] private Element pathLabel = null;
        [SerializeField] private Element browseButton = null;

        private string path = string.Empty;

        public event Action OnPathWasChanged;

        public string Path
        {
            get { return path; }
            set
            {
                value = value ?? string.Empty;
                if (path == value)
                    return;
                PathSilent = value;
                if (OnPathWasChanged != null)
                    OnPathWasChanged();
            }
        }

        public string PathSilent
        {
            set
            {
                path = value ?? string.Empty;
                if (pathLabel != null)
                    pathLabel.Title = path;
            }
        }

        private void Awake()
        {
            if (browseButton != null)
                browseButton.clickCallback += Browse;
        }

        private void Browse()
        {
            NativeDialogs.ShowSelectFolderDialog(path, (ok, folder) =>
            {
                if (ok && !string.IsNullOrEmpty(folder))
                    Path = folder;
            });
        }
    }
}
