/*
 * Navisworks ribbon handler that maps button command ids to plugin actions and decides which
 * buttons are enabled. ExecuteCommand dispatches to the NavisToEvvirel singleton, to the
 * search-set dialog, or to two helpers that first broadcast a marker editing-mode message.
 * CanExecuteCommand enables most buttons when a non-empty main document is open, and enables the
 * clash buttons only when that document also returns clash data. Both checks catch any API
 * exception and report unavailable, so state queries do not throw into the host.
 */
using System.Windows;
using System.Windows.Interop;
using Autodesk.Navisworks.Api.Plugins;
using NavisToEvvirel.Controllers;
using Autodesk.Navisworks.Api.Clash;
using vim;

namespace Evvirel
{
	#region RIBBON HANDLER

	// Ribbon handler; the command ids here must match the ones used in EvvirelHandler.xaml and
	// the switches below.
	[Plugin("SymeNix.0.EvvirelHandler", "Daltalia", ToolTip = "CommandHandler1 tooltip", DisplayName = "CommandHandler1 display name")]
	[RibbonLayout("EvvirelHandler.xaml")]
	[Command("ID_Tab_1_Panel_1_Button_1", CallCanExecute = CallCanExecute.AlwaysCallCanExecute, DisplayName = "Button 1 display name", CanToggle = true, Icon = "evvirel_export_16.png", LargeIcon = "export3d.png", LoadForCanExecute = true, ShortcutWindowTypes = "", ToolTip = "Button 1 tooltip")]
	[Command("ID_Tab_1_Panel_1_Button_2", CallCanExecute = CallCanExecute.AlwaysCallCanExecute, DisplayName = "Button 2 display name", CanToggle = true, Icon = "issue_tracker_16.png", LargeIcon = "issue_tracker.png", LoadForCanExecute = true, ShortcutWindowTypes = "", ToolTip = "Button 2 tooltip")]
	[Command("ID_Tab_1_Panel_1_Button_3", CallCanExecute = CallCanExecute.AlwaysCallCanExecute, CanToggle = true, Icon = "new_issue_16.png", LargeIcon = "new_issue.png", LoadForCanExecute = true, ShortcutWindowTypes = "")]
	[Command("ID_Tab_1_Panel_1_Button_4", CallCanExecute = CallCanExecute.AlwaysCallCanExecute, CanToggle = true, Icon = "clash_export_16.png", LargeIcon = "clash_export.png", LoadForCanExecute = true, ShortcutWindowTypes = "")]
	[Command("ID_Tab_1_Panel_1_Button_5", CallCanExecute = CallCanExecute.AlwaysCallCanExecute, CanToggle = true, Icon = "clash_list_16.png", LargeIcon = "clash_list.png", LoadForCanExecute = true, ShortcutWindowTypes = "")]
	[Command("ID_Tab_1_Panel_1_Button_6", CallCanExecute = CallCanExecute.AlwaysCallCanExecute, CanToggle = true, Icon = "sheduler_16.png", LargeIcon = "sheduler.png", LoadForCanExecute = true, ShortcutWindowTypes = "")]
	[Command("ID_Tab_1_Panel_1_Button_7", CallCanExecute = CallCanExecute.AlwaysCallCanExecute, CanToggle = true, Icon = "link_settings_16.png", LargeIcon = "link_settings.png", LoadForCanExecute = true, ShortcutWindowTypes = "")]
	[Command("ID_Tab_1_Panel_1_Button_8", CallCanExecute = CallCanExecute.AlwaysCallCanExecute, CanToggle = true, Icon = "link_settings_16.png", LargeIcon = "link_settings.png", LoadForCanExecute = true, ShortcutWindowTypes = "")]
	[RibbonTab("ID_Tab_1", DisplayName = "Tab 1 display name")]
	[Strings("EvvirelHandler.txt")]
	public class EvvirelRibbonHandler : CommandHandlerPlugin
	{
		// Ids without a case are ignored, and 0 is returned whatever runs.
		public override int ExecuteCommand(string commandId, params string[] parameters)
		{
			switch (commandId)
			{
					case "ID_Tab_1_Panel_1_Button_1":
						NavisToEvvirel.Instance.OnButtonExport();
						break;
					case "ID_Tab_1_Panel_1_Button_2":
						IssueTrackerRibbonExecute();
						break;
					case "ID_Tab_1_Panel_1_Button_3":
						NewIssueRibbonExecute();
						break;
					case "ID_Tab_1_Panel_1_Button_4":
						NavisToEvvirel.Instance.OnButtonClashes();
						break;
					case "ID_Tab_1_Panel_1_Button_5":
						ClashSearchSetParser.DoShowDialog();
						break;
					case "ID_Tab_1_Panel_1_Button_6":
						NavisToEvvirel.Instance.OnButtonNight();
						break;
					case "ID_Tab_1_Panel_1_Button_7":
						NavisToEvvirel.Instance.OnButtonProjectLink();
						break;
			}
			return 0;
		}

		public override Autodesk.Navisworks.Api.Plugins.CommandState CanExecuteCommand(string commandId)
		{
			// Every id is reported visible; IsEnabled is assigned only for the listed ids and
			// otherwise keeps the CommandState default.
			Autodesk.Navisworks.Api.Plugins.CommandState cs = new Autodesk.Navisworks.Api.Plugins.CommandState();
			cs.IsVisible = true;

			switch (commandId)
			{
				case "ID_Tab_1_Panel_1_Button_2":
				case "ID_Tab_1_Panel_1_Button_3":
				case "ID_Tab_1_Panel_1_Button_1":
				case "ID_Tab_1_Panel_1_Button_6":
				case "ID_Tab_1_Panel_1_Button_7":
				case "ID_Tab_1_Panel_1_Button_8":
					cs.IsEnabled = IsDocumentExist();
					break;
				case "ID_Tab_1_Panel_1_Button_4":
				case "ID_Tab_1_Panel_1_Button_5":
					// The clash export and search-set buttons need clash data, which IsClashExist
					// checks on top of the document checks.
					cs.IsEnabled = IsClashExist();
					break;
			}

			return cs;
		}

		public override bool CanExecuteRibbonTab(string name)
		{
			// Every ribbon tab is reported available.
			return true;
		}

		public override bool TryShowCommandHelp(string name)
		{
			// Returns true for every name without showing anything here.
			return true;
		}

		// False when there is no main document, when it is clear, or when reading it throws.
		public static bool IsDocumentExist()
		{
			try
			{
				if (Autodesk.Navisworks.Api.Application.MainDocument == null
					|| Autodesk.Navisworks.Api.Application.MainDocument.IsClear)
					return false;
			}
			catch
			{
				return false;
			}
			return true;
		}

		public static bool IsClashExist()
		{
			try
			{
				// Conditions short-circuit left to right, so GetClash is called only on an open,
				// non-clear document.
				if (Autodesk.Navisworks.Api.Application.MainDocument == null
					|| Autodesk.Navisworks.Api.Application.MainDocument.IsClear
					|| Autodesk.Navisworks.Api.Application.MainDocument.GetClash() == null)
					return false;
			}
			catch
			{
				return false;
			}

			return true;
		}

		public void IssueTrackerRibbonExecute()
		{
			// Without a marker app instance nothing happens, including the NavisToEvvirel call
			// below.
			if (MarkersApp.Instance == null)
				return;

			// Switches markers into editing mode by broadcast, then opens the tracker.
			MarkersApp.Instance.appMaster.PostAsBroadcast(new SMarkerApi
			{
				code = SMarkerApi.Code.setMarkerEditingMode,
				result = 1
			});
            
			NavisToEvvirel.Instance.OnButtonActivate();
		}

		public void NewIssueRibbonExecute()
		{
			if (MarkersApp.Instance == null)
				return;

			// Same early return and broadcast as IssueTrackerRibbonExecute, differing only in the
			// final action.
			MarkersApp.Instance.appMaster.PostAsBroadcast(new SMarkerApi
			{
				code = SMarkerApi.Code.setMarkerEditingMode,
				result = 1
			});
			NavisToEvvirel.Instance.OnButtonNewIssue();
		}
	}
	#endregion
}
