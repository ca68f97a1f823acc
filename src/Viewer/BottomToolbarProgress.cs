/*
 * Unity component reached through a singleton accessor that lets other code show or hide the rooms
 * and camera-share progress containers, and that initializes the issues upload slider once in
 * Awake.
 */
using messagesqueue.message;
using UnityEngine;
using iGUI;

public class BottomToolbarProgress : MonoBehaviour
{
    public static BottomToolbarProgress Instance { get { return aux.Singleton<BottomToolbarProgress>.Instance; } }
    [SerializeField]
    iGUIElement roomsProgressContainer;

    [SerializeField]
    iGUIElement cameraShareProgressContainer;

    [SerializeField]
    IssuesSyncSlider issuesUploadSlider;

	[SerializeField]
	messagesqueue.MessagesNotifier messagesNotifier;

	void Awake()
    {
        issuesUploadSlider.Init();
    }

    public void ToggleRoomsProgress(bool visible)
    {
        roomsProgressContainer.setEnabled(visible);
    }

    public void ToggleCameraShareProgress(bool visible)
    {
        cameraShareProgressContainer.setEnabled(visible);
    }
}
