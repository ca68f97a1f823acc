/*
 * Holds a tree of named nodes, each with its own sheets, and ties sheets to the documents they
 * come from. PrepareSheetDocs links each sheet to the document whose id matches its
 * owningSourceId. GetSheetViewportTransform composes that document's transform with a viewport's
 * crop box. GetComponentByPath finds or builds nodes along a backslash-separated path.
 */
using System;
using System.Collections.Generic;

namespace vim
{
	public partial class SSheets
	{
		public SSheets(string name)
		{
			nodeName = name;
			nodes = new List<SSheets>();
			sheets = new List<SSheet>();
		}

		//Call this after initializing the sheetdocuments
		public void PrepareSheetDocs()
		{
			foreach (var sheet in sheets)
			{
				// Sheets without an owning source keep whatever document they had, and on
				// duplicate ids the first matching document wins.
				if (string.IsNullOrEmpty(sheet.owningSourceId))
					continue;
				foreach (var document in documents)
				{
					if (document.id == sheet.owningSourceId)
					{
						sheet.document = document;
						break;
					}
				}
			}
		}

		public Transform_d GetSheetViewportTransform(SSheet sheet, SViewPort port)
		{
			// With no owning source, no documents or no matching id, the crop box transform is
			// returned unchanged.
			if (string.IsNullOrEmpty(sheet.owningSourceId) || documents == null)
				return port.cropBox.transform;

			foreach (var document in documents)
			{
				if (document.id == sheet.owningSourceId)
				{
					return Transform_d.RelToAbs(document.transform, port.cropBox.transform);
				}
			}
			return port.cropBox.transform;
		}

		public List<SSheets> m_components
		{
			get => nodes;
		}

		public string m_name
		{
			get => nodeName;
		}

		public List<SSheet> m_sheets
		{
			get => sheets;
		}

		public int GetSheetsCount()
		{
			return GetSheetsCountinNode(this);
		}

		private int GetSheetsCountinNode(SSheets component)
		{
			int count = 0;
			foreach (var c in component.m_components)
				count += GetSheetsCountinNode(c);

			// Counts this node's sheets plus those of every descendant, so a root with 2 sheets
			// and one child holding 3 gives 5.
			return count + component.sheets.Count;
		}

		public SSheets GetComponentByPath(string category)
		{
			var sections = category.Split('\\');

			var component = this;
			foreach (var section in sections)
			{
				SSheets subComponent = null;
				foreach (var c in component.m_components)
				{
					if (c.nodeName == section)
					{
						subComponent = c;
						component = c; //Skip the if statement below
						break;
					}
				}

				// Missing sections are created rather than reported, so "A\B" on an empty tree
				// adds A under this node and B under A, and the result is never null.
				if (subComponent == null)
				{
					var newComponent = new SSheets(section);
					component.m_components.Add(newComponent);
					component = newComponent;
				}
			}

			return component;
		}
	}
}
