/*
 * Drives a drop-down built from an Area, an expand button and a RadioGroup of items. Clicking the
 * button flips Expanded after a 0.2 s coroutine delay, and choosing an item or pressing outside
 * collapses it. Each change only sets a refresh flag. LateUpdate then runs Refresh at most once
 * per frame and only while the combo box is visible, so a hidden one keeps the request pending.
 */
using UnityEngine;
using System.Collections;
using System;

namespace ui.common {

[RequireComponent(typeof (Area))]
public class ComboBox : MonoBehaviour
{
  private bool _expanded = false;
  public bool Expanded
  {
    get { return _expanded; }
    set {
      if (_expanded == value) {
        return;
      }
      _expanded = value;
      if (null != OnExpandedChanged) {
        OnExpandedChanged(_expanded);
      }
    }
  }
  public event Action<bool> OnExpandedChanged;

  [SerializeField]
  protected Area expandButton;

  [SerializeField]
  private RadioGroup itemsGroup = null;
  public RadioGroup Items
  {
    get
    {
      return itemsGroup;
    }
  }

  private Area Container;
  
  protected virtual void Awake()
  {
    Container = GetComponent<Area>();
  }

  public bool IsVisible
  {
    get {
      return transform.IsVisible();
    }
  }

  protected virtual void Start()
  {
    // The empty handlers make the items holder count as having click handlers, so it captures
    // presses inside its rect and reports presses outside it.
    itemsGroup.Holder.clickCallback += () => {};
    itemsGroup.Holder.clickCallbackWithDetails += details => {};
    itemsGroup.Holder.doubleClickCallback += () => {};
    itemsGroup.Holder.OnExternalClick += () => {
      if (IsExternalClick) {
        Expanded = false;
      }
    };

    itemsGroup.OnItemWasClicked += id => {
      Expanded = false;
    };

    itemsGroup.OnSelectedItemWasChanged += id => {
      FireRefreshRequest();
    };

    expandButton.clickCallback += () => {
      StartCoroutine(ToggleWithDelay(0.2f));
    }; 
    OnExpandedChanged += expanded => {
        FireRefreshRequest();
    };
  }

  public virtual bool Interactable
  {
    set
    {
      Passive = !value;
    }
  }

  public bool Passive
  {
    set
    {
      Container.Passive = value;
    }
  }

  public bool Blocked
  {
    set
    {
      Container.Blocked = value;
    }
  }

  IEnumerator ToggleWithDelay(float delay = 0)
  {
    yield return new WaitForSeconds(delay);
    Expanded = !Expanded;
  }

  public void Repaint()
  {
    Refresh();
  }

  protected virtual void Refresh()
  {
    // The item list is enabled only while the combo box is expanded.
    itemsGroup.Holder.setEnabled(Expanded);
    itemsGroup.FireRefreshRequest();
  }

  public void FireRefreshRequest()
  {
    doesNeedRefrsh = true;
  }

  /// <summary>
  /// True only for a left or right press begun this frame without the middle button, with a GUI
  /// event whose mouse position lies outside both the item list and the expand button.
  /// </summary>
  protected virtual bool IsExternalClick
  {
    get
    {
      if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) {
        return false;
      }
      if( Input.GetMouseButtonDown(2)) {
        return false;
      }
      if( null == Event.current) {
        return false;
      }
      if (Items.Holder.rect.Contains(Event.current.mousePosition)) {
        return false;
      }
      if( expandButton.rect.Contains(Event.current.mousePosition)) {
        return false;
      }
      return true;
    }
  }

  private bool doesNeedRefrsh = false;

  protected virtual void LateUpdate()
  {
    if (!IsVisible) {
      return;
    }
    if (doesNeedRefrsh) {
      doesNeedRefrsh = false;
      Refresh();
    }
  }
}

}
