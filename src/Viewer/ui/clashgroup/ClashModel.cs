/*
 * Wraps one clash item of a marker for the clash list, with its id and a caption that are fixed
 * when it is built. It can be bound to one ClashView at a time through SetView and ForgetView.
 * While bound, it re-raises the view's click and double-click as its own events carrying this
 * model. Toggle stores the selection flag and repaints the bound view. Every row reports a fixed
 * height of 48.
 */
using System;
using vim;

namespace ui.clashgroup
{
	public class ClashModel: IViewLogic<ClashView>, ui6.ITogglable, ui6.IHasToggleState, UIHelper.IExist, ui6.IHasHeight
	{
		public event Action<ClashModel> onAreaClicked;
		public event Action<ClashModel> onAreaDoubleClicked;

		public Marker data;
		public ClashId id;
		public Marker.ClashItem clashItem;
		public bool selected;

		public bool isExist
		{
			get; set;
		}

		public bool isFiltered
		{
			get; set;
		}

		public float height
		{
			get
			{
				return 48f;
			}
		}

		private ClashView _view;
		public ClashView view
		{
			get
			{
				return _view;
			}
		}

		
		/// <summary>
		/// Set only in the constructor, from the clash item and its id, so later changes to the
		/// item do not update it.
		/// </summary>
		public
		string caption
		{
			get;
			private set;
		}


		public
		ClashModel(Marker data, int clashIndx, string id1, string id2)
		{
			this.data = data;
			// clashIndx must be a valid index into the marker's Items list, or the list indexer
			// throws.
			clashItem = data.clash.Items[clashIndx];
			this.id = new ClashId(clashIndx, id1, id2);
			caption = MarkersHelper.GetClashCaption(clashItem, this.id);
		}

		public
		void SetView(ClashView pView)
		{
			// A second view is ignored while one is bound, so ForgetView must come first; this
			// keeps handlers from being attached to two views at once.
			if (_view != null || pView == null)
				return;
			_view = pView;
			_view.onAreaClicked += AreaClicked;
			_view.onAreaDoubleClicked += AreaDoubleClicked;
			RefreshView();
		}
		public
		void ForgetView()
		{
			if (_view == null)
				return;
			// Handlers are removed before the reference is dropped, so a view reused for another
			// model no longer raises this model's events.
			_view.onAreaClicked -= AreaClicked;
			_view.onAreaDoubleClicked -= AreaDoubleClicked;
			_view = null;
		}
		
		#region ITogglable implementation
		
		public
		void Toggle(bool on)
		{
			selected = on;
			RefreshView();
		}

		public
		bool IsToggled
		{
			get
			{
				return selected;
			}
		}
		
		private
		void RefreshView()
		{
			if (view != null)
				view.Refresh(this) ;
		}
		#endregion

		#region Callbacks
		private
		void AreaClicked()
		{
			if (onAreaClicked != null)
				onAreaClicked(this);
		}

		private
		void AreaDoubleClicked()
		{
			if (onAreaDoubleClicked != null)
				onAreaDoubleClicked(this);
		}
		#endregion
		
	}
}
