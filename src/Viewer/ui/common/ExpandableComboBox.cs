/*
 * Keeps a ToggleButton expand button in step with the combo box. Its state is 1 when expanded and
 * 0 otherwise. Its title shows the selected item's title, otherwise the provider's text, otherwise
 * an empty string.
 */
using System;
using UnityEngine;

namespace ui.common {

public class ExpandableComboBox : ComboBox
{
  public ToggleButton ToggleButon
  {
    get {
      return expandButton as ToggleButton;
    }
  }

  protected override void Start()
  {
    base.Start();
    OnExpandedChanged += expanded => { ToggleButon.CurrentState = expanded ? 1 : 0; };
    FireRefreshRequest();
  }

  private Func<string> noneSelectedStringProvider;
  public void SetNoneSelectedStringProvider(Func<string> provider)
  {
    noneSelectedStringProvider = provider;
    UpdateExpandButton();
  }

  /// <summary>
  /// When false, the title is left alone, but the button state is still synced.
  /// </summary>
  [SerializeField] private bool updateExpandButton = true;

  private void UpdateExpandButton()
  {
    if (updateExpandButton) {
      var item = Items.SelectedItem;
      ToggleButon.Title = item != null ? item.Title : noneSelectedStringProvider != null ? noneSelectedStringProvider() : string.Empty;
    }
    ToggleButon.CurrentState = Expanded ? 1 : 0;
  }

  protected override void Refresh()
  {
    base.Refresh();
    UpdateExpandButton();
  }
}

}
