/*
 * A modal dialog asks for a new project title. Show stores the finish and cancel callbacks and
 * prefills the title. Confirm passes the field's value to the finish callback, cancel calls the
 * cancel callback, and both hide the dialog. Edits and visibility changes only set dirty flags,
 * which Update applies once per frame while the dialog is visible. Return and Escape reach confirm
 * and cancel through the input consumer. A coroutine checks the layout container's position each
 * second and repositions the content when it moves, for example when the on-screen keyboard
 * appears.
 */
using System.Collections;
using System.Collections.Generic;
using aux;
using iGUI;
using input2;
using ui;
using ui.common;
using ui.text;
using UnityEngine;

public class ProjectSaveAsMessage : MonoBehaviour, IToggleConsumer, IConsumer
{
	[SerializeField]
	public iGUIElement container;

	[SerializeField]
	private iGUIElement messageContainer;

	[SerializeField]
	private iGUIElement message;

	[SerializeField]
	private iGUIElement iosLayoutContainer;

	[SerializeField]
	private Element blocker;

	[SerializeField]
	private Element confirm;

	[SerializeField]
	private Element cancel;

	[SerializeField]
	private iGUIScrollView scroll;

	[SerializeField]
	private MultilineField textField;

	private System.Action<string> onFinish;

	private System.Action onCancel;

	/// <summary>
	/// The last measured height of the title text; only a change in it queues a reposition.
	/// </summary>
	private float lastTextHeight;

	private GUIContent _content = new GUIContent();

	private string _newProjectTitle;

	/// <summary>
	/// Mirrors IsVisible and is registered with iGUIHelper in Awake.
	/// </summary>
	private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

	private bool doesNeedRefreshUI = true;

	private bool doesNeedRepositionContent = true;

	private List<TriggerData> triggers;

	private string NewProjectTitle
	{
		get
		{
			return _newProjectTitle;
		}
		set
		{
			if (!(_newProjectTitle == value))
			{
				_newProjectTitle = value;
				FireRefreshRequest();
				_content.text = _newProjectTitle;
				// The text is measured at the field's current width. A title that wraps onto a new
				// line changes the height and queues a reposition, while an edit within one line
				// only queues a refresh.
				float textHeight = textField.Style.CalcHeight(_content, ((iGUIElement)textField).getAbsoluteRectNonScaled().width);
				if (lastTextHeight != textHeight)
				{
					lastTextHeight = textHeight;
					FireRepositionRequest();
				}
			}
		}
	}

	bool IToggleConsumer.IsActive
	{
		get
		{
			return IsVisible;
		}
	}

	void IConsumer.Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
		// After the triggers run, all input is marked consumed, whether or not a trigger matched.
		inputData.ConsumeAllData();
	}

	void IConsumer.Fill(Input2Log log)
	{
		log.Add("Save Project As");
		TriggerData.Fill(log, triggers, true);
	}

	private void InitHotkeys()
	{
		triggers = new List<TriggerData>();
		// Return is bound to confirm and Escape to cancel, both with full-match options.
		triggers.Add(TriggerData.Generate(confirm, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
		triggers.Add(TriggerData.Generate(cancel, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
	}

	public bool IsVisible
	{
		get
		{
			return container.enabled;
		}
		private set
		{
			if (container.enabled != value)
			{
				container.enabled = value;
				// On opening, the field gets focus and a refresh is queued so it shows the current
				// title.
				if (container.enabled)
				{
					((Area)textField).focus();
					FireRefreshRequest();
				}
				VisibleProp.Value = value;
			}
		}
	}

	private void Awake()
	{
		InitHotkeys();
		blocker.clickCallback += new System.Action(delegate
		{
		});
		confirm.clickCallback += new System.Action(confirm_clickCallback);
		cancel.clickCallback += new System.Action(cancel_clickCallback);
		textField.valueChangeCallback += new System.Action<TextControl>(OnMessageTextChanged);
		iGUIHelper.RegisterMsg(VisibleProp, true, this);
	}

	private void Start()
	{
		StartCoroutine(CheckIfKeyboardIsOut());
	}

	public void Show(string str, System.Action<string> onFinish, System.Action onCancel = null)
	{
		this.onFinish = onFinish;
		this.onCancel = onCancel;
		NewProjectTitle = str;
		IsVisible = true;
	}

	public void ForceClose()
	{
		// The callbacks are dropped before hiding, so neither one runs on a forced close.
		onFinish = null;
		onCancel = null;
		IsVisible = false;
	}

	private void cancel_clickCallback()
	{
		if (onCancel != null)
		{
			onCancel();
		}
		IsVisible = false;
	}

	private void confirm_clickCallback()
	{
		if (onFinish != null)
		{
			onFinish(textField.Value);
		}
		IsVisible = false;
	}

	private void OnMessageTextChanged(TextControl text)
	{
		// Typing feeds NewProjectTitle, which queues a refresh and, if the wrapped height changes,
		// a reposition.
		NewProjectTitle = ((TextControl)text).Title;
	}

	private void Update()
	{
		if (IsVisible)
		{
			// Flags are cleared only after being applied while visible, so requests made while
			// hidden wait until the dialog is shown.
			if (doesNeedRefreshUI)
			{
				Refresh();
				doesNeedRefreshUI = false;
			}
			if (doesNeedRepositionContent)
			{
				RepositionContent();
				doesNeedRepositionContent = false;
			}
		}
	}

	public void FireRefreshRequest()
	{
		doesNeedRefreshUI = true;
	}

	private void Refresh()
	{
		((TextControl)textField).Title = NewProjectTitle;
	}

	public void FireRepositionRequest()
	{
		doesNeedRepositionContent = true;
	}

	private void RepositionContent()
	{
		float contentHeight = 0f;
		float top = 0f;
		((iGUIElement)textField).setY(top);
		contentHeight += top;
		GUIContent content = new GUIContent(textField.Value);
		GUIStyle style = ((Element)textField).Style;
		Rect absoluteRectNonScaled = ((iGUIElement)textField).getAbsoluteRectNonScaled();
		float textHeight = style.CalcHeight(content, absoluteRectNonScaled.width);
		// The field is 18 taller than its text; for example, a text height of 40 gives a field
		// height of 58.
		textHeight += 18f;
		((iGUIElement)textField).setHeight(textHeight);
		contentHeight += textHeight;
		// The scroll position moves by the same amount the content grew or shrank. For example,
		// growing from 58 to 76 scrolls down 18.
		float heightChange = contentHeight - scroll.areaHeight;
		scroll.areaHeight = contentHeight;
		scroll.setVerticalScrollPosition(scroll.scrollPosition.y + heightChange);
		int topMargin = 128;
		Rect layoutRect = iosLayoutContainer.getAbsoluteRectNonScaled();
		// When the layout container's y is -30 or less, the bottom margin becomes the keyboard
		// height; otherwise it is 128.
		int bottomMargin = ((!(layoutRect.y > -30f)) ? aux.Singleton<iOSLayoutCorrector>.Instance.TouchScreenKeyboardHeight : 128);
		messageContainer.setMargin(new RectOffset(0, 0, topMargin, bottomMargin));
		float height = messageContainer.getAbsoluteRectNonScaled().height;
		// The panel is the content plus 48 above and 48 below, capped at the container height. For
		// example, content of 58 gives 154.
		float panelHeight = Mathf.Min(48f + contentHeight + 48f, height);
		message.setHeight(panelHeight);
		messageContainer.container.refreshRect();
	}

	private IEnumerator CheckIfKeyboardIsOut()
	{
		// The first sample is taken at start; later samples are compared only while the dialog is
		// visible.
		float lastContainerY = iosLayoutContainer.getAbsoluteRectNonScaled().y;
		while (true)
		{
			if (IsVisible)
			{
				float y = iosLayoutContainer.getAbsoluteRectNonScaled().y;
				if (!Mathf.Approximately(lastContainerY, y))
				{
					lastContainerY = y;
					FireRepositionRequest();
				}
			}
			yield return new WaitForSeconds(1f);
		}
	}
}
