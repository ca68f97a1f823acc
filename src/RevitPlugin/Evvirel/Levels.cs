/*
 * Exports every Level in the current document to the current scene as one vLevels list. Each entry
 * carries the level's name, elevation, project elevation and an Id built by getguid.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using Autodesk.Revit.UI;

using Autodesk.Revit.DB;

namespace Evvirel
{
	static class Levels
	{
		/// <summary>
		/// Builds a Guid string from the UniqueId's characters from index 37 onward, followed by
		/// its characters 8 to 35. On a successful parse it overwrites the first four bytes with
		/// elementId, low byte first, so the Guid's first group reads as the id in hex; for
		/// example, id 300 (0x12C) gives a first group of 0000012c.
		/// </summary>
		public static bool getguid(Element typeElement, int elementId, out Guid Id)
		{
			string guidStr = typeElement.UniqueId.Substring(37) + typeElement.UniqueId.Substring(8, 28);
			if (Guid.TryParse(guidStr, out Id))
			{
				byte[] bytes = Id.ToByteArray();
				for (var i = 0; i < 4; i++)
				{
					bytes[i] = (byte)elementId;
					elementId >>= 8;
				}
				Id = new Guid(bytes);

				return true;
			}

			return false;
		}
		public static void ExportLevels()
		{
			Scene s = DocStack.CurrentScene;

			FilteredElementCollector geometryElements = new FilteredElementCollector(DocStack.GetCurrent());
			IList<Element> elements = geometryElements.OfClass(typeof(Level)).ToElements();
			vim.Vimexp2.vLevels vLevelsObj = new vim.Vimexp2.vLevels();
			foreach (Element elt in elements)
			{
				Level level = elt as Level;
				if (level != null)
				{
					Guid vimID;
					getguid(level, level.Id.IntegerValue, out vimID);
					vLevelsObj.Add(new vimexp.Level
					{
						Id = vimID,
						name = level.Name,
						elevation = (float)level.Elevation,
						project_elevation = (float)level.ProjectElevation
					});
				}
			}
			s.Add(vLevelsObj);
		}

	}
}
