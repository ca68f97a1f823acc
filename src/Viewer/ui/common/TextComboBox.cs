/*
 * Shows the selected item's title on the expand button, or an empty title when nothing is
 * selected; buttons that are not an Element are left unchanged.
 */
using UnityEngine;

namespace ui.common {

public class TextComboBox : CompactComboBox
{
  protected override void RefreshExpandButton()
  {
    base.RefreshExpandButton();
    var element = expandButton as Element;
    if (element == null) {
      return;
    }
    var item = Items.SelectedItem;
    element.Title = item != null ? item.Title : string.Empty;
  }
}

}
