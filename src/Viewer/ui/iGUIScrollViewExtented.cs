using iGUI;
using UnityEngine;

namespace ui
{
	/// <summary>
	/// iGUI scroll view that can scroll to a position over a time (eased), and shows a message while
	/// it holds no items (NoElementsMessage; empty: none).
	/// </summary>
	public class iGUIScrollViewExtented : iGUIScrollView
	{
		public const float DefaultScrollTime = 0.3f;

		[SerializeField] iGUILabel noElementsLabel;

		string noElementsMessage = string.Empty;
		Vector2 scrollFrom;
		Vector2 scrollTarget;
		float scrollTime;
		float scrollElapsed = -1f;

		public string NoElementsMessage
		{
			get { return noElementsMessage; }
			set
			{
				noElementsMessage = value ?? string.Empty;
				RefreshNoElementsLabel();
			}
		}

		/// <summary>Scrolls so the position is at the view's top left, clamped to the scrollable area; time 0: at once.</summary>
		public void scrollTo(Vector2 position, float time = DefaultScrollTime)
		{
			var target = new Vector2(
				Mathf.Clamp(position.x, 0f, Mathf.Max(0f, areaWidth - rect.width)),
				Mathf.Clamp(position.y, 0f, Mathf.Max(0f, areaHeight - rect.height)));
			if (time <= 0f)
			{
				scrollElapsed = -1f;
				setScrollPosition(target);
				return;
			}
			scrollFrom = scrollPosition;
			scrollTarget = target;
			scrollTime = time;
			scrollElapsed = 0f;
		}

		void Update()
		{
			RefreshNoElementsLabel();
			if (scrollElapsed < 0f)
				return;
			scrollElapsed += Time.unscaledDeltaTime;
			float t = Mathf.Clamp01(scrollElapsed / scrollTime);
			// Ease out: fast at first, slowing down at the target.
			float eased = 1f - (1f - t) * (1f - t);
			setScrollPosition(Vector2.Lerp(scrollFrom, scrollTarget, eased));
			if (t >= 1f)
				scrollElapsed = -1f;
		}

		void RefreshNoElementsLabel()
		{
			if (noElementsLabel == null)
				return;
			bool show = !string.IsNullOrEmpty(noElementsMessage) && (items == null || items.Length == 0);
			noElementsLabel.setEnabled(show);
			if (show)
				noElementsLabel.setLabel(noElementsMessage);
		}
	}
}
