using System.Windows.Threading;
using DorviLin;

namespace Evvirel
{
    /// <summary>BentleyToEvvirel is the plug-in AppCadMasterClient hands the other apps' calls to (DorviLin.MarkersApp).</summary>
    public partial class BentleyToEvvirel : IMarkersApp
    {
        Dispatcher IMarkersApp.dispatcher => dispatcher;
    }
}
