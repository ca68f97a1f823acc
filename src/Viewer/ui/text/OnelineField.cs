/*
 * Single-line text field. Any Enter or keypad Enter consumes the event, unfocuses the field, fires
 * enterKeyCallback and returns false. Other keys keep the base result.
 */
using ui.common;
using UnityEngine;
using UnityEngine.Assertions;

namespace ui.text
{
	public class OnelineField: TextControl
	{
		protected
		override void Awake()
		{
			base.Awake();
			multiline = false;
		}

		#region original input logic for enter
		protected
		override bool ProcessKeyDown(EventWrapper currentEvent)
		{
			if (!base.ProcessKeyDown(currentEvent))
				return false;

			if (currentEvent.KeyCode != KeyCode.Return && currentEvent.KeyCode != KeyCode.KeypadEnter)
				return true;

			currentEvent.Raw.Use ();

			unFocus ();
			if (enterKeyCallback != null)
				enterKeyCallback (this);

			return false;

		}
		#endregion
	}
}
