/*
 * Panel content with visibility, parent transform, hide, minimize and open, and a Closed event
 * alongside FireClosed.
 */
using System;
using UnityEngine;

namespace ui.screens {
	public interface IPanelChild {
		bool Visible { get; set; }
		Transform Parent { get; set; }
		void Hide();
		void Minimize();
		void Open();
		event Action Closed;
		void FireClosed();
	}
}
