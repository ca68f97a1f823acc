/*
 * Spreads a toolbar's child items horizontally once at Start, also in edit mode, and does nothing
 * with fewer than two items. If the gap between items would be at most 3 units, items run from a
 * 3-unit left margin with that gap. Otherwise the free width is split into equal gaps before,
 * between and after the items.
 */
using iGUI;
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(iGUIElement))]
public class ToolbarCenter : MonoBehaviour
{
	iGUIElement caller;

	void Awake()
	{
		caller = GetComponent<iGUIElement>();
	}

	void Start()
	{
		Reposition();
	}

	void Reposition()
	{
		if (caller.items.Length < 2)
		{
			return;
		}

		float minSpacing = 3;
		float size = 0;

		foreach (var item in caller.items)
		{
			size += item.positionAndSize.width;
		}

		// Example: width 200 and three 40-wide items give size 120 and spacing (200−6−120)/2 = 37;
		// that is above 3, so the else branch uses (200−120)/4 = 20 and places the items at x 20,
		// 80 and 140.
		float spacing = (caller.rect.width - 2 * minSpacing - size) / (caller.items.Length - 1);

		if (spacing <= minSpacing)
		{
			float acc = 0;
			for (int i = 0; i < caller.items.Length; i++)
			{
				caller.items[i].setX((int)(minSpacing + acc + spacing * i));
				acc += caller.items[i].positionAndSize.width;
			}
		}
		else
		{
			spacing = (caller.rect.width - size) / (caller.items.Length + 1);
			float acc = 0;

			for (int i = 0; i < caller.items.Length; i++)
			{
				caller.items[i].setX((int)(spacing + acc + spacing * i));
				acc += caller.items[i].positionAndSize.width;
			}
		}
	}
}
