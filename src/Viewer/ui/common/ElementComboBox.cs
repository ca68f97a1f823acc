/*
 * Copies the selected item's texture and title onto the expand button when that button is an
 * Element, and clears both when no ElementRadioGroupItem is selected.
 */
using UnityEngine;

namespace ui.common {

public class ElementComboBox : CompactComboBox
{
  protected override void RefreshExpandButton()
  {
    base.RefreshExpandButton();
    var element = expandButton as Element;
    if (element == null) {
      return;
    }
    var item = Items.SelectedItem as ElementRadioGroupItem;
    element.Style.normal.background = item != null ? item.Texture : null;
    element.Title = item != null ? item.Title : string.Empty;
  }
}

}
