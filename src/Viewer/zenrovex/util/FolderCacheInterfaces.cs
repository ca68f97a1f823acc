using System;
using amazon.lib;

namespace zenrovex.util
{
	/// <summary>Loads one folder: OnSuccess with the folder and whether it came offline (cached), or OnError.</summary>
	public interface IFolderLoader<FOLDER> : IDisposable
	{
		event Action<FOLDER, bool> OnSuccess;
		event Action<ResultInfo> OnError;
		void Load();
	}

	/// <summary>Folders of a service by id, as far as they were loaded.</summary>
	public interface IFoldersCacheReadOnly<ID, FOLDER>
	{
		event Action OnFolderAdded;
		bool TryGetValue(ID id, out FOLDER folder);
	}

	public interface IBoxFoldersCacheReadOnly : IFoldersCacheReadOnly<string, Box.Folder> { }

	public interface IProcoreFoldersCacheReadOnly : IFoldersCacheReadOnly<long?, Procore.Folder> { }

	public interface IForgeFoldersCacheReadOnly : IFoldersCacheReadOnly<string, Forge.FolderInfo> { }
}
