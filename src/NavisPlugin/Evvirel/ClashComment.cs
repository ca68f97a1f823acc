/*
 * Holds one clash comment as author, body, time and an integer status. It is filled from a COM
 * comment, from an API Comment, or composed from clash measurements. The measurement constructor
 * builds a newline-separated body: the distance with the active document's unit suffix, then grid
 * location and level when given, then a name, type and layer block for each non-null item. That
 * body is stamped with local time and status 0.
 */
using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Evvirel
{
	public class ClashComment
	{
		public string m_user;
		public string m_body;
		public DateTime m_dateTime;
		public int m_status;

		public ClashComment(InwOpComment3 comment)
		{
			m_user = comment.User;
			m_body = comment.Body;
			m_dateTime = (DateTime)comment.Date;
			m_status = (int)comment.status;
		}

		public ClashComment(Comment comment)
		{
			m_user = comment.Author;
			m_body = comment.Body;
			m_dateTime = comment.CreationDate;
			m_status = (int)comment.Status;
		}

		/// <summary>
		/// Checks run in order, so an item with geometry reports Solid even if it is also composite
		/// or an insert; anything matching none falls back to Group.
		/// </summary>
		private string GetMIType(ModelItem mi)
		{
			if (mi.HasGeometry) return "Solid";
			if (mi.IsComposite) return "Composite object";
			if (mi.IsInsert) return "Intsance object";
			if (mi.IsLayer) return "Layer";
			return "Group";
		}

		private string GetMILayer(ModelItem mi)
		{
			DataProperty dp = mi.PropertyCategories.FindPropertyByDisplayName("Item", "Layer");
			if (dp != null) return dp.Value.ToDisplayString();
			return string.Empty;
		}

		public string GetUnit()
		{
			switch (Autodesk.Navisworks.Api.Application.ActiveDocument.Units)
			{
				case Units.Feet: return " '";
				case Units.Inches: return " \"";
				case Units.Meters: return " m";
				case Units.Centimeters: return " cm";
				case Units.Millimeters: return " mm";
				default: return "";
			}
		}

		public ClashComment(string level, string gridLine1, string gridLine2, double distance, ModelItem mi1, ModelItem mi2)
		{
			m_user = string.Empty;

			// Distance is rounded to three places before the unit is appended, e.g. 2.34567 in
			// millimetres gives "Distance: 2.346 mm".
			m_body = string.Format("Distance: {0}{1}\n", Math.Round(distance, 3).ToString(), GetUnit());

			if (!string.IsNullOrEmpty(gridLine1 + gridLine2)) m_body += string.Format("Grid Location: {0} - {1}\n", gridLine1, gridLine2);

			if (!string.IsNullOrEmpty(level)) m_body += string.Format("Level: {0}\n", level);

			if (mi1 != null)
			{
				m_body += string.Format("Item 1:\n    Name: {0}\n    Type: {1}\n    Layer: {2}\n", mi1.DisplayName, GetMIType(mi1), GetMILayer(mi1));
			}

			if (mi2 != null)
			{
				m_body += string.Format("Item 2:\n    Name: {0}\n    Type: {1}\n    Layer: {2}\n", mi2.DisplayName, GetMIType(mi2), GetMILayer(mi2));
			}

			m_dateTime = DateTime.Now;
			m_status = 0;
		}
	};
}
