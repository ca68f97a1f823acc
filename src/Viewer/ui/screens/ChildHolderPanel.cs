using System;
using UnityEngine;

namespace ui.screens
{
	/// <summary>
	/// A panel that shows one IPanelChild at a time: setting Child hides the previous one and opens the
	/// new one under this panel; a child that raises Closed is taken off. The panel is minimized while it
	/// holds no child. ChildChanged gets (previous, current).
	/// </summary>
	public class ChildHolderPanel : ui.common.Panel
	{
		[SerializeField] private Transform childrenRoot = null;

		private IPanelChild child;

		public event Action<IPanelChild, IPanelChild> ChildChanged;

		public IPanelChild Child
		{
			get { return child; }
			set
			{
				if (child == value)
					return;
				var previous = child;
				child = value;
				if (previous != null)
				{
					previous.Closed -= HandleChildClosed;
					previous.Hide();
					previous.Visible = false;
				}
				if (child != null)
				{
					child.Parent = childrenRoot != null ? childrenRoot : transform;
					child.Closed += HandleChildClosed;
					child.Visible = true;
					child.Open();
				}
				Minimized = child == null;
				if (ChildChanged != null)
					ChildChanged(previous, child);
			}
		}

		private void HandleChildClosed()
		{
			Child = null;
		}
	}
}
