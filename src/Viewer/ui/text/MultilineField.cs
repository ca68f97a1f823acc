/*
 * Multiline text field. Enter or keypad Enter without Shift or Control consumes the event,
 * unfocuses the field, fires enterKeyCallback and returns false. With Shift or Control the key is
 * left to the base result. Visible text is refreshed after each rect refresh.
 */
using ui.common;
using UnityEngine;


namespace ui.text
{
	public class MultilineField: TextControl
	{
		protected
		override void Awake()
		{
			base.Awake();
			multiline = true;
		}

		protected
		override void Start()
		{
			base.Start();

			OnRectDidRefresh += RefreshVisibleText;
		}

		#region original input logic for enter
		protected
		override bool ProcessKeyDown(EventWrapper currentEvent)
		{
			if (!base.ProcessKeyDown(currentEvent))
				return false;

			if (currentEvent.KeyCode != KeyCode.Return && currentEvent.KeyCode != KeyCode.KeypadEnter)
				return true;

			var modifiers = currentEvent.Modifiers;
			// With Shift or Control held, Enter is not treated as submit and the base handling
			// result stands.
			if (modifiers.Has(EventModifiers.Shift) || modifiers.Has(EventModifiers.Control))
				return true;

			currentEvent.Raw.Use();

			unFocus();
			if (enterKeyCallback != null)
				enterKeyCallback(this);

			return false;
		}
		#endregion
	}
}
