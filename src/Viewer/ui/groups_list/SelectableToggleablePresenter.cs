/*
 * Adds a passive selection highlight to a toggleable presenter; Select stores the state and calls
 * RefreshView, which subclasses override to draw it.
 */
using UnityEngine;
using ui6;

namespace ui.groups_list
{
    public abstract class SelectableToggleablePresenter<VIEW, DATA> : ToggleablePresenter<VIEW, DATA>, ISelectable
        where VIEW: class, IClickable, IViewPrefab
    {
        public SelectableToggleablePresenter(DATA data, VIEW prefab, float height) : base (data, prefab, height)
        {

        }

        public bool IsSelected { get; private set; }
        
        public void Select(bool state)
        {
            IsSelected = state;
            RefreshView();
        }
    }
}
