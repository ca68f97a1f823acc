/*
 * Model for a filter's header row. It stores the caption, selected count and toggled state, and
 * pushes all three into the spawned FilterHeaderView whenever one of them changes while the view
 * exists. SetViewPrefab must be called before Create. Create spawns the view under a parent and
 * forwards its select and clear clicks as events, and Release unhooks and recycles it. For layout
 * it reports a fixed height of 49.
 */
using System;
using ui6;
using UnityEngine;

namespace issue.filter
{
	public partial class FilterHeader : IFilterHeader
	{
		#region IFilterHeader implementation
		FilterHeaderView viewPrefab;

		string caption;
		int selectedCount;

		public event Action OnSelectClicked;
		public event Action OnClearClicked;
		public FilterHeaderView View { get; private set; }
		public bool IsToggled { get; private set; }
		public bool IsViewExist { get { return View != null; } }
		#endregion
		#region IFilterable implementation
		public bool isFiltered { get; set;}
		#endregion
		#region IHasHeight implementation

		public float height { get { return 49f; } }
		#endregion
		#region IDrawable implementation

		public void SetViewPrefab(FilterHeaderView prefab)
		{
			viewPrefab = prefab;
		}

		void RefreshView()
		{
			if(View != null) {
				View.Refresh(caption, selectedCount, IsToggled);
			}
		}

		void HandleSelectClicked()
		{
			if(OnSelectClicked != null) {
				OnSelectClicked();
			}
		}

		void HandleClearClicked()
		{
			if(OnClearClicked != null) {
				OnClearClicked();
			}
		}

		public void SetCaption(string caption)
		{
			// Setters skip unchanged values, so the view is refreshed only on a real change.
			if(this.caption != caption) {
				this.caption = caption;
				RefreshView();
			}
		}

		public void Toggle(bool on)
		{
			if(on != IsToggled) {
				IsToggled = on;
				RefreshView();
			}
		}

		public void SetSelectedCount(int count)
		{
			if(selectedCount != count) {
				selectedCount = count;
				RefreshView();
			}
		}

		public void Create(Transform parent)
		{
			View = viewPrefab.Spawn(parent);
			View.OnSelectClick += HandleSelectClicked;
			View.OnClearClick += HandleClearClicked;
			RefreshView();
		}

		public void SetPosition(float x, float y)
		{
			// Only y is applied; x is ignored.
			View.SetY(y);
		}

		public void Release()
		{
			if(View != null) {
				View.OnSelectClick -= HandleSelectClicked;
				View.OnClearClick -= HandleClearClicked;
				View.Recycle(true);
				View = null;
			}
		}

		#endregion
	}
}
