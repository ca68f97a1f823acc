/*
 * Sets the Area's margin to its own serialized margin plus the sizes of other Areas: the widths of
 * the left and right lists and the heights of the top and bottom lists. It recalculates at Start
 * and whenever any listed Area finishes refreshRect, through OnRectDidRefresh handlers added in
 * OnEnable and removed in OnDisable.
 */
using UnityEngine;

namespace ui.common {
[RequireComponent(typeof (Area))]
public class AutoMarginController : MonoBehaviour
{
  [SerializeField]
  private RectOffset ownMargin;

  [SerializeField]
  private Area[] leftMarginModifiers;

  [SerializeField]
  private Area[] rightMarginModifiers;

  [SerializeField]
  private Area[] topMarginModifiers;

  [SerializeField]
  private Area[] botMarginModifiers;

  private Area holder;

  private void Awake()
  {
    holder = GetComponent<Area>();
  }

  private void Start()
  {
    Refresh();  
  }

  private void OnEnable()
  {
    if (null == holder)
    {
      holder = GetComponent<Area>();
    }
    foreach(var elem in leftMarginModifiers) {
      elem.OnRectDidRefresh += Refresh;
    }
    foreach(var elem in rightMarginModifiers) {
      elem.OnRectDidRefresh += Refresh;
    }
    foreach(var elem in topMarginModifiers) {
      elem.OnRectDidRefresh += Refresh;
    }
    foreach(var elem in botMarginModifiers) {
      elem.OnRectDidRefresh += Refresh;
    }
  }

  private void OnDisable()
  {
    foreach(var elem in leftMarginModifiers) {
      elem.OnRectDidRefresh -= Refresh;
    }
    foreach(var elem in rightMarginModifiers) {
      elem.OnRectDidRefresh -= Refresh;
    }
    foreach(var elem in topMarginModifiers) {
      elem.OnRectDidRefresh -= Refresh;
    }
    foreach(var elem in botMarginModifiers) {
      elem.OnRectDidRefresh -= Refresh;
    }
  }

  void Refresh()
  {
    // A copy, so the serialized ownMargin never changes and the sums do not pile up across
    // refreshes. Example: left 5 with left areas 40 and 12.7 wide gives 5 + 40 + 12 = 57, because
    // each width is cast to int.
    RectOffset margin = new RectOffset(ownMargin.left, ownMargin.right, ownMargin.top, ownMargin.bottom);
    foreach (Area elem in leftMarginModifiers)
    {
      margin.left += (int) elem.positionAndSize.width;
    }
    foreach (Area elem in rightMarginModifiers)
    {
      margin.right += (int) elem.positionAndSize.width;
    }
    foreach (Area elem in topMarginModifiers)
    {
      margin.top += (int) elem.positionAndSize.height;
    }
    foreach (Area elem in botMarginModifiers)
    {
      margin.bottom += (int) elem.positionAndSize.height;
    }
    holder.setMargin(margin);
  }
}

}
