/*
 * Sizes a scroll view to the text of a multiline field and scrolls it to the text cursor. Value
 * changes and arrow key presses only set a dirty flag. LateUpdate, while the view is visible,
 * clears the flag and recomputes once, so several changes in one frame cost a single update.
 */
using UnityEngine;
using ui.text;
using UnityEngine.Events;
using ui.common;
using System;
using iGUI;

[RequireComponent(typeof(iGUIScrollView))]
public sealed class MultilineScroller : MonoBehaviour
{
	private iGUIScrollView scrollViewElement;

	[SerializeField]
	private MultilineField inputElement;

	[SerializeField]
	private float minimalElementHeight = 48;

	private bool doesNeedDataUpdate;
	private GUIContent contentCache = new GUIContent();

	private void Awake()
	{
		scrollViewElement = GetComponent<iGUIScrollView>();
		// Without an input field the component turns itself off, so Start's subscriptions and
		// LateUpdate do not run.
		enabled &= inputElement != null;
	}

	private void Start()
	{
		inputElement.valueChangeCallback += (TextControl sender) => { FireDataUpdateRequest(); };
		inputElement.keyPressedCallback += KeyPressedHandler;
	}

	private void KeyPressedHandler(EventWrapper e)
	{
		if (e.Type != EventType.keyDown)
		{
			return;
		}

		KeyCode keyCode = e.KeyCode;
		switch (keyCode)
		{
			case KeyCode.UpArrow:
			case KeyCode.DownArrow:
			case KeyCode.LeftArrow:
			case KeyCode.RightArrow:
				FireDataUpdateRequest();
				break;
		}
	}

	private void UpdateData()
	{
		if (!doesNeedDataUpdate)
		{
			return;
		}

		doesNeedDataUpdate = false;
		UpdateHeight();
	}

	private void UpdateHeight()
	{
		contentCache.text = inputElement.Value;
		// The text height at the field's width plus its top and bottom margins is raised to the
		// minimum. For example, 30 of text plus 4 and 4 gives 38, which becomes 48.
		float elementHeight = inputElement.Style.CalcHeight(contentCache, inputElement.rect.width);
		elementHeight += inputElement.margin.top + inputElement.margin.bottom;
		elementHeight = Mathf.Max(elementHeight, minimalElementHeight);
		inputElement.setHeight(elementHeight);
		scrollViewElement.areaHeight = elementHeight;

		// The cursor position comes from the IMGUI TextEditor state stored under the field's
		// control id.
		Vector2 position = ((TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), inputElement.Id)).graphicalCursorPos;

		scrollViewElement.setVerticalScrollPosition(position.y);
		scrollViewElement.refreshRect();
	}

	private void FireDataUpdateRequest()
	{
		doesNeedDataUpdate = true;
	}

	private void LateUpdate()
	{
		if (!iGUIHelper.IsVisible(scrollViewElement))
		{
			return;
		}

		UpdateData();
	}
}
