using UnityEngine;
using info;

namespace ui5
{
	/// <summary>A group delimiter row of a uGUI list: a line with an optional caption, of the height given.</summary>
	public class DelimeterView5 : MonoBehaviour, IDelimiterView
	{
		[SerializeField] ZText label;
		[SerializeField] float heightWithoutText = 9f;
		[SerializeField] float heightWithText = 30f;

		public float HeightWithoutText => heightWithoutText;
		public float HeightWithText => heightWithText;

		public void Refresh(string text, bool labelVisible, float height)
		{
			if (label != null)
			{
				label.gameObject.SetActive(labelVisible);
				label.text = labelVisible ? text : string.Empty;
			}
			var rect = transform as RectTransform;
			if (rect != null)
				rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
		}

		public void SetPosition(float x, float y)
		{
			var rect = transform as RectTransform;
			if (rect != null)
				rect.anchoredPosition = new Vector2(x, y);
		}
	}
}
