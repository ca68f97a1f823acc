/*
 * Copies the label colour, background colour and font of the sibling StyleController's visible
 * element onto a list of other Elements. Start subscribes to the controller's colour and font
 * events and then pushes the current values once, so dependents match before any change fires.
 * OnDestroy removes both handlers. Null entries in the list are skipped in both update paths, and
 * a null list makes both updates do nothing.
 */
using UnityEngine;

namespace ui.common
{
  [ExecuteInEditMode]
  [RequireComponent(typeof (StyleController))]
  public class ComplexElementController : MonoBehaviour
  {
    protected StyleController controller;

    [SerializeField]
    private Element[] dependensies;

    protected virtual void Start()
    {
      this.controller = this.GetComponent<StyleController>();
      this.controller.ColorsChanged += UpdateColor;
      this.controller.FontChanged += UpdateFont;
      this.UpdateColor(this.controller.VisibleElement.labelColor, this.controller.VisibleElement.backgroundColor);
      this.UpdateFont(this.controller.VisibleElement.Style.font, this.controller.VisibleElement.Style.fontSize);
    }

    private void OnDestroy()
    {
      // Covers destruction before Start ran, when no controller was fetched and no handlers were
      // added.
      if (this.controller == null)
        return;
      this.controller.ColorsChanged -= UpdateColor;
      this.controller.FontChanged -= UpdateFont;
    }

    private void UpdateColor(Color labelColor, Color backgroundColor)
    {
      if (this.dependensies == null)
        return;
      foreach (Element element in this.dependensies)
      {
        if (!(element == null))
        {
          element.backgroundColor = backgroundColor;
          element.LabelColor = labelColor;
        }
      }
    }

    private void UpdateFont(Font font, int fontSize)
    {
      if (this.dependensies == null)
        return;
      foreach (Element element in this.dependensies)
      {
        if (!(element == null))
        {
          element.Style.font = font;
          element.Style.fontSize = fontSize;
        }
      }
    }
  }
}
