/*
 * Holds the state of one Box folder row: the linked shortcut, which supplies Id and Title, plus
 * settable flags for loading and disconnectability and an optional ResultInfo error, all of which
 * BoxListSubviewElement reads in Refresh.
 */
using UnityEngine;
using UnityEngine.UI;
using vim;

namespace integration.box {
    /// <summary>
    /// Info about ProjectBox node for box folder.
    /// </summary>
    public class BoxListSubviewElementModel {
        public ProjectExternalLinks.Shortcut Shortcut { get; private set; }
        public bool IsDisconnectable { get; set; } = false;
        public bool IsLoading { get; set; } = false;
        public amazon.lib.ResultInfo? ErrorResult { get; set; } = null;
        public string Id => Shortcut.path_id;
        public string Title => Shortcut.name;

        public BoxListSubviewElementModel(ProjectExternalLinks.Shortcut shortcut) {
            Shortcut = shortcut;
        }
    }
}
