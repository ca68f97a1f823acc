/*
 * Modal window shown while the user logs into Procore in a browser. LoginToProcore stores a
 * callback and returns true at once if already logged in. Otherwise it shows the window, shows an
 * info message, and opens the login URL. Procore's OnLoggedIn event hides the window and reports
 * true. Cancelling through the cancel element or Escape hides it and reports false, unless the
 * caller suppressed the callback. While visible, the window listens to Trace errors, warnings and
 * information to show messages. Setters only raise a repaint flag, which Update consumes once per
 * frame while the window is visible.
 */
using static amazon.lib.Procore;
using aux;
using input2;
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;

[RequireComponent(typeof (TransparencyAnimation))]
[RequireComponent(typeof (Area))]
public sealed class ProcoreLoginWindow : MonoBehaviour, IToggleConsumer
{
	#region inspector fields

	[Header("Common")]

	[SerializeField]
	Element messageElement;

	[SerializeField]
	Animatable indicator;

	[SerializeField]
	Area cancelElement;

	[SerializeField]
	FontStyle errorMessageFontStyle;

	[Header("Errors")]
	[SerializeField]
	Color errorMessageColor = Color.yellow;
	
	[SerializeField]
	Color infoMessageColor = Color.grey;

	[SerializeField]
	FontStyle infoMessageFontStyle = FontStyle.Italic;
	#endregion

	#region internal fields

	#region repaint

	/// <summary>
	/// Dirty flag set by the message and state setters and cleared by Update after one Repaint.
	/// Repaints requested while hidden wait until the window is shown again.
	/// </summary>
	bool doesNeedRepaint = false;

	Color messageColor;

	FontStyle messageFontStyle;

	string messageSilence;
	#endregion

	#region state

	enum VisualStateEnum
	{
		/// <summary>
		/// None is the hidden state. Hiding the window always resets to it.
		/// </summary>
		None= -1,
		LoggedInProccess,
		ShowMessage
	}

	private VisualStateEnum _visualState = VisualStateEnum.None;

	/// <summary>
	/// Decides whether CancelHandler invokes the callback. Each LoginToProcore resets it to true,
	/// and Cancel(false) clears it.
	/// </summary>
	private bool _doesCallFinishCallback = true;

	Action<bool> _finishCallback;
	#endregion

	Animatable transparencyAnimation;
	#endregion

	#region public properties

	public bool IsActive
	{
		get { return IsVisible; }
	}


	public bool IsVisible
	{
		get { return transparencyAnimation.Visible; }
		private set
		{
			if (IsVisible == value)
				return;

			// Showing the window subscribes to Trace and requests a repaint. Hiding it resets the
			// state to None and unsubscribes, so messages logged while hidden are not shown.
			transparencyAnimation.Visible = value;

			if (IsVisible)
			{
                SubscribeTrace();
				FireRepaintRequest();
			}
			else
			{
				VisualState = VisualStateEnum.None;
				UnSubscribeTrace();
			}
		}
	}
	#endregion

	#region public methods

	public void FireRepaintRequest()
	{
		doesNeedRepaint = true;
	}
	#endregion

	#region repainters

	void Repaint()
	{
		// The busy indicator is visible only during the login wait. Showing an error switches it
		// off.
		indicator.Holder.enabled = VisualState == VisualStateEnum.LoggedInProccess;

		messageElement.LabelColor = messageColor;
		messageElement.Style.fontStyle = messageFontStyle;
		messageElement.Title = Message;
	}
	#endregion

	#region instance

	public static ProcoreLoginWindow Instance
	{
		get
		{
			return Singleton<ProcoreLoginWindow>.Instance;
		}
	}
	#endregion

	#region state controll

	VisualStateEnum VisualState
	{
		get
		{
			return _visualState;
		}
		set
		{
			if (_visualState == value)
				return;

			_visualState = value;
			FireRepaintRequest();
		}
	}
	#endregion

	#region message

	string Message
	{
		get
		{
			return messageSilence;
		}
		set
		{
			messageSilence = value;
			FireRepaintRequest();
		}
	}

	string ErrorMessage
	{
		get
		{
			return Message;
		}
		set
		{
			// Colour and style are set before Message, so the repaint that Message requests uses
			// the error look. The state then moves to ShowMessage, which hides the indicator.
			messageColor = errorMessageColor;
			messageFontStyle = errorMessageFontStyle;
			Message = value;
			VisualState = VisualStateEnum.ShowMessage;
		}
	}

	string InfoMessage
	{
		get
		{
			return Message;
		}
		set
		{
			// Unlike ErrorMessage, this leaves VisualState alone, so the indicator keeps spinning
			// while an info message shows.
			messageColor = infoMessageColor;
			messageFontStyle = infoMessageFontStyle;
			Message = value;
		}
	}
	#endregion

	#region window controll

	public void LoginToProcore(Action<bool> finishCallback, bool forceReLogin = false)
	{
		_finishCallback = finishCallback;
		_doesCallFinishCallback = true;

		// When already logged in and not forced, the callback gets true and the window is never
		// shown.
		if (!forceReLogin && amazon.lib.Procore.IsLoggedIn)
		{
			if (_finishCallback != null)
				_finishCallback.Invoke(true);
			return;
		}

		IsVisible = true;

		VisualState = VisualStateEnum.LoggedInProccess;

		InfoMessage = UserText.GetLocalizedString(@"A browser window must have opened just now. Please follow the instructions there.");
		string url = amazon.lib.Procore.LoggedInUrl();
		// The window is visible and subscribed to Trace by now, so this error reaches ReceiveError
		// and replaces the info text in the window itself.
		if (!UnityHelpers.OpenURL(url))
		{
			string title = string.Format(UserText.GetLocalizedString("Unable to open url:\n{0}"),  url);
			Trace.Error(title);
		};
	}

	void OnLoggedInHandler()
	{

		// Login events that arrive while the window is hidden, for example after a cancel, are
		// ignored and do not invoke the callback.
		if (!IsVisible)
			return;

		IsVisible = false;
		if (_finishCallback != null)
			_finishCallback.Invoke(true);
	}

	/// <summary>
	/// Cancel(false) hides the window without notifying the caller. The suppression lasts until the
	/// next LoginToProcore.
	/// </summary>
	public void Cancel(bool doesCallFinishCallback)
	{
		_doesCallFinishCallback = doesCallFinishCallback;
		CancelHandler();
	}
	#endregion

	#region unity events

	void Start()
	{
		// Binds Escape to the cancel element, so it acts like clicking cancel.
		triggers = new List<TriggerData>() { TriggerData.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape)) };
		transparencyAnimation = GetComponent<Animatable>();
		cancelElement.clickCallback += CancelHandler;
		var bodyArea = GetComponent<Area>();
		bodyArea.clickCallback += () => { };
		// Subscribes to the static OnLoggedIn event. OnDestroy removes the handler, so the static
		// event does not keep calling a destroyed window.
		amazon.lib.Procore.OnLoggedIn += OnLoggedInHandler;
	}

	void OnDestroy()
	{
		amazon.lib.Procore.OnLoggedIn -= OnLoggedInHandler;
	}

	void Update()
	{
		if (!IsVisible)
			return;

		if (doesNeedRepaint)
		{
			Repaint();
			doesNeedRepaint = false;
		}
	}
	#endregion

	#region handlers

	void CancelHandler()
	{
		IsVisible = false;

		if (_doesCallFinishCallback && _finishCallback != null)
			_finishCallback.Invoke(false);
	}

	void ReceiveError(string message, string title)
	{
		ErrorMessage = message;
	}

	void ReceiveInformation(string message, string title)
	{
		InfoMessage = message;
	}
    #endregion

    #region messages subscription
    void SubscribeTrace()
    {
        Trace.ErrorReceiver += ReceiveError;
        // Warnings go through ReceiveError, so they show in the error colour and style and also
        // stop the busy indicator.
        Trace.WarningReceiver += ReceiveError;
        Trace.InformationReceiver += ReceiveInformation;
    }

    void UnSubscribeTrace()
    {
        Trace.ErrorReceiver -= ReceiveError;
        Trace.WarningReceiver -= ReceiveError;
        Trace.InformationReceiver -= ReceiveInformation;
    }
    #endregion

    #region Input2
    List<TriggerData> triggers;

    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        // After its own triggers are checked, the window marks the rest of the input data
        // consumed.
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("ProcoreLoginWindow");
        TriggerData.Fill(log, triggers, true);
    }
    #endregion
}
