/*
 * Holds references to the container, icon image and text label of a room marker.
 */
using UnityEngine;
using UnityEngine.UI;

public class SceneRoom5 : MonoBehaviour
{
    public RectTransform container;
    public Image icon;
    public Text label;
}
