using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The panel of the viewport section steps (placing the cut, positioning it, editing its upper and
/// lower bounds): done/cancel/reset buttons and the bounds texts, each step showing its own group.
/// </summary>
public class SectionCutViewportUI : MonoBehaviour
{
    public enum Mode
    {
        HIDDEN,
        VIEWPORT_INIT,
        VIEWPORT_POSITION,
        VIEWPORT_BOUNDS,
    }

    [SerializeField] public Button done;
    [SerializeField] public Button cancel;
    [SerializeField] public Button reset;
    [SerializeField] public Text boundsUpperText;
    [SerializeField] public Text boundsLowerText;
    [SerializeField] GameObject initGroup;
    [SerializeField] GameObject positionGroup;
    [SerializeField] GameObject boundsGroup;

    public Mode State { get; private set; }

    public void SetState(Mode mode)
    {
        State = mode;
        gameObject.SetActive(mode != Mode.HIDDEN);
        if (initGroup != null) initGroup.SetActive(mode == Mode.VIEWPORT_INIT);
        if (positionGroup != null) positionGroup.SetActive(mode == Mode.VIEWPORT_POSITION);
        if (boundsGroup != null) boundsGroup.SetActive(mode == Mode.VIEWPORT_BOUNDS);
        // Reset undoes a positioned cut; it has nothing to undo while placing it.
        if (reset != null) reset.gameObject.SetActive(mode == Mode.VIEWPORT_POSITION || mode == Mode.VIEWPORT_BOUNDS);
    }
}
