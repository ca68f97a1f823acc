/*
 * Static accessor forwarding to InventorPlugin.Instance, which stays null until the plugin is
 * constructed.
 */
using System.Windows.Threading;
using amazon.lib;
using LocResources;
using DorviLin;
using vim;
using ralveto;
using Evvirel;
using Inventor;

namespace Evvirel
{
    public class MarkersApp // singleton
    {
        public static InventorPlugin Instance { get { return InventorPlugin.Instance; } }

    }
}
