/*
 * Keeps the list of clash rows for the selected marker of a MarkerComponent. Refresh rebuilds the
 * models when forced or when the component's data GUID differs, flags each one against the filter,
 * and restores the previous selection by ClashId. The clashes list is handed to viewBuilder in
 * Awake, so it is only changed in place and never replaced. Filter changes re-flag every model and
 * redraw only when some flag flipped. Row clicks reach listeners as OnClashClicked and
 * OnClashDoubleClicked.
 */
using iGUI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;

namespace ui.clashgroup
{
	public
	class GUIClashList : MonoBehaviour
	{
		[SerializeField]
		private iGUIElement container;
		public bool IsVisible
		{
			get { return container.enabled; }
			set
			{
				var wasEnabled = container.enabled;
				container.setEnabled(value);

				// The parent rect is refreshed only when the enabled state really changed.
				if (container.enabled != wasEnabled)
				{
					container.container.refreshRect();
				}
			}
		}

		[SerializeField]
		private ClashGroupListViewBuilder viewBuilder;
		[SerializeField]
		private iGUIScrollView scrollView;

		private FilterImpl<ClashModel> filter = new FilterImpl<ClashModel>();
		[SerializeField]
		private
		SimpleFilterViewImpl filterInput;

		public event Action OnListFilterChanged;

		public event Action<ClashModel> OnClashClicked;
		public event Action<ClashModel> OnClashDoubleClicked;

		#region Issues

		private ui6.ToggleHolder<ClashModel> selectedClash = new ui6.ToggleHolder<ClashModel>();
		public ClashModel SelectedClash
		{
			get { return selectedClash.current; }
		}

		private MarkerComponent currentComp;

		private List<ClashModel> clashes = new List<ClashModel>();
		public List<ClashModel> ClashesList
		{
			get { return clashes; }
		}
		#endregion

		private MarkerComponent lastNotNullIssue;

		private
		void Awake()
		{
			viewBuilder.LinkList(clashes);

			filter.ConnectRequest(new ClashFilterRequest(filterInput, 1));
			filter.OnFilterChanged += OnFilterChanged;

			// This is a static event, so it is removed in OnDestroy to stop it reaching a
			// destroyed list.
			IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
		}

		private
		void OnDestroy()
		{
			IGUIMsgWithScroll_VisibilityObserver.OnChangedS -= HandleMessageBoxWithScroll;
		}

		/// <summary>
		/// While a scrolling message box is shown, this list's scroll containers are set passive.
		/// </summary>
		private void HandleMessageBoxWithScroll(bool visible)
		{
			iGUIHelper.SetScrollsContainerPassive(scrollView, visible);
		}

		#region filter
		public
		void ConnectFilerRequest(FilterRequest<ClashModel> request)
		{
			filter.ConnectRequest(request);
		}
		#endregion

		#region Public

		public
		void Refresh(MarkerComponent comp, bool forceRefreshList)
		{
			if (comp == null)
			{
				Clear();
				return;
			}

			if (forceRefreshList || currentComp == null || currentComp.data.GUID != comp.data.GUID)
			{
				// The selection is read before Clear, because Clear resets it to null.
				ClashModel selected = SelectedClash;
				Clear();

				currentComp = comp;

				//trying to preserver the filter if you delete all the clashes
				if (lastNotNullIssue != comp)
				{
					// The handler is detached so that emptying the input does not start a filter
					// pass. The input is cleared only when the component differs from the last
					// non-null one, so Refresh(null) followed by the same component keeps the
					// text.
					filter.OnFilterChanged -= OnFilterChanged;

					//Not refresing filter when deleting or editing the filter
					filterInput.Clear();

					filter.OnFilterChanged += OnFilterChanged;
				}

				// Models come from selectedData, while the rebuild decision above compares
				// comp.data GUIDs.
				Marker marker = currentComp.selectedData;
				List<Marker.ClashItem> clasheM = marker.clash.Items;
				for (int i = 0; i < clasheM.Count; ++i)
				{
					ClashId clashId = MarkersHelper.CreateClashId(marker, i);
					// Items without a ClashId are skipped, so a model's list position can differ
					// from its clash index; GetClashIndex handles that case.
					if (clashId != null)
					{
						ClashModel clash = new ClashModel(marker, i, clashId.id1, clashId.id2);
						clash.onAreaClicked += HandleModelAreaClicked;
						clash.onAreaDoubleClicked += HandleModelAreaDoubleClicked;
						clash.isFiltered = !filter.PassFilter(clash);

						clashes.Add(clash);
					}
				}

				viewBuilder.SetDirty();

				if (selected != null)
				{
					// The old selection is found again by its id pair, even if its position moved.
					// It stays unselected if it is gone.
					int newInd = GetClashIndex(selected.id);
					if (newInd >= 0)
						SelectClashInternal(clashes[newInd]);
				}

				lastNotNullIssue = comp;
			}
		}
		
		public
		void Clear()
		{
			currentComp = null;

			viewBuilder.Clear();
			clashes.Clear();
			SelectClashInternal(null);

			viewBuilder.SetDirty();
		}

		/// <summary>
		/// Returns true only when the id is found. A null id clears the selection and returns
		/// false. An unknown id returns false and leaves the current selection as it is.
		/// </summary>
		public
		bool SelectClash(ClashId id)
		{
			if (id != null)
			{
				int selectedCInd = GetClashIndex(id);
				if (selectedCInd >= 0)
				{
					SelectClashInternal(clashes[selectedCInd]);
					return true;
				}
				return false;
			}

			SelectClashInternal(null);
			return false;
		}

		public
		ClashId HandleArrow(bool down)
		{
			// Arrow navigation steps over filtered-out rows and returns the id of the next visible
			// clash without selecting it.
			Predicate<ClashModel> predicate = ((ClashModel m) =>
			{
				return !m.isFiltered;
			});

			var issueModel = aux.ListUtil.FindConsecutiveElem(clashes, SelectedClash, down, predicate, true);
			if (issueModel != null)
			{
				return issueModel.id;
			}

			return null;
		}

		private
		void OnFilterChanged()
		{
			bool anyChange = false;
			foreach (ClashModel m in clashes)
			{
				var wasFiltered = m.isFiltered;

				m.isFiltered = !filter.PassFilter(m);

				anyChange |= wasFiltered != m.isFiltered;
			}

			if (anyChange)
			{
				viewBuilder.SetDirty();
				// After a redraw, the view is scrolled back to the current selection, if any.
				viewBuilder.FocusOnElem(SelectedClash, 0f, false, false);

				if (OnListFilterChanged != null)
					OnListFilterChanged();
			}
		}
		#endregion

		#region Internal

		/// <summary>
		/// First tries the position stored in id.index, accepting the pair in either order. It then
		/// searches for the exact order, then the swapped order. For example, id (index 5, "a",
		/// "b") in a list of 4 skips the fast path, looks for ("a","b"), then ("b","a"), and
		/// returns -1 if neither exists.
		/// </summary>
		private
		int GetClashIndex(ClashId id)
		{
			if (id != null && clashes.Count > 0)
			{
				if (id.index >= 0 && id.index < clashes.Count)
				{
					ClashModel m = clashes[id.index];
					if (m.id.id1 == id.id1 && m.id.id2 == id.id2 || m.id.id1 == id.id2 && m.id.id2 == id.id1)
						return id.index;
				}
			}

			int index = clashes.FindIndex((ClashModel c) =>
			{
				return (c.id.id1 == id.id1 && c.id.id2 == id.id2);
			});
			if (index >= 0)
				return index;

			return clashes.FindIndex((ClashModel c) =>
			{
				return (c.id.id1 == id.id2 && c.id.id2 == id.id1);
			});
		}

		private
		void HandleModelAreaClicked(ClashModel model)
		{
			OnClashClicked(model);
		}

		private
		void HandleModelAreaDoubleClicked(ClashModel model)
		{
			OnClashDoubleClicked(model);
		}

		private
		void SelectClashInternal(ClashModel model)
		{
			selectedClash.Set(model);
			if (model != null)
				viewBuilder.FocusOnElem(model, 0f, false, true);
		}
		#endregion
	}
}
