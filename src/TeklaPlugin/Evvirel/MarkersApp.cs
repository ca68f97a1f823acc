/*
 * Exposes the shared TeklaPlugin instance through a static property and holds a static ProgressBar
 * field that other code sets and reads.
 */
using amazon;
using System.Collections.Generic;
using System.Windows.Forms;
using Tekla.Structures.Plugins;
using TeklaHandler = Tekla.Structures.Dialog.UIControls;
using List_T = System.Collections.Generic.List<int>;
using TS = Tekla.Structures;
using TSM = Tekla.Structures.Model;
using vimexp;
using vim.Vimexp2;

namespace Evvirel
{
    public class MarkersApp
    {
        public static TeklaPlugin Instance
        {
            get { return TeklaPlugin.Instance; }
        }

        public static ProgressBar exportProgress;
    }
}
