/*
 * Exposes the protected BringIndexIntoView so callers can scroll an item index into view.
 */
using System.Windows.Controls;

namespace Evvirel
{
  public class MyVirtualizingStackPanel : VirtualizingStackPanel
  {
    public void BringIntoView(int index)
    {
      this.BringIndexIntoView(index);
    }
  }
}
