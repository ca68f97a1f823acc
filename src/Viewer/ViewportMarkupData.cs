/*
 * Rectangle markup for a viewport area that is not a text element and ignores text extents.
 */
using markup;
using UnityEngine;

public class ViewportMarkupData : RectMarkupData
{
	public ViewportMarkupData(Vector2 center, Vector2 size)
		: base(eRectType.RECT, center, size, 0f, null)
	{
	}

	public override bool IsTextElement()
	{
		return false;
	}

	public override void RefreshWithTextExtents(float tWidth, float tHeight)
	{
	}
}
