using iGUI;
using UnityEngine;

/// <summary>
/// The camera-share leader's panel: shows how many users follow the leader's camera (or, while
/// any are pending, how many ask to take it over).
/// </summary>
public class iGUICollaborationAdminPanelWindow : MonoBehaviour
{
    [SerializeField]
    iGUILabel followersCountLabel;

    public int FollowersCount { get; private set; }

    public void UpdateFollowersCount(int count)
    {
        FollowersCount = count;
        if (followersCountLabel != null)
        {
            followersCountLabel.label.text = count.ToString();
        }
    }
}
