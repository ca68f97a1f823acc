using amazon.lib.Notifier;
using aux;
using UnityEngine;

namespace collaboration
{
    /// <summary>
    /// Who is who in the project's room for collaboration: the local user leads when it is the
    /// camera-share master; an "editor user" is the user's own CAD host session in the room (same
    /// account, not this viewer), which lists and counts leave out.
    /// </summary>
    public class CollaborationManager : MonoBehaviour
    {
        static NetworkClient Client
        {
            get
            {
                var control = Singleton<NetworkControl>.Instance;
                return control != null ? control.Client : null;
            }
        }

        public static bool LocalUserIsAdmin
        {
            get
            {
                var client = Client;
                return client != null && client.LocalUser != null
                       && client.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master;
            }
        }

        public bool IsEditorUser(NetworkUser user)
        {
            var client = Client;
            if (user == null || user.IsLocal || client == null || client.LocalUser == null)
            {
                return false;
            }
            return !string.IsNullOrEmpty(user.UserId) && user.UserId == client.LocalUser.UserId;
        }
    }
}
