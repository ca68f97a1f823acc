/*
 * Exposes the background colour of the assigned Element as this radio item's colour value.
 */
using UnityEngine;

namespace ui.common
{
  public class ColorRadioGroupItem : RadioGroupItem
  {
    [SerializeField]
    private Element colorElement;

    public Color ColorValue
    {
      get
      {
        return this.colorElement.backgroundColor;
      }
    }
  }
}
