/*
 * Separate single-click and double-click event contracts, one per interface.
 */
using System;

namespace ui6 {
	public interface IClickable {
		event Action OnClick;
	}
	
	public interface IDoubleClickable {
		event Action OnDoubleClick;
	}
}
