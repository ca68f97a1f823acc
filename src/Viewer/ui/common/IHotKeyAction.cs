/*
 * A hotkey action bound to a KeyCode, with a priority, invoked with the event.
 */
using UnityEngine;

namespace ui.common {
	public interface IHotKeyAction {
		KeyCode keyDown { get; }
		int Priority { get; }
		void Invoke(EventWrapper e);
	}
}
