/*
 * Five Revit external commands forward button clicks to the RevitToEvvirel singleton, reached
 * through MarkersApp.Instance. Each returns Failed while that singleton is null. Otherwise it
 * stores the calling UIApplication on the singleton and then invokes one handler, so the handler
 * sees the application that raised the command. Only the export command also checks the active
 * document.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.ApplicationServices;

namespace Evvirel
{
	public class MarkersApp
	{
		/// <summary>
		/// Always forwards to the RevitToEvvirel singleton, so commands fail while that singleton
		/// is null.
		/// </summary>
		static public RevitToEvvirel Instance
		{
			get
			{
				return RevitToEvvirel.Instance;
			}
		}
	}

	/// <summary>
	/// Manual transaction mode means Revit opens no transaction for the command, so any model
	/// change in the handler must start its own.
	/// </summary>
	[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
	public class ExportCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
		{
			if (MarkersApp.Instance == null)
			{
				return Result.Failed;
			}

			UIDocument doc = data.Application.ActiveUIDocument;
			// Family documents are refused; a missing active document or Document does not block
			// the export.
			if (doc != null && doc.Document != null && doc.Document.IsFamilyDocument == true)
			{
				return Result.Failed;
			}

			// uiApp is assigned before each call, so the handler reads this command's application
			// rather than one left from an earlier command.
			MarkersApp.Instance.uiApp = data.Application;
			MarkersApp.Instance.OnButtonExport();
			// Succeeded is returned once the handler returns; no outcome from the handler is
			// checked here.
			return Result.Succeeded;
		}
	}

	[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
	public class NightCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
		{
			if (MarkersApp.Instance == null)
			{
				return Result.Failed;
			}

			MarkersApp.Instance.uiApp = data.Application;
			MarkersApp.Instance.OnButtonNight();
			return Result.Succeeded;
		}
	}

	[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
	public class ActivateCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
		{
			if (MarkersApp.Instance == null)
			{
				return Result.Failed;
			}

			MarkersApp.Instance.uiApp = data.Application;
			MarkersApp.Instance.OnButtonActivate();
			return Result.Succeeded;
		}
	}

	[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
	public class NewIssueCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
		{
			if (MarkersApp.Instance == null)
			{
				return Result.Failed;
			}

			MarkersApp.Instance.uiApp = data.Application;
			MarkersApp.Instance.OnButtonNewIssue();
			return Result.Succeeded;
		}
	}

	[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
	public class LinkCommand : IExternalCommand
	{
		public Result Execute(ExternalCommandData data, ref string msg, ElementSet elements)
		{
			if (MarkersApp.Instance == null)
			{
				return Result.Failed;
			}

			MarkersApp.Instance.uiApp = data.Application;
			MarkersApp.Instance.OnButtonProjectLink();
			return Result.Succeeded;
		}
	}

}
