using System.Linq;
using Autodesk.Navisworks.Api;

namespace NavisToEvvirel.Controllers
{
    /// <summary>
    /// The clash list button (Button_5): the clash results of the open model go to the ShareGUI's
    /// clash window, as the clash export button does; that window lists the tests and results.
    /// </summary>
    public static class ClashSearchSetParser
    {
        public static void DoShowDialog()
        {
            if (Application.MainDocument == null || Application.MainDocument.GetClash().TestsData.Tests.Count == 0)
                return;
            Evvirel.NavisToEvvirel.Instance.OnButtonClashes();
        }
    }
}
