/*
 * Abstract single-select toggle list that works as a dropdown. Expanded switches the list builder
 * on and off, picking an item collapses it, and LateUpdate collapses it shortly after a mouse
 * press outside clickArea while it is open. Turning Interactable off also collapses an open list.
 */
using aux;
using UnityEngine;

public abstract class OneSelectToggleDropdown<DATA>
    : OneSelectToggleList5<DATA> where DATA : class, IGotName
{
    [Header("Dropdown")]
    [SerializeField] private RectTransform clickArea;

    #region public properties

    bool _expanded = false;

    public virtual bool Expanded
    {
        get { return _expanded; }
        set
        {
            // Returns early when the value is unchanged, so listBuilder is only toggled on a real
            // change.
            if (_expanded == value)
                return;

            _expanded = value;
            listBuilder.IsActive = value;
        }
    }

    public virtual bool Interactable
    {
        // Only a false value acts here: it collapses an open list. True leaves the state as it is.
        set
        {
            if (!value && _expanded)
            {
                Expanded = false;
            }
        }
    }

    #endregion

    #region button handlers

    protected override void Item_OnClick(ToggleViewModel5<DATA> model)
    {
        base.Item_OnClick(model);
        Expanded = false;
    }

    #endregion

    #region outside click auto closing

    void LateUpdate()
    {
        if (IsExternalClick)
            StartCoroutine(FoldWithDelay());
    }

    bool IsExternalClick
    {
        get
        {
            if (!_expanded) return false;
            // Only a left or right mouse press this frame can count as an external click.
            if (!(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) || Input.GetMouseButtonDown(2)) return false;
            // A press inside clickArea, which includes the toggle control, is left to that
            // control's own handler.
            if (RectTransformUtility.RectangleContainsScreenPoint(clickArea, Input.mousePosition)) return false;

            return true;
        }
    }

    System.Collections.IEnumerator FoldWithDelay()
    {
        // The list collapses 0.1 s after the outside press rather than in the same frame.
        yield return new WaitForSeconds(0.1f);
        Expanded = false;
    }

    #endregion
}
