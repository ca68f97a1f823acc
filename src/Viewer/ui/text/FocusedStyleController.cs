using ui.common;
using UnityEngine;

namespace ui.text
{
	public class FocusedStyleController : StyleController
	{
		[SerializeField]
		protected TextControl inputField;

		[SerializeField]
		private StyleSet focusedStyle;

		protected
		override void Initialize()
		{
			base.Initialize();

			if (inputField != null)
			{
				inputField.focusCallback += (TextControl element) =>
				{
					RefreshStyle();
				};

				inputField.unFocusCallback += (TextControl element) =>
				{
					RefreshStyle();
				};
			}
		}

		protected
		override void SetNormalStyle()
		{
			if (inputField == null || !inputField.Focused)
			{
				base.SetNormalStyle();
				return;
			}

			SetStyle(focusedStyle);

			if (styleData.texture != null || styleData.forceUpdateTexture)
			{
				SetTexture(styleData.texture);
			}

			if (styleData.font != null)
			{
				SetFont(styleData.font, styleData.fontsize);
			}

			if (!string.IsNullOrEmpty(styleData.title))
			{
				SetTitle(styleData.title);
			}
		}

		protected
		override void SetHoverStyle()
		{
			if (inputField == null || !inputField.Focused)
			{
				base.SetHoverStyle();
				return;
			}

			SetStyle(focusedStyle);

			if (styleData.texture != null || styleData.forceUpdateTexture)
			{
				SetTexture(styleData.texture);
			}

			if (styleData.font != null)
			{
				SetFont(styleData.font, styleData.fontsize);
			}

			if (!string.IsNullOrEmpty(styleData.title))
			{
				SetTitle(styleData.title);
			}
		}

		#if UNITY_EDITOR
		protected
		override void OnValidate()
		{
			if (inputField == null)
				return;

			base.OnValidate();
		}
		#endif
	}
}
