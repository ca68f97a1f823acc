using UnityEngine;

/// <summary>
/// Holds the iGUI elements of one room entry for the iGUI room list.
/// </summary>
public class SceneRoom : MonoBehaviour
{
    // include all gui elements to it only switch visibility
    // disable script for best performance
    public iGUI.iGUIElement container;

    // set up rectangle on it for getting screenshot
    public iGUI.iGUIPanel icon;
    public iGUI.iGUILabel label;
}
