/*
 * Style controller for the TextControl on the same object. It sets that control as inputField
 * before base initialisation, and also sends the label colour to the field's default text colour.
 */
using ui.common;
using UnityEngine;

namespace ui.text
{
	[RequireComponent(typeof(TextControl))]
	public sealed class InputFieldStyleController : FocusedStyleController
	{
		protected
		override void Initialize()
		{
			inputField = GetComponent<TextControl>();
			base.Initialize();
		}

		#region Style components
		protected override void SetColor(Color labelColor, Color backgroundColor)
		{
			if (inputField != null)
			{
				inputField.DefaultTextColor = labelColor;
			}

			base.SetColor(labelColor, backgroundColor);
		}
		#endregion
	}
}
