using System.Collections.Generic;
using vim;

namespace Evvirel
{
    /// <summary>012's sheet picker as the MicroStation plug-in calls it: with the export options, and telling whether all were chosen.</summary>
    public partial class SheetsWindow
    {
        /// <summary>Also export the sheets of the design files in the folders below the active one.</summary>
        public bool proceedLinkedDocs;

        public SheetsWindow(SSheets sheets, List<string> prevSelected, ExportParams exportParams) : this(sheets, prevSelected)
        {
            proceedLinkedDocs = exportParams.sheets_from_linked_docs;
        }

        public List<SSheet> GetSelectedSheets(ref bool is_allselected)
        {
            List<SSheet> selection = GetSelectedSheets();
            is_allselected = Sheets.sheets != null && selection.Count == Sheets.sheets.Count;
            return selection;
        }
    }
}
