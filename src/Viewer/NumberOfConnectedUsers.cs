/*
 * Keeps the admin panel's follower count current. Awake subscribes to user join, leave, state sync
 * and camera-share swap events, and each one recomputes the count from the local user's network
 * state. Only an admin local user pushes a value to iGUICollaborationAdminPanelWindow.
 */
using amazon.lib.Notifier;
using aux;
using collaboration;
using UnityEngine;

public class NumberOfConnectedUsers : MonoBehaviour
{
    void Awake()
    {
        Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += UpdateFollowersCount;
        Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += (user) => { UpdateFollowersCount(); };
        Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += (user) => { UpdateFollowersCount(); };
        Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap += (user) => { UpdateFollowersCount(); };
        Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel += (user) => { UpdateFollowersCount(); };
        Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerSwap_Ok += (user) => { UpdateFollowersCount(); };
        Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerSwap_Cancel += (user) => { UpdateFollowersCount(); };
        Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += (state) => { UpdateFollowersCount(); };
    }

    private void UpdateFollowersCount()
    {
        if (CollaborationManager.LocalUserIsAdmin)
        {
            // Pending swap requests take priority: with 2 requests and 5 slaves the panel shows 2,
            // and with 0 requests it shows the 5 slaves.
            int followersCount = CollaborationManager.LocalUserIsAdmin &&
                          Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SwapRequests > 0
                    ? Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SwapRequests
                    : Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Slaves;

            Singleton<iGUICollaborationAdminPanelWindow>.Instance.UpdateFollowersCount(followersCount);
        }
    }
}
