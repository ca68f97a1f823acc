/*
 * In Awake, sets this object's Area as the InteractiveArea of each listed StyleController, so they
 * all share one area; a null list or null entries are skipped.
 */
using UnityEngine;

namespace ui.common
{
  [ExecuteInEditMode]
  [RequireComponent(typeof (Area))]
  public sealed class ComplexStyleController : MonoBehaviour
  {
    [SerializeField]
    private StyleController[] dependensies;

    private Area Holder { get; set; }

    private void Awake()
    {
      this.Holder = this.GetComponent<Area>();
      if (this.dependensies == null)
        return;
      foreach (StyleController dependensy in this.dependensies)
      {
        if (!(dependensy == null))
          dependensy.InteractiveArea = this.Holder;
      }
    }
  }
}
