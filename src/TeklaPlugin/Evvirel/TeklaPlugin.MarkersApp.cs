using System.Windows.Threading;
using DorviLin;

namespace Evvirel
{
    /// <summary>007's TeklaPlugin answers what AppCadMasterClient hands to the running plug-in (DorviLin.MarkersApp).</summary>
    public partial class TeklaPlugin : IMarkersApp
    {
        Dispatcher IMarkersApp.dispatcher => dispatcher;
    }
}
