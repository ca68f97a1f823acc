/*
 * Draws one breadcrumb element and also acts as the width source for fitting the path. Refresh
 * shows the title only for an element that has one and is not collapsed, and pins the title's
 * layout width to the element's FixWidth when it has one. SetPosition places the view in its
 * parent. GetTextPreferredWidth measures a text by putting it on the title label for a moment.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace zenrovex.treetrace
{
	/// <summary>
	/// One breadcrumb element: icon and (unless collapsed) title, its width cut to the element's
	/// FixWidth. The file element prefab also measures texts for the path fitting.
	/// </summary>
	public class TreeTraceElementView : MonoBehaviour, IViewPrefab, IElementsWidthChecker
	{
		[SerializeField] Button button;
		[SerializeField] ZText titleLabel;
		[SerializeField] LayoutElement titleLayout;
		[SerializeField] Image icon;
		[SerializeField] float iconWidth = 24f;
		[SerializeField] float paddingBetweenIconAndText = 4f;
		[SerializeField] float minimalTextWidth = 30f;

		public event Action OnClick;

		public GameObject GAME_OBJ => gameObject;

		public float ElementIconWidth => iconWidth;
		public float PaddingBetweenIconAndText => paddingBetweenIconAndText;
		public float MinimalTextWidth => minimalTextWidth;

		void Awake()
		{
			if (button != null)
				button.onClick.AddListener(() => OnClick?.Invoke());
		}

		public float GetTextPreferredWidth(string text)
		{
			if (titleLabel == null || string.IsNullOrEmpty(text))
				return 0f;
			// The old text is put back so that measuring leaves this view's shown title unchanged;
			// with no label or an empty text the width is 0.
			var old = titleLabel.text;
			titleLabel.text = text;
			var width = titleLabel.preferredWidth;
			titleLabel.text = old;
			return width;
		}

		public void Refresh(ITreeTraceElement element)
		{
			var titled = element as ElementWithTitle;
			var collapsable = element as CollapsableElement;
			bool showTitle = titled != null && (collapsable == null || !collapsable.Collapsed);

			if (titleLabel != null)
			{
				titleLabel.gameObject.SetActive(showTitle);
				titleLabel.text = showTitle ? titled.Title : string.Empty;
			}
			// A value of -1 makes Unity's LayoutElement ignore the preferred width, so an uncut
			// title takes its natural width.
			if (titleLayout != null)
				titleLayout.preferredWidth = showTitle && collapsable != null && collapsable.FixWidth.HasValue ? collapsable.FixWidth.Value : -1f;

		}

		public void SetPosition(float x, float y)
		{
			var rect = transform as RectTransform;
			if (rect != null)
				rect.anchoredPosition = new Vector2(x, y);
			else
				transform.localPosition = new Vector3(x, y, transform.localPosition.z);
		}
	}
}
