/*
 * Single-line field whose visible text is replaced by MaskCharacter during Repaint and MouseDown
 * events only, keeping its length. Other event types see the real text.
 */
using UnityEngine;

namespace ui.text
{
	public class OnelinePasswordField : OnelineField
	{
		public char MaskCharacter = '*';
		protected 
		override void Awake()
		{
			base.Awake();
		}

		#region visible text

		public
		override string VisibleText
		{
			get
			{
				return PasswordFieldGetStrToShow(_visibleText, MaskCharacter);
			}
			protected set
			{
				base.VisibleText = value;
			}
		}

		private
		static
		string PasswordFieldGetStrToShow(string password, char maskChar)
		{
			if (string.IsNullOrEmpty(password))
				return password;

			if (Event.current.type == EventType.Repaint || Event.current.type == EventType.MouseDown)
			{
				// For example, "abc" with '*' becomes "***".
				return string.Empty.PadRight(password.Length, maskChar);
			}

			return password;
		}
		#endregion
	}
}
