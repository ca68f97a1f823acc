using System;
using System.Collections.Generic;
using amazon.lib;

namespace zenrovex.treetrace
{
	/// <summary>An element that shows a title beside its icon (folders, roots, the selected item).</summary>
	public abstract class ElementWithTitle : ITreeTraceElement
	{
		public string Title { get; protected set; }

		public abstract TreeTraceElementType ElementType { get; }

		protected ElementWithTitle(string title)
		{
			Title = title ?? string.Empty;
		}

		public abstract void OpenIn(ITreeTraceElementOpener opener);
	}

	/// <summary>
	/// An element whose text the path fitting may cut to FixWidth (text width only, padding excluded)
	/// or hide (Collapsed: icon only).
	/// </summary>
	public abstract class CollapsableElement : ElementWithTitle
	{
		public float? FixWidth { get; set; }
		public bool Collapsed { get; set; }

		protected CollapsableElement(string title) : base(title) { }
	}

	/// <summary>The selected item shown at the end of the path; clicking it opens nothing.</summary>
	public class SelectedItemElement : ElementWithTitle
	{
		readonly bool isFolder;

		public SelectedItemElement(string title, bool isFolder) : base(title)
		{
			this.isFolder = isFolder;
		}

		public override TreeTraceElementType ElementType => isFolder ? TreeTraceElementType.Folder : TreeTraceElementType.File;

		public override void OpenIn(ITreeTraceElementOpener opener) { }
	}

	/// <summary>The home folder (the list of connected services).</summary>
	public class HomeElement : ITreeTraceElement
	{
		public TreeTraceElementType ElementType => TreeTraceElementType.Home;

		public void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}
	}

	/// <summary>Shown while the path is still being loaded.</summary>
	public class LoadingIndicatorElement : ITreeTraceElement
	{
		public TreeTraceElementType ElementType => TreeTraceElementType.Loading;

		public void OpenIn(ITreeTraceElementOpener opener) { }
	}

	/// <summary>Shown when loading the path failed; it is drawn as the delimiter after home.</summary>
	public class ErrorLoadingIndicatorElement : ITreeTraceElement
	{
		public TreeTraceElementType ElementType => TreeTraceElementType.Error;

		public void OpenIn(ITreeTraceElementOpener opener) { }
	}

	/// <summary>"..." standing for the leading folders that did not fit; keeps their titles in path order.</summary>
	public class MultiDotTruncationElement : ITreeTraceElement
	{
		readonly List<string> hiddenTitles = new List<string>();

		public TreeTraceElementType ElementType => TreeTraceElementType.MultiDot;

		public IList<string> HiddenTitles => hiddenTitles;

		public void AddElementBehind(string title)
		{
			hiddenTitles.Add(title);
		}

		public void OpenIn(ITreeTraceElementOpener opener) { }
	}

	/// <summary>The Box root ("All Files") of the project's Box connection.</summary>
	public class BoxRootElement : CollapsableElement
	{
		public Box.ItemShort RootItem { get; }

		public BoxRootElement(string title, Box.ItemShort rootItem = null) : base(title)
		{
			RootItem = rootItem;
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.ZenrovexShortcut;

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}
	}

	/// <summary>A Box folder (or, as the selected item, a file) of the path; parentId is the folder holding it.</summary>
	public class BoxFolderElement : CollapsableElement
	{
		public Box.ItemShort FolderItem { get; }
		public string ParentId { get; }
		public bool IsFile { get; }

		public BoxFolderElement(Box.ItemShort folderItem, string parentId, bool isFile) : base(folderItem != null ? folderItem.name : null)
		{
			FolderItem = folderItem;
			ParentId = parentId;
			IsFile = isFile;
		}

		public override TreeTraceElementType ElementType => IsFile ? TreeTraceElementType.File : TreeTraceElementType.Folder;

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}
	}

	/// <summary>The Procore project (its documents root) the loaded project is connected to.</summary>
	public class ProcoreRootElement : CollapsableElement
	{
		public Procore.Folder RootFolder { get; }

		public ProcoreRootElement(string title, Procore.Folder rootFolder = null) : base(title)
		{
			RootFolder = rootFolder;
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.ZenrovexShortcut;

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}
	}

	/// <summary>A Procore folder of the path.</summary>
	public class ProcoreFolderElement : CollapsableElement
	{
		public Procore.Folder Folder { get; }

		public ProcoreFolderElement(Procore.Folder folder) : base(folder != null ? folder.name : null)
		{
			Folder = folder;
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.Folder;

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}
	}

	/// <summary>A top folder of the Forge project the loaded project is connected to.</summary>
	public class ForgeRootElement : CollapsableElement
	{
		public Forge.FolderInfo TopFolder { get; }

		public ForgeRootElement(Forge.FolderInfo topFolder) : base(ForgeFolderElement.TitleOf(topFolder))
		{
			TopFolder = topFolder;
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.ZenrovexShortcut;

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}
	}

	/// <summary>A Forge folder of the path.</summary>
	public class ForgeFolderElement : CollapsableElement
	{
		public Forge.FolderInfo Folder { get; }

		public ForgeFolderElement(Forge.FolderInfo folder) : base(TitleOf(folder))
		{
			Folder = folder;
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.Folder;

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}

		/// <summary>Forge shows displayName; name is the fallback.</summary>
		internal static string TitleOf(Forge.FolderInfo folder)
		{
			if (folder == null)
				return null;
			return string.IsNullOrEmpty(folder.displayName) ? folder.name : folder.displayName;
		}
	}
}
