/*
 * Captures a sheet's name, discipline and element id when constructed, and holds a selection flag
 * that starts true.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using amazon.lib;
using vim;
using vimexp;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;

namespace Evvirel
{ 
	class Plan2D
	{
        public string discipline_name;
        public string plan_name;
        ElementId Id;

        public Plan2D(ViewSheet sheet)
        {
            plan_name = sheet.Name;
            // Null when the sheet has no view discipline.
            discipline_name = sheet.HasViewDiscipline()?sheet.Discipline.ToString():null;
            Id = sheet.Id;
        }
        public ElementId GetId()
        {
            return Id;
        }

        public bool bSelected = true;
	}
}
