/*
 * Forwards commands to an ITreeTraceView and re-raises the view's element clicks as its own
 * OnElementClick. Both path methods pass a new builder instance, so the view disposes the old one
 * and drops the current selection.
 */
using static amazon.lib.Box;
using System;
using UnityEngine;

namespace zenrovex.treetrace
{
	public class TreeTraceController : ITreeTraceController
	{
		public event Action<ITreeTraceElement> OnElementClick;
		private ITreeTraceView view;
		private maingallery.TreeTraceItemConverter treeTraceItemConverter;

		public TreeTraceController(ITreeTraceView view, maingallery.TreeTraceItemConverter treeTraceItemConverter = null)
		{
			this.view = view;
			this.view.OnElementClick += HandleElementClick;
			this.treeTraceItemConverter = treeTraceItemConverter;
		}

		private void HandleElementClick(ITreeTraceElement element)
		{
			OnElementClick?.Invoke(element);
		}

		public void HandleAvailableWidthChanged()
		{
			view.HandleAvailableWidthChanged();
		}

		public void Clear()
		{
			view.Clear();
		}

		public void ShowSelectedItem(ElementWithTitle selectedItem)
		{
			view.SetSelectedElement(selectedItem);
		}

		public void ShowSelectedItem(maingallery.IMainGalleryItemModel selectedItem)
		{
			// A null model clears the selection; otherwise the model converts itself using the
			// optional converter.
			ShowSelectedItem(selectedItem?.Convert(treeTraceItemConverter));
		}

		public void ShowPathForConnectBoxDialog(Folder folder)
		{
			view.RefreshPathBuilder(new ConnectBoxPathBuilder(folder));
		}

		public void ShowPathFromSource(maingallery.PathSource pathSource)
		{
			view.RefreshPathBuilder(new PathSourcePathBuilder(pathSource));
		}
	}
}
