using System;
using System.Collections.Generic;
using aux;
using vim;
using zenrovex.maingallery;
using Project = ralveto.Project;

namespace zenrovex.multioperations
{
	/// <summary>The operation run on several gallery items at once (None: plain browsing).</summary>
	public enum MultiOperationType
	{
		None,
		Attach,
		MAO,
		Export,
		To2D,
	}

	/// <summary>Which items take part in the running multi-operation and which are picked.</summary>
	public interface IMultiOperationSelectionChecker
	{
		bool CanBeSelected(IMainGalleryItemModel item);
		bool IsSelected(IMainGalleryItemModel item);
	}

	/// <summary>The multi-operations the gallery can be asked to start.</summary>
	public interface IMultiOperationsAPI
	{
		void StartAttachOperation(MarkerComponent markerComponent, Markers2.eGoBackToChatModes lastView);
		void StartMAOOperation();
		void StartExportOperation();
		void StartToSheet2DOperation(StatActionType stat, Project.Sheet targetSheet, List<string> targetPath);
	}

	/// <summary>
	/// Runs one multi-operation at a time: keeps its type, its context and the items picked, and on
	/// Apply does it (attach the files to the issue, make them available offline, or hand them to
	/// the export / sheet import handler). Cancel or hiding the gallery ends it without effect.
	/// </summary>
	public class MultiOperationsController : IMultiOperationsAPI, IMultiOperationSelectionChecker
	{
		readonly EventedProperty<MultiOperationType> current = new EventedProperty<MultiOperationType>(MultiOperationType.None);
		readonly List<IMainGalleryItemModel> selected = new List<IMainGalleryItemModel>();

		MarkerComponent attachTarget;
		Markers2.eGoBackToChatModes attachLastView;
		StatActionType to2DStat;
		Project.Sheet to2DTargetSheet;
		List<string> to2DTargetPath;

		/// <summary>The type, or the picked items, changed.</summary>
		public event Action OnChanged;

		/// <summary>Export of the picked files (PC/Mac): done by the handler the app sets.</summary>
		public static event Action<List<IMainGalleryItemModel>> OnExportRequested;

		/// <summary>Import of the picked files as sheets (or as a new revision of targetSheet).</summary>
		public static event Action<List<IMainGalleryItemModel>, StatActionType, Project.Sheet, List<string>> OnToSheet2DRequested;

		public IGetEventedProperty<MultiOperationType> CurrentProp => current;
		public MultiOperationType Current => current.Value;
		public IList<IMainGalleryItemModel> Selected => selected;

		public void StartAttachOperation(MarkerComponent markerComponent, Markers2.eGoBackToChatModes lastView)
		{
			attachTarget = markerComponent;
			attachLastView = lastView;
			Start(MultiOperationType.Attach);
		}

		public void StartMAOOperation()
		{
			Start(MultiOperationType.MAO);
		}

		public void StartExportOperation()
		{
			Start(MultiOperationType.Export);
		}

		public void StartToSheet2DOperation(StatActionType stat, Project.Sheet targetSheet, List<string> targetPath)
		{
			to2DStat = stat;
			to2DTargetSheet = targetSheet;
			to2DTargetPath = targetPath;
			Start(MultiOperationType.To2D);
		}

		/// <summary>The same button again leaves the operation.</summary>
		public void Toggle(MultiOperationType type)
		{
			if (current.Value == type)
				Cancel();
			else if (current.Value == MultiOperationType.None)
			{
				if (type == MultiOperationType.MAO)
					StartMAOOperation();
				else if (type == MultiOperationType.Export)
					StartExportOperation();
				else if (type == MultiOperationType.To2D)
					StartToSheet2DOperation(StatActionType.ADD_FILE_TO_SHEET, null, null);
			}
		}

		void Start(MultiOperationType type)
		{
			selected.Clear();
			current.Value = type;
			OnChanged?.Invoke();
		}

		public bool CanBeSelected(IMainGalleryItemModel item)
		{
			if (item == null)
				return false;
			switch (current.Value)
			{
				case MultiOperationType.MAO:
					// Picked items are made available offline; those already offline need no pick.
					return item.CanBeAvailableOffline && !item.IsAvailableOffline;
				case MultiOperationType.Attach:
				case MultiOperationType.Export:
				case MultiOperationType.To2D:
					return !item.IsFolder;
				default:
					return false;
			}
		}

		public bool IsSelected(IMainGalleryItemModel item)
		{
			return selected.Contains(item);
		}

		/// <summary>Picks or unpicks items; those the operation cannot take are skipped.</summary>
		public void Select(List<IMainGalleryItemModel> items, bool state)
		{
			bool changed = false;
			foreach (var item in items)
			{
				if (state)
				{
					if (CanBeSelected(item) && !selected.Contains(item))
					{
						selected.Add(item);
						changed = true;
					}
				}
				else
					changed |= selected.Remove(item);
			}
			if (changed)
				OnChanged?.Invoke();
		}

		/// <summary>"N selected" for the status bar; null while nothing runs.</summary>
		public string GetSelectionText()
		{
			if (current.Value == MultiOperationType.None)
				return null;
			return string.Format(UserText.XItemsFormat, selected.Count);
		}

		public void Apply()
		{
			var type = current.Value;
			var items = new List<IMainGalleryItemModel>(selected);
			End();
			switch (type)
			{
				case MultiOperationType.Attach:
					ApplyAttach(items);
					break;
				case MultiOperationType.MAO:
					foreach (var item in items)
						item.SetAvailableOffline(true);
					break;
				case MultiOperationType.Export:
					OnExportRequested?.Invoke(items);
					break;
				case MultiOperationType.To2D:
					OnToSheet2DRequested?.Invoke(items, to2DStat, to2DTargetSheet, to2DTargetPath);
					break;
			}
		}

		void ApplyAttach(List<IMainGalleryItemModel> items)
		{
			var links = new List<Markers2.VimZenrovexLinkData>();
			foreach (var item in items)
			{
				var link = item.TryGetFileLink();
				if (link.HasValue)
					links.Add(new Markers2.VimZenrovexLinkData(item.Title, link.Value, item.WebUrl));
			}
			Singleton<Markers2>.Instance.UserRequestedMarkerZENROVEXLinksAttach(attachTarget, attachLastView, links);
			attachTarget = null;
		}

		/// <summary>Ends the operation; an attach goes back to the issue it was started from.</summary>
		public void Cancel()
		{
			var type = current.Value;
			var target = attachTarget;
			End();
			if (type == MultiOperationType.Attach && target != null && target.data != null)
				Singleton<Markers2>.Instance.ToMarkerFromGallery(target.data.GUID, null, attachLastView);
		}

		void End()
		{
			selected.Clear();
			to2DTargetSheet = null;
			to2DTargetPath = null;
			if (current.Value != MultiOperationType.None)
			{
				current.Value = MultiOperationType.None;
				OnChanged?.Invoke();
			}
		}

		/// <summary>A hidden gallery runs no operation.</summary>
		public void HandleGalleryVisibilityChanged(bool visible)
		{
			if (!visible)
			{
				attachTarget = null;
				End();
			}
		}
	}
}
