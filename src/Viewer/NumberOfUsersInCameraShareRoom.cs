/*
 * Tracks how many other users share the current room and broadcasts the number through
 * UserCountChanged. Join, leave and state-sync events each trigger a recount through UserCount,
 * and a lost connection broadcasts zero.
 */
using System;
using amazon.lib.Notifier;
using aux;
using collaboration;
using UnityEngine;

public class NumberOfUsersInCameraShareRoom : MonoBehaviour
{
     public Action<int> UserCountChanged = (a) => { };
    
    public int UserCount
    {
        get
        {
            int userCount = 0;
            
            EvvirelRoom currentRoom = Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom;

            if (currentRoom == null)
            {
                return userCount;
            }
            
            // Skips null entries, the local user and editor users, so a room holding the local
            // user, one editor and two others counts 2.
            foreach (var pair in currentRoom.Users)
            {
                if (pair.Value == null || pair.Value.IsLocal || Singleton<CollaborationManager>.Instance.IsEditorUser(pair.Value))
                    continue;

                userCount++;
            }

            return userCount;
        }
    }

    void Awake()
    {
        Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += OnUserCountChanged;
        Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += OnUserCountChanged;
        Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += OnUserCountChanged;
        amazon.lib.Web.OnConnectionLost += ConnectionLost;
    }

    void Start()
    {

    }

    private void OnUserCountChanged()
    {
        UserCountChanged(UserCount);
    }

    /// <summary>
    /// Overload matching the events that pass a user; the user is ignored and the whole room is
    /// recounted.
    /// </summary>
    private void OnUserCountChanged(NetworkUser user)
    {
        UserCountChanged(UserCount);
    }

    private void ConnectionLost()
    {
        UserCountChanged(0);
    }
}
