/*
 * Holds the name, discipline and element id of one sheet for a selectable list, with bSelected
 * starting true.
 */
using System.Windows.Forms;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Selection;
using vimexp;

namespace Evvirel
{
    class Plan2D
    {
        public string discipline_name;
        public string plan_name;
        private ElementId Id;
        public bool bSelected = true;
        public Plan2D(ViewSheet sheet)
        {
            plan_name = sheet.Name;
            // Sheets without a view discipline get a null discipline_name rather than a default
            // value.
            discipline_name = sheet.HasViewDiscipline() ? sheet.Discipline.ToString() : null;
            Id = sheet.Id;
        }

        public ElementId GetId()
        {
            return Id;
        }

    }
}
