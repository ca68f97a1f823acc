using ui5;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The section plane panel: new/clear buttons and the link-to-sheet toggle.</summary>
public class SectionPlaneUI : MonoBehaviour
{
    [SerializeField] public GameObject content;
    [SerializeField] public Button newButton;
    [SerializeField] public Button clearButton;
    [SerializeField] public ButtonToggle5 linkSheet;
}
