/*
 * Defines a Revit external command that runs in manual transaction mode. Its Execute entry point
 * does no work, ignores the command data, message and element set, and always returns Succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Evvirel
{
	#region Revit Macros generated code

	[Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
	public class Command : Autodesk.Revit.UI.IExternalCommand
	{
		#region Autodesk Revit generated members

		public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData data,
			ref string msg, Autodesk.Revit.DB.ElementSet elements)
		{
			return Autodesk.Revit.UI.Result.Succeeded;
		}
		#endregion
	}
	#endregion
}
