using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The section box panel: new/clear buttons and one toggle per box edit mode (move one face, move,
/// scale, rotate); a mode toggle raises OnModeClicked, SetMode shows the box's current mode.
/// </summary>
public class SectionBoxUI : MonoBehaviour
{
    [SerializeField] public GameObject content;
    [SerializeField] public Button newButton;
    [SerializeField] public Button clearButton;
    [SerializeField] ButtonToggle5 moveOneFaceToggle;
    [SerializeField] ButtonToggle5 moveToggle;
    [SerializeField] ButtonToggle5 scaleToggle;
    [SerializeField] ButtonToggle5 rotateToggle;

    public event Action<SectionBoxModel.Mode> OnModeClicked;

    void Awake()
    {
        Bind(moveOneFaceToggle, SectionBoxModel.Mode.MOVE_ONE_FACE);
        Bind(moveToggle, SectionBoxModel.Mode.MOVE);
        Bind(scaleToggle, SectionBoxModel.Mode.SCALE);
        Bind(rotateToggle, SectionBoxModel.Mode.ROTATE);
    }

    void Bind(ButtonToggle5 toggle, SectionBoxModel.Mode mode)
    {
        if (toggle != null)
        {
            toggle.clickCallback += () => OnModeClicked?.Invoke(mode);
        }
    }

    public void SetMode(SectionBoxModel.Mode mode)
    {
        SetToggle(moveOneFaceToggle, mode == SectionBoxModel.Mode.MOVE_ONE_FACE);
        SetToggle(moveToggle, mode == SectionBoxModel.Mode.MOVE);
        SetToggle(scaleToggle, mode == SectionBoxModel.Mode.SCALE);
        SetToggle(rotateToggle, mode == SectionBoxModel.Mode.ROTATE);
    }

    static void SetToggle(ButtonToggle5 toggle, bool on)
    {
        if (toggle != null)
        {
            toggle.SetState(on);
        }
    }
}
