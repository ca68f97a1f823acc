using System;
using amazon.lib;
using Project = ralveto.Project;

/// <summary>The viewer's side of the Forge (Autodesk Docs) connection: folder requests for the loaded project.</summary>
public static class ForgeHelper
{
	/// <summary>Whether the gallery lists a folder: a plain, visible folder (hidden system folders are not shown).</summary>
	public static bool IsSupportedFolder(Forge.FolderInfo folder)
	{
		return folder != null && !folder.hidden && (string.IsNullOrEmpty(folder.type) || folder.type == "folders");
	}

	/// <summary>The top folders of the Forge project the loaded project is connected to.</summary>
	public static void RequestRootFolders(Action<Project, ResultInfo, Forge.AnswerTopFolders> answer)
	{
		Forge.RequestTopFolders(LoadedProject.Instance, answer);
	}

	public static void RequestFolderInfo(string folderId, Action<Project, ResultInfo, Forge.AnswerFolderInfo> answer)
	{
		Forge.RequestFolderInfo(LoadedProject.Instance, folderId, answer);
	}

	public static void RequestFolderInfoAndContents(string folderId, Action<Project, ResultInfo, Forge.AnswerFolderInfo, Forge.AnswerFolderContents> answer)
	{
		Forge.RequestFolderInfoAndContents(LoadedProject.Instance, folderId, answer);
	}
}
