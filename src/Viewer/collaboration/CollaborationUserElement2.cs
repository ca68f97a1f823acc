using amazon.lib.Notifier;
using iGUI;
using UnityEngine;

namespace collaboration
{
    /// <summary>
    /// A row of the list of users in the project room (searched by WatchersFilterRequest): the user's
    /// name and whether the user leads the camera share.
    /// </summary>
    public class CollaborationUserElement2 : MonoBehaviour
    {
        [SerializeField] private iGUIElement container;
        [SerializeField] private iGUILabel nameLabel;
        [SerializeField] private iGUIElement masterMark;

        public NetworkUser person { get; private set; }

        public void Refresh(NetworkUser user)
        {
            person = user;
            if (nameLabel != null)
                nameLabel.label.text = user == null ? string.Empty : (user.FirstName + " " + user.LastName).Trim();
            if (masterMark != null)
                masterMark.setEnabled(user != null && user.CameraShare_State == NetworkUser.CameraShareState.ShareMaster);
        }

        public bool Visible
        {
            get { return container != null && container.enabled; }
            set { if (container != null) container.setEnabled(value); }
        }
    }
}
