/*
 * Abstract base for list-building components. Subclasses implement Build, CancelBuilding, Connect
 * and Disconnect, and call BuildStarted or BuildStoped to raise BuildActivated with true or false.
 */
using UnityEngine;

namespace ui.common
{
  public abstract class ListBuilder : MonoBehaviour
  {
    public abstract void Build();

    public abstract void CancelBuilding();

    public abstract void Connect();

    public abstract void Disconnect();

    public event System.Action<bool> BuildActivated;

    protected void BuildStarted()
    {
      if (this.BuildActivated == null)
        return;
      this.BuildActivated(true);
    }

    protected void BuildStoped()
    {
      if (this.BuildActivated == null)
        return;
      this.BuildActivated(false);
    }
  }
}
