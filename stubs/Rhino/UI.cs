// Stand-in for Rhino's panels (Rhino.UI) and RhinoWindows' WPF panel host: the registered panels and which
// are open. No window is shown.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class PanelIds
    {
        public static Guid Layers => new Guid("3610bf83-047d-4f7f-93fd-163ea305b493");
    }

    public static class Panels
    {
        static readonly Dictionary<Guid, Type> registered = new Dictionary<Guid, Type>();
        static readonly HashSet<Guid> open = new HashSet<Guid>();

        public static void RegisterPanel(PlugIn plugin, Type type, string caption, Icon icon)
        {
            registered[type.GUID] = type;
        }

        /// <summary>Opens a registered panel as a tab beside another; an unknown panel stays closed.</summary>
        public static void OpenPanelAsSibling(Guid panelId, Guid siblingPanelId)
        {
            if (registered.ContainsKey(panelId))
                open.Add(panelId);
        }

        public static bool IsPanelVisible(Guid panelId) => open.Contains(panelId);
    }
}

namespace RhinoWindows.Controls
{
    /// <summary>Hosts a WPF element in a Rhino panel (the element is kept, not shown).</summary>
    public class WpfElementHost
    {
        public object Child { get; }
        public WpfElementHost(object wpfElement, object iconRefreshCallback) { Child = wpfElement; }
    }
}
