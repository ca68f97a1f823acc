/*
 * Read-only bundle of a sheet document, its size and a viewport rectangle, passed unchanged
 * through the sheet viewport placement modes.
 */
using UnityEngine;
using vim;

namespace section
{
	public struct SheetEditInput
	{
		public ralveto.Project.Sheet sheetDoc { get; private set; }
		public Vector2 size { get; private set; }
		public Rect portUV { get; private set; }

		public SheetEditInput(ralveto.Project.Sheet sheetDocument, Vector2 sheetSize, Rect portsUV)
		{
			sheetDoc = sheetDocument;
			size = sheetSize;
			portUV = portsUV;
		}
	}
}
