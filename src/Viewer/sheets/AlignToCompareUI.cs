using UnityEngine;

/// <summary>
/// The panel of the sheet align mode: arrows that move the compare sheet, zoom buttons, Done and Reset.
/// </summary>
public class AlignToCompareUI : MonoBehaviour
{
    [SerializeField] public iGUI.iGUIElement container;
    [SerializeField] public GUIGesturesHandler guiBlockers;

    [SerializeField] public ContiniousButton arrowUp;
    [SerializeField] public ContiniousButton arrowDown;
    [SerializeField] public ContiniousButton arrowLeft;
    [SerializeField] public ContiniousButton arrowRight;

    [SerializeField] public ui.common.Element zoomIn;
    [SerializeField] public ui.common.Element zoomOut;
    [SerializeField] public ui.common.Element zoomFit;
    [SerializeField] public ui.common.Element done;
    [SerializeField] public ui.common.Element reset;
}
