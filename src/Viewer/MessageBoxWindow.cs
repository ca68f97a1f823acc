/*
 * Shows one modal message box in information, error or confirmation mode and reports the user's
 * choice through a single Action<bool> callback. Each Show method first asks FeaturesController to
 * switch to the MEASSAGE_BOX screen. It then sets State, callback and Message, and sets Visible,
 * whose setter calls Refresh to restyle the buttons and size the window to the text. Closing
 * through the OK or Cancel buttons, their Return and Escape triggers, or ApplyDecision hides the
 * box before the callback runs. Hiding while the box is the current screen reverts the
 * FeaturesController state, and leaving that screen by another route also hides the box.
 */
using UnityEngine;
using ui.common;
using iGUI;
using application.logic;
using input2;
using System.Collections.Generic;
using System;
using aux;


[RequireComponent(typeof(TransparencyAnimation))]
[RequireComponent(typeof(Area))]
public class MessageBoxWindow : MonoBehaviour, IToggleConsumer
{
	public static MessageBoxWindow Instance { get { return aux.Singleton<MessageBoxWindow>.Instance; } }
	[SerializeField]
	Element title;

	[SerializeField]
	Element messageLabel;

	[SerializeField]
	iGUI.iGUIElement messageWindowContainer;

	[SerializeField]
	iGUI.iGUIElement gestureBlocker;
	public iGUI.iGUIElement GestureBlockerElement { get { return gestureBlocker; } }

	[SerializeField]
	Element okButton;

	[SerializeField]
	Element cancelButton;

	[SerializeField]
	Element icon;

	[SerializeField]
	Texture2D informationIcon;

	[SerializeField]
	Texture2D errorIcon;

	[SerializeField]
	Texture2D confirmationIcon;

	
	/// <summary>
	/// Built in Awake; pairs the OK button with Return and the Cancel button with Escape, and
	/// Consume and Fill pass this list on.
	/// </summary>
	List<TriggerData> triggers = null;
	MessageBoxState state = MessageBoxState.none;

	delegate void Responce();

	/// <summary>
	/// Each Show call replaces it, so only the latest caller hears the result: true for OK and
	/// false for Cancel. It is not cleared after it runs.
	/// </summary>
	Action<bool> callback;
	Animatable transparencyAnimation;

	/// <summary>
	/// Setting true while already visible still calls Refresh, so a second Show while open repaints
	/// the new text. Hiding reverts the FeaturesController state only if the message box is still
	/// the current screen, so a state that another screen already took is not undone.
	/// </summary>
	public bool Visible
	{
		get { return transparencyAnimation.Visible; }
		set 
		{
			if(Visible == value)
			{
				if(value)
				{
					Refresh();
				}
				return;
			}
			if(!value && aux.Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MEASSAGE_BOX)
			{
				aux.Singleton<FeaturesController>.Instance.RevertState();
			}
			transparencyAnimation.Visible = value;
			if(Visible)
			{
				Refresh();
			}
		}
	}

	bool IToggleConsumer.IsActive
	{
		get 
		{
			return Visible;
		}
	}
	
	void IConsumer.Consume(IReusableData inputData)
	{
		// The triggers get the input first, and ConsumeAllData is called on it only after they
		// have run.
		Strategy.Consume(inputData, triggers);
		inputData.ConsumeAllData();
	}
	
	void IConsumer.Fill(Input2Log log)
	{
		log.Add("Common Message Box");
		TriggerData.Fill(log, triggers, true);
	}

	void InitHotkeys()
	{
		triggers = new List<TriggerData>();
		triggers.Add(GetTrigger_Ok());
		triggers.Add(GetTrigger_Cancel());
	}

	TriggerData GetTrigger_Ok()
	{
		return TriggerData.Generate(okButton, new HotKeyConfig(KeyCode.Return));
	}

	TriggerData GetTrigger_Cancel()
	{
		return TriggerData.Generate(cancelButton, new HotKeyConfig(KeyCode.Escape));
	}

	/// <summary>
	/// Maximum window height; the text area gets this minus toolbarsHeight, 512 - 98 = 414.
	/// </summary>
	const float panelHeight = 512;
	const float toolbarsHeight = 98;
	/// <summary>
	/// Several names share a value, so Ok and Continue both mean 0, and Cancel, Abort and No all
	/// mean 1.
	/// </summary>
	public enum UserDecisionEnum
	{
		None = -1,
		Ok = 0,
		Continue = 0,
		Cancel = 1,
		Abort = 1,
		No = 1,
		Terminate = 2,
		Decision3 = 3,
		Decision4 = 4
	};

	enum MessageBoxState
	{
		none,
		information,
		error,
		confirmation
	};

	MessageBoxState State
	{
		get 
		{
			return state;
		}
		set
		{
			if(state == value)
			{
				return;
			}
			state = value;
		}
	}

	void Awake()
	{
        // Triggers are built first so Consume and Fill have a list once Awake has run.
        InitHotkeys();
		if(gestureBlocker == null)
		{
			Debug.LogError("message box gestureBlocker == null");
		}

		transparencyAnimation = GetComponent<Animatable>();
		if(okButton != null)
		{
			okButton.clickCallback += okButtonCallBack;
		}
		if(cancelButton != null)
		{
			cancelButton.clickCallback += cancelButtonCallBack;
		}

		Area area = GetComponent<Area>();
		area.clickCallback += () =>
		{
		};

		// Hides the box whenever the screen leaves MEASSAGE_BOX by any route. The Visible setter
		// reverts the state only if it still reads MEASSAGE_BOX.
		aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += (ScreensEnum from, ScreensEnum to) => 
		{
			if(from != ScreensEnum.MEASSAGE_BOX)
			{
				return;
			}
			Visible = false;
		};
	}

	void Start () 
	{
	
	}

	public void ShowInformation(string message, params object[] args)
	{
		ShowInformation(null, message, args);
	}

	/// <summary>
	/// If ChangeCurrentState refuses, the call goes on only when the box is already the current
	/// screen, so a new message replaces the shown one and its callback. Otherwise the request is
	/// dropped and _callback is never called.
	/// </summary>
	public void ShowInformation(Action<bool> _callback, string message, params object[] args)
	{
		if(!aux.Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.MEASSAGE_BOX))
		{
			if(aux.Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
			{
				return;
			}
		}

		okButton.Title = UserText.OK;
		State = MessageBoxState.information;
		callback = _callback;
		// Formats only when arguments are given, so a message with literal braces and no args is
		// shown unchanged. For example, ("{0} files", 3) becomes "3 files".
		Message = (args!=null && args.Length>0) ? string.Format(message, args) : message;
		Visible = true;
	}

	public void ShowError(string message, params object[] args)
	{
		ShowError(null, message, args);
	}

	/// <summary>
	/// Same gatekeeping as ShowInformation; Refresh later disables Cancel for the error state.
	/// </summary>
	public void ShowError(Action<bool> _callback, string message, params object[] args)
	{
		if(!aux.Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.MEASSAGE_BOX))
		{
			if(aux.Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
			{
				return;
			}
		}

		okButton.Title = UserText.OK;
		State = MessageBoxState.error;
		callback = _callback;
		Message = (args!=null && args.Length>0) ? string.Format(message, args) : message;
		Visible = true;
	}

	public void ShowConfirmation(string message, string titleOk, string titleCancel, Action<bool> _callback)
	{
		if(!aux.Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.MEASSAGE_BOX))
		{
			if(aux.Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
			{
				return;
			}
		}
		// Unlike the other modes, confirmation sets both button titles here and uses the message
		// without formatting.
		State = MessageBoxState.confirmation;
		callback = _callback;
		Message = message;
		okButton.Title = titleOk;
		cancelButton.Title = titleCancel;
		Visible = true;
	}

	public void ShowConfirmation(string message, Action<bool> _callback)
	{
		ShowConfirmation(message, UserText.OK, UserText.Cancel, _callback);
	}

	public void ApplyDecision(UserDecisionEnum decision)
	{
		// Because the enum shares values, Continue takes the Ok case, and Abort and No take the
		// Cancel case. Every other value only hides the box and does not call the callback.
		switch(decision)
		{
		case UserDecisionEnum.Ok:
			okButtonCallBack();
			break;
		case UserDecisionEnum.Cancel:
			cancelButtonCallBack();
			break;
		default:
			OnClose();
			break;
		}
	}

	/// <summary>
	/// Hides before invoking the callback, so a callback that opens another message box leaves the
	/// new one visible.
	/// </summary>
	void okButtonCallBack()
	{
		Visible = false;
		if(callback != null)
		{
			callback(true);
		}
	}

	void cancelButtonCallBack()
	{
		Visible = false;
		if(callback != null)
		{
			callback(false);
		}
	}

	void OnClose()
	{
		Visible = false;
	}
	
	/// <summary>
	/// Holds the already formatted text; Refresh reads it each time the box is shown.
	/// </summary>
	public string Message{ get; private set; }

	void Refresh()
	{
		RefreshElemenents();
		RefreshMessage(Message);
	}

	void RefreshElemenents()
	{
		// Confirmation puts OK at x 0 with Cancel enabled. Error and information put OK at 0.5 and
		// disable Cancel, and any state that is not confirmation or error gets the information
		// look.
		if(State == MessageBoxState.confirmation)
		{
			title.Title = UserText.ConfirmationTitle;
			icon.Style.normal.background = confirmationIcon;
			okButton.setX(0.0f);
			cancelButton.setEnabled(true);
		}
		else if(State == MessageBoxState.error)
		{
			title.Title = UserText.ErrorTitle;
			icon.Style.normal.background = errorIcon;
			okButton.setX(0.5f);
			cancelButton.setEnabled(false);
		}
		else
		{
			title.Title = UserText.InfomationTitle;
			icon.Style.normal.background = informationIcon;
			okButton.setX(0.5f);
			cancelButton.setEnabled(false);
		}
	}

	void RefreshMessage (string text) 
	{
		if(messageLabel == null)
		{
			return;
		}
			
		// Clipping and MaxElementHeight keep the label within 414, so long text cannot grow past
		// the panel.
		messageLabel.Style.clipping = TextClipping.Clip;
		messageLabel.isSrinked = true;
		messageLabel.MaxElementHeight = panelHeight - toolbarsHeight;
		messageLabel.Title = text;
		RefreshLayout();
	}

	void RefreshLayout()
	{
		// Measures the rendered text at the label's width, adds 2, caps it at 414 and sizes the
		// container to text plus toolbars. For example, text measuring 100 gives 102 + 98 = 200,
		// and any text measuring over 412 gives 512.
		float textWidth = messageLabel.rect.width;
		float textHeight = iGUIHelper.CalculateHeight(messageLabel.RenderedText, messageLabel.Style, textWidth) + 2f;
		textHeight = Mathf.Min(textHeight, panelHeight - toolbarsHeight);
		messageWindowContainer.setHeight(textHeight + toolbarsHeight);
	}
}
