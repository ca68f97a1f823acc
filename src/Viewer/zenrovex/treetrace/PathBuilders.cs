using System;
using amazon.lib;

namespace zenrovex.treetrace
{
	/// <summary>
	/// Path of a Box folder in the connect-folder dialog: the Box root, then the folders of its
	/// path_collection below the root, then the folder itself. Box answers the whole path at once,
	/// so it never refreshes.
	/// </summary>
	public class ConnectBoxPathBuilder : ITreeTracePathBuilder
	{
		/// <summary>Box's id of the root folder ("All Files").</summary>
		public const string RootFolderId = "0";

		Box.Folder folder;

		public event Action OnRefresh { add { } remove { } }

		public ConnectBoxPathBuilder(Box.Folder folder)
		{
			this.folder = folder;
		}

		public PathBuilderElements GetElements()
		{
			var builder = new PathBuilderElementsBuilder();
			if (folder == null)
				return builder.ToElements();

			Box.ItemShort root = null;
			string parentId = null;
			var path = folder.path_collection != null ? folder.path_collection.entries : null;
			if (path != null)
			{
				foreach (var entry in path)
				{
					if (entry == null)
						continue;
					if (root == null && entry.id == RootFolderId)
					{
						root = entry;
					}
					else
					{
						builder.AddFolder(new BoxFolderElement(entry, parentId, false));
					}
					parentId = entry.id;
				}
			}

			if (folder.id == RootFolderId)
			{
				builder.SetZenrovexRoot(new BoxRootElement(folder.name, folder));
			}
			else
			{
				builder.SetZenrovexRoot(new BoxRootElement(root != null ? root.name : "Box", root));
				builder.AddFolder(new BoxFolderElement(folder, parentId, false));
			}
			return builder.ToElements();
		}

		public void Dispose()
		{
			folder = null;
		}
	}

	/// <summary>Path told by a gallery path source; refreshes whenever the source's path changes.</summary>
	public class PathSourcePathBuilder : ITreeTracePathBuilder
	{
		maingallery.PathSource pathSource;

		public event Action OnRefresh;

		public PathSourcePathBuilder(maingallery.PathSource pathSource)
		{
			this.pathSource = pathSource;
			if (pathSource != null)
				pathSource.OnChanged += HandleSourceChanged;
		}

		void HandleSourceChanged()
		{
			OnRefresh?.Invoke();
		}

		public PathBuilderElements GetElements()
		{
			var builder = new PathBuilderElementsBuilder();
			if (pathSource != null)
				pathSource.FillPath(builder);
			return builder.ToElements();
		}

		public void Dispose()
		{
			if (pathSource != null)
				pathSource.OnChanged -= HandleSourceChanged;
			pathSource = null;
			OnRefresh = null;
		}
	}
}
