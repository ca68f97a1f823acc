/*
 * An empty MonoBehaviour: adding it to a GameObject adds no behaviour.
 */
using UnityEngine;
using iGUI;

public class AttachScreenshotWindow : MonoBehaviour 
{
    
}
