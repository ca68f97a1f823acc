/*
 * Exports the current document's grids to the current scene. Each grid whose curve is a straight
 * Line becomes a GridDef with its name, start point, direction and length, and all of them are
 * added to the scene together as one vGrid.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Forms;
using vim.Vimexp2;
using amazon.lib;

namespace Evvirel
{
	class GRIDS
	{
		public static void GridsExport()
		{
			vGrid vGridArr = new vGrid();
			Scene s = DocStack.CurrentScene;
			
			FilteredElementCollector gridsCollector = new FilteredElementCollector(DocStack.GetCurrent()).OfClass(typeof(Grid));
			foreach (Grid grid in gridsCollector)
			{
				if (grid.IsCurved == false)
				{
					Autodesk.Revit.DB.Line line = grid.Curve as Autodesk.Revit.DB.Line;
					if (line != null)
					{
						vimexp.GridDef g_def = new vimexp.GridDef(grid.Name);
						// Maps (X, Y, Z) to (X, Z, -Y), so an origin of (1, 2, 3) becomes (1, 3,
						// -2); the direction uses the same mapping.
						g_def.start = new vimexp.Vector3 { x = (float)line.Origin.X, y = (float)line.Origin.Z, z = -(float)line.Origin.Y };
						g_def.dir   = new vimexp.Vector3 { x = (float)line.Direction.X, y = (float)line.Direction.Z, z = -(float)line.Direction.Y };
						g_def.length = (float)(line.Length);

						vGridArr.Add(g_def);
					}
				}
			}
			s.Add(vGridArr);
		}
	}
}
