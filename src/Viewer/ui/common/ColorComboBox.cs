/*
 * Paints the expand button background with the selected item's color, or black when the selection
 * is not a ColorRadioGroupItem.
 */
using UnityEngine;

namespace ui.common {
public class ColorComboBox : CompactComboBox
{
  [SerializeField]
  private Element expandButtonBackground = null;

  protected override void RefreshExpandButton()
  {
    base.RefreshExpandButton();
    var item = Items.SelectedItem as ColorRadioGroupItem;
    expandButtonBackground.backgroundColor = (item != null) ? item.ColorValue : Color.black;
  }
}

}
