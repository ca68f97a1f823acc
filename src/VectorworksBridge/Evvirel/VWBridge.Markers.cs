using System.Windows.Threading;
using DorviLin;

namespace Evvirel
{
    /// <summary>The bridge as AppCadMasterClient reaches it (MarkersApp.Instance, set in OnStartUp).</summary>
    public partial class VWBridge : IMarkersApp
    {
        Dispatcher IMarkersApp.dispatcher => dispatcher;

        /// <summary>The open document's file name, which the viewpoints are owned by.</summary>
        internal static string SceneName => m_scene_name;
    }
}
