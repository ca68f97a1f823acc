/*
 * Creates one TreeTraceElementView from a prefab under the given parent, fills it from its
 * ITreeTraceElement and forwards the view's clicks as OnClick carrying that element, skipping all
 * view access when no view exists.
 */
using System;
using UnityEngine;
using ui6;

namespace zenrovex.treetrace
{
	public class TreeTraceElementPresenter : Presenter<TreeTraceElementView>
	{
		private ITreeTraceElement data;

		public event Action<ITreeTraceElement> OnClick;

		public TreeTraceElementPresenter(ITreeTraceElement data, TreeTraceElementView prefab, Transform prnt) : base(prefab)
		{
			this.data = data;
			Create(prnt);
		}

		protected override void RefreshView()
		{
			if (IsViewExist)
			{
				View.Refresh(data);
			}
		}

		protected override void SubscribeForView()
		{
			if (IsViewExist)
			{
				View.OnClick += HandleViewClick;
			}
		}

		protected override void UnsubscribeFromView()
		{
			if (IsViewExist)
			{
				View.OnClick -= HandleViewClick;
			}
		}

		private void HandleViewClick()
		{
			OnClick?.Invoke(data);
		}
	}
}
