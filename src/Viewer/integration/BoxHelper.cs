using System;
using aux;
using System.Collections.Generic;
using amazon.lib;
using vim;
using Project = ralveto.Project;

/// <summary>
/// The viewer's side of the Box connection: the loaded project's Box shortcuts (connected folders),
/// adding and removing them, and folder requests for the loaded project.
/// </summary>
public static class BoxHelper
{
	public static string NotLoggedInText => UserText.GetLocalizedString("You are not logged in to Box");

	/// <summary>The Box service among the connected services.</summary>
	public static NN<IZenrovex> GetZenrovex()
	{
		var found = ZenrovexHelper.CDEs.Find(z => z.nn.Provider() == Box.ExternalServiceName);
		if (found.nn == null)
			throw new InvalidOperationException("Box is not among the connected services");
		return found;
	}

	/// <summary>The loaded project's Box shortcuts; empty when it is not connected to Box.</summary>
	public static List<ProjectExternalLinks.Shortcut> GetShortcuts()
	{
		var result = new List<ProjectExternalLinks.Shortcut>();
		var links = LoadedProject.Instance != null ? LoadedProject.Instance.Params.ExternalLinks : null;
		if (links != null && links.box != null && links.box.shortcuts != null)
			result.AddRange(links.box.shortcuts.FindAll(s => s != null));
		return result;
	}

	/// <summary>Connects a folder: the first one attaches the project to Box, later ones add a shortcut.</summary>
	public static void RequestAddShortcut(string folderId, string folderName, Action<ResultInfo> answer)
	{
		var shortcut = new ProjectExternalLinks.Shortcut { path_id = folderId, name = folderName };
		var links = LoadedProject.Instance != null ? LoadedProject.Instance.Params.ExternalLinks : null;
		if (links == null || links.box == null)
			Box.RequestAttachCurrentProjectToBox(shortcut, answer);
		else
			Box.RequestAddShortcutCurrentProjectToBox(shortcut, answer);
	}

	/// <summary>Disconnects a folder; removing the last one detaches the project from Box.</summary>
	public static void RequestRemoveShortcut(ProjectExternalLinks.Shortcut shortcut, Action<ResultInfo> answer)
	{
		var shortcuts = GetShortcuts();
		if (shortcuts.Count == 1 && shortcuts[0].path_id == shortcut.path_id)
			Box.RequestDetachCurrentProjectToBox(answer);
		else
			Box.RequestRemoveShortcutCurrentProjectToBox(shortcut, answer);
	}

	/// <summary>A folder with its entries, for the loaded project.</summary>
	public static void RequestFolder(string folderId, Action<Project, ResultInfo, Box.Folder> answer)
	{
		Box.RequestFolderInfo(LoadedProject.Instance, folderId, answer);
	}

	public static bool CheckIsFolder(Box.ItemShort item)
	{
		return item != null && item.type == "folder";
	}

	public static bool CheckIsFile(Box.ItemShort item)
	{
		return item != null && item.type == "file";
	}
}
