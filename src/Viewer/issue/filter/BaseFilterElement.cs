/*
 * Wraps one entry of a filter list whose on-screen view is created and released on demand, while
 * its data and toggle state persist when no view exists. RefreshFromData and Toggle update the
 * stored state and push it to the view only if one exists. Create spawns the view under a parent,
 * wires its click events to this element's Clicked and ShiftClicked, and replays the stored data
 * and toggle state. Release unwires and recycles the view. Data must therefore be set through
 * RefreshFromData before Create is called.
 */
using System;
using ui6;
using UnityEngine;

namespace issue.filter {

  public abstract class BaseFilterElement<SPECIFIC_DATA, VIEW> : IFilterElement, IHasToggleState, UnityEngine.EventSystems.UIHelper.IExist where VIEW : BaseElementView<SPECIFIC_DATA> {
    protected abstract VIEW GetPrefab();

    public float height { get { return GetPrefab().height; } }
    /// <summary>
    /// The cast to UnityEngine.Object uses Unity's overloaded null check, so a view whose object
    /// has been destroyed also counts as absent.
    /// </summary>
    public bool IsViewExist { get { return (UnityEngine.Object)View != null; } }
    public bool IsToggled { get; private set; }
    public bool isFiltered { get; set; }
    public bool isExist { get; set; }
    public VIEW View { get; private set; }
    public ListFilterData<SPECIFIC_DATA> Data { get; private set; }

    public event Action Clicked;
    public event Action ShiftClicked;

    protected FilterElementPrefabs prefabs;

    public void Init(FilterElementPrefabs prefabs) {
      this.prefabs = prefabs;
    }

    public void RefreshFromData(ListFilterData<SPECIFIC_DATA> data) {
      Data = data;
      Toggle(data.isSelected);

      if (IsViewExist) {
        View.RefreshFromData(Data.specificData);
      }
    }

    public abstract bool PassFilter(string searchString);

    private void HandleViewClick() {
      if (Clicked != null) {
        Clicked();
      }
    }

    private void HandleViewShiftClick() {
      if (ShiftClicked != null) {
        ShiftClicked();
      }
    }

    public void Toggle(bool on) {
      // Returning early when the state is unchanged skips redundant SetToggled calls on the view.
      if (on != IsToggled) {
        IsToggled = on;
        if (IsViewExist) {
          View.SetToggled(IsToggled);
        }
      }
    }

    public void Create(Transform parent) {
      if (IsViewExist == false) {
        View = GetPrefab().GAME_OBJ.Spawn(parent).GetComponent<VIEW>();
        View.Clicked += HandleViewClick;
        View.ShiftClicked += HandleViewShiftClick;
        View.RefreshFromData(Data.specificData);
        View.SetToggled(IsToggled);
      }
    }

    public void Release() {
      if (IsViewExist) {
        View.Clicked -= HandleViewClick;
        View.ShiftClicked -= HandleViewShiftClick;
        View.BeforeRelease();
        View.CallRecycle();
        View = null;
      }
    }

    /// <summary>
    /// Unlike the other view calls, this one has no existence check, so Create must have run first.
    /// </summary>
    public void SetPosition(float x, float y) {
      View.SetPosition(x, y);
    }
  }
}
