/*
 * A StyleController whose active style data follows the sibling MultistateButton's state. State 0
 * uses the base style data, and state n uses styleDataExtended[n-1]. Start copies the button's
 * state before base.Start so the first style matches, then subscribes to state changes. Each
 * change refreshes the style.
 */
using UnityEngine;

namespace ui.common
{
  [ExecuteInEditMode]
  [RequireComponent(typeof (MultistateButton))]
  public class MultistateStyleController : StyleController
  {
    [SerializeField]
    protected StyleController.StyleData[] styleDataExtended;
    [SerializeField]
    protected int currentState;

    private MultistateButton Button
    {
      get
      {
        return this.VisibleElement as MultistateButton;
      }
    }

    protected override void Start()
    {
      this.currentState = this.Button.CurrentState;
      base.Start();
      this.Button.CurrentStateChanged += new System.Action<int>(this.OnButtonStateChanged);
    }

    private void OnDestroy()
    {
      this.Button.CurrentStateChanged -= new System.Action<int>(this.OnButtonStateChanged);
    }

    private void OnButtonStateChanged(int state)
    {
      this.currentState = state;
      this.RefreshStyle();
    }

    public override StyleController.StyleData styleData
    {
      get
      {
        // For example, state 2 with three extended entries uses index 1. State 4 with three
        // entries falls back to the base data.
        if (this.currentState != 0 && this.styleDataExtended.Length >= this.currentState)
          return this.styleDataExtended[this.currentState - 1];
        return this._styleData;
      }
    }

    /// <summary>
    /// Every extended entry gets the same background and text colour sets as the base data.
    /// </summary>
    public override void UpdateColors(ColorSet background, ColorSet text)
    {
      foreach (StyleController.StyleData data in this.styleDataExtended)
      {
        data.normal.background = background.normalColor;
        data.hover.background = background.hoverColor;
        data.passive.background = background.passiveColor;
        data.normal.text = text.normalColor;
        data.hover.text = text.hoverColor;
        data.passive.text = text.passiveColor;
      }
      base.UpdateColors(background, text);
    }

    protected override void OnValidate()
    {
      // Makes sure the array exists, with one entry, before base validation runs.
      if (this.styleDataExtended == null)
        this.styleDataExtended = new StyleController.StyleData[1];
      base.OnValidate();
      if (!(this.Button != null))
        return;
      // Pushes the inspector's state to the button, which raises CurrentStateChanged when the
      // value differs.
      this.Button.CurrentState = this.currentState;
    }
  }
}
