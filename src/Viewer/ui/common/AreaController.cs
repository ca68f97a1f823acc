/*
 * Base for components that work on the Area of the same GameObject. Holder is fetched in Awake,
 * and OnValidate fetches it again in the editor while it is still null.
 */
using UnityEngine;

namespace ui.common
{
  [RequireComponent(typeof (Area))]
  public abstract class AreaController : MonoBehaviour
  {
    public Area Holder { get; protected set; }

    protected virtual void Awake()
    {
      Initialize();
    }

    protected virtual void Initialize()
    {
      Holder = GetComponent<Area>();
    }

    protected virtual void Start()
    {
      // nothing to do
    }

    protected virtual void OnValidate()
    {
      if (null == Holder)
      {
        Initialize();
      }
    }
  }
}
