using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ui5
{
	/// <summary>
	/// A scrolled list of rows of their own heights (uGUI): rows not filtered out are stacked from the
	/// top; only the rows inside the viewport (plus a margin) have views. Changes are laid out once per
	/// frame after SetDirty.
	/// </summary>
	public class CustomHeightListBuilder5 : MonoBehaviour, IListBuilder
	{
		[SerializeField] ScrollRect scrollRect;
		[SerializeField] RectTransform content;
		[SerializeField] float margin = 100f;

		IElementsHolderCustom list;
		bool dirty;
		bool isActive = true;
		readonly List<float> tops = new List<float>();

		public bool IsActive
		{
			get { return isActive; }
			set { isActive = value; }
		}

		RectTransform Content => content != null ? content : (scrollRect != null ? scrollRect.content : transform as RectTransform);

		void Awake()
		{
			if (scrollRect != null)
				scrollRect.onValueChanged.AddListener(v => dirty = true);
		}

		public void LinkList(IElementsHolderCustom elementsHolderCustom)
		{
			list = elementsHolderCustom;
			SetDirty();
		}

		public void SetDirty()
		{
			dirty = true;
		}

		public void ScrollToTop()
		{
			if (scrollRect != null)
				scrollRect.verticalNormalizedPosition = 1f;
			SetDirty();
		}

		public void FocusOnElem(IDrawableCustomHeight elem, float time, bool forceFocusOnTop, bool tryExecuteThisFrame, bool centerOnElement)
		{
			Layout();
			if (list == null || scrollRect == null)
				return;
			for (int i = 0; i < list.Count; i++)
			{
				if (list.Get(i) != elem)
					continue;
				float total = Content.sizeDelta.y;
				float viewport = scrollRect.viewport != null ? scrollRect.viewport.rect.height : (scrollRect.transform as RectTransform).rect.height;
				if (total <= viewport)
					return;
				float target = tops[i];
				if (centerOnElement)
					target -= (viewport - elem.height) / 2f;
				else if (!forceFocusOnTop)
				{
					float current = (1f - scrollRect.verticalNormalizedPosition) * (total - viewport);
					if (target >= current && target + elem.height <= current + viewport)
						return;
					if (target > current)
						target = target + elem.height - viewport;
				}
				scrollRect.verticalNormalizedPosition = 1f - Mathf.Clamp01(target / (total - viewport));
				SetDirty();
				if (tryExecuteThisFrame)
					Layout();
				return;
			}
		}

		void LateUpdate()
		{
			if (dirty)
				Layout();
		}

		void Layout()
		{
			dirty = false;
			tops.Clear();
			if (list == null)
				return;

			float y = 0f;
			for (int i = 0; i < list.Count; i++)
			{
				var elem = list.Get(i);
				tops.Add(y);
				if (!elem.isFiltered)
					y += elem.height;
			}
			var parent = Content;
			parent.sizeDelta = new Vector2(parent.sizeDelta.x, y);

			float viewTop = 0f, viewBottom = float.MaxValue;
			if (scrollRect != null)
			{
				float viewport = scrollRect.viewport != null ? scrollRect.viewport.rect.height : (scrollRect.transform as RectTransform).rect.height;
				viewTop = (1f - scrollRect.verticalNormalizedPosition) * Mathf.Max(0f, y - viewport) - margin;
				viewBottom = viewTop + viewport + 2f * margin;
			}

			for (int i = 0; i < list.Count; i++)
			{
				var elem = list.Get(i);
				bool visible = isActive && !elem.isFiltered && tops[i] + elem.height >= viewTop && tops[i] <= viewBottom;
				if (visible)
				{
					if (!elem.IsViewExist)
						elem.Create(parent);
					elem.SetPosition(0f, -tops[i]);
				}
				else if (elem.IsViewExist)
					elem.Release();
			}
		}
	}
}
