/*
 * Moves chosen elements to fixed layers while the list is open. Awake records each element's
 * serialized layer by index. While expanded, Refresh sets the decrease group to layer 0 and the
 * increase group to layer 9, and it restores the recorded layers once the list collapses.
 * Subclasses fill RefreshExpandButton, which runs on every selection change and every Refresh.
 */
using UnityEngine;
using iGUI;

namespace ui.common {
public class CompactComboBox : ComboBox
{
  [SerializeField]
  private iGUIElement[] decreseLayerElements = null;

  [System.NonSerialized]
  private int[] decreseLayerElementsLayers = null;

  [SerializeField]
  private iGUIElement[] increaseLayerElements = null;

  [System.NonSerialized]
  private int[] increaseLayerElementsLayers = null;

  protected override void Awake()
  {
    base.Awake();
    Items.OnSelectedItemWasChanged += item => {
      RefreshExpandButton();
    };
    decreseLayerElementsLayers = new int[decreseLayerElements.Length];
    for (int i = 0; i < decreseLayerElements.Length; i++)
    {
      decreseLayerElementsLayers[i] = decreseLayerElements[i].layer;
    }
    increaseLayerElementsLayers = new int[increaseLayerElements.Length];
    for (int i = 0; i < increaseLayerElements.Length; i++)
    {
      increaseLayerElementsLayers[i] = increaseLayerElements[i].layer;
    }
  }

  protected override void Start()
  {
    base.Start();
    // Requests a first refresh so the layers and the button match the initial state.
    FireRefreshRequest();
  }

  protected virtual void RefreshExpandButton()
  {
  }

  protected override void Refresh()
  {
    base.Refresh();
    for(var i = 0; i < decreseLayerElements.Length; ++i) {
      var layer = Expanded ? 0 : decreseLayerElementsLayers[i];
      decreseLayerElements[i].setLayer(layer);
    }
    for(var i = 0; i < increaseLayerElements.Length; ++i) {
      var layer = Expanded ? 9 : increaseLayerElementsLayers[i];
      increaseLayerElements[i].setLayer(layer);
    }
    RefreshExpandButton();
  }
}

}
