/*
 * A notification panel with a done button and a don't-notify button, which forward their clicks to
 * OnDone and OnDontNotify. Showing the panel resizes its container to fit the label's localized
 * text.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;

public class UndoNotification : MonoBehaviour
{
	public event Action OnDone;
	public event Action OnDontNotify;

	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private Element notifLabel;

	[SerializeField]
	private Element doneBtn;

	[SerializeField]
	private Element dontNotifyBtn;

	private int btnsHeight = 48;

	private void Start()
	{
		doneBtn.clickCallback += new Action(DoneBtn_clickCallback);
		dontNotifyBtn.clickCallback += new Action(DontNotifyBtn_clickCallback);
	}

	public bool Visible
	{
		get
		{
			return container.enabled;
		}
		set
		{
			// Hiding only disables the container; the resize runs only when the panel is shown.
			container.enabled = value;
			if (value)
			{
				Reposition();
			}
		}
	}

	private void Reposition()
	{
		GUIContent content = new GUIContent(notifLabel.LocalazedText);
		GUIStyle style = notifLabel.Style;
		Rect absoluteRectNonScaled = ((iGUIElement)notifLabel).getAbsoluteRectNonScaled();
		float height = style.CalcHeight(content, absoluteRectNonScaled.width);
		// Height is the measured text plus the label's top offset, a 9 gap and the 48 button row.
		// For example, text of 40 at y 12 gives 109.
		height += ((iGUIElement)notifLabel).positionAndSize.y + 9f + (float)btnsHeight;
		container.setHeight(height);
	}

	private void DontNotifyBtn_clickCallback()
	{
		Action onDontNotify = this.OnDontNotify;
		if (onDontNotify != null)
		{
			onDontNotify();
		}
	}

	private void DoneBtn_clickCallback()
	{
		Action onDone = this.OnDone;
		if (onDone != null)
		{
			onDone();
		}
	}
}
