using System;
using amazon.lib;

namespace zenrovex.treetrace
{
	/// <summary>Kinds of breadcrumb elements; TreeTrace picks the prefab by it.</summary>
	public enum TreeTraceElementType
	{
		Home,
		ZenrovexShortcut,
		MultiDot,
		Folder,
		File,
		Error,
		Loading,
	}

	/// <summary>
	/// One element of the breadcrumb. A click calls back the opener's Open overload of the element's own
	/// type (double dispatch), so each screen decides what opening a Box folder, a Procore root, ... means.
	/// </summary>
	public interface ITreeTraceElement
	{
		TreeTraceElementType ElementType { get; }
		void OpenIn(ITreeTraceElementOpener opener);
	}

	/// <summary>What a screen does when an element of the breadcrumb is clicked.</summary>
	public interface ITreeTraceElementOpener
	{
		void Open(HomeElement homeElement);
		void Open(BoxRootElement element);
		void Open(BoxFolderElement element);
		void Open(ProcoreRootElement element);
		void Open(ProcoreFolderElement element);
		void Open(ForgeRootElement forgeRootElement);
		void Open(ForgeFolderElement forgeFolderElement);
	}

	/// <summary>Measures of the element view the path is fitted with (icon, padding, text widths).</summary>
	public interface IElementsWidthChecker
	{
		float ElementIconWidth { get; }
		float PaddingBetweenIconAndText { get; }
		/// <summary>Below this a folder's text is not shown at all, only its icon.</summary>
		float MinimalTextWidth { get; }
		float GetTextPreferredWidth(string text);
	}

	/// <summary>
	/// Source of a path: GetElements builds a fresh PathBuilderElements (the caller disposes it);
	/// OnRefresh tells that the path changed (e.g. a parent folder arrived).
	/// </summary>
	public interface ITreeTracePathBuilder : IDisposable
	{
		event Action OnRefresh;
		PathBuilderElements GetElements();
	}

	/// <summary>Collects the parts of a path (see PathBuilderElementsBuilder).</summary>
	public interface IPBElementsBuilder
	{
		PathBuilderElements ToElements();
		void AddFolder(BoxFolderElement element);
		void AddFolder(ProcoreFolderElement element);
		void AddFolder(ForgeFolderElement element);
		void SetZenrovexRoot(BoxRootElement element);
		void SetZenrovexRoot(ProcoreRootElement element);
		void SetZenrovexRoot(ForgeRootElement element);
		void SetHome(HomeElement element);
		void SetLoading(LoadingIndicatorElement element);
		void SetError(ErrorLoadingIndicatorElement element);
	}

	/// <summary>The breadcrumb view (TreeTrace).</summary>
	public interface ITreeTraceView
	{
		event Action<ITreeTraceElement> OnElementClick;
		void Clear();
		void HandleAvailableWidthChanged();
		void SetSelectedElement(ElementWithTitle element);
		void RefreshPathBuilder(ITreeTracePathBuilder newBuilder);
	}

	/// <summary>Feeds a breadcrumb view with paths and the selected item (TreeTraceController).</summary>
	public interface ITreeTraceController
	{
		event Action<ITreeTraceElement> OnElementClick;
		void HandleAvailableWidthChanged();
		void Clear();
		void ShowSelectedItem(ElementWithTitle selectedItem);
		void ShowSelectedItem(maingallery.IMainGalleryItemModel selectedItem);
		void ShowPathForConnectBoxDialog(Box.Folder folder);
		void ShowPathFromSource(maingallery.PathSource pathSource);
	}
}
