/*
 * Each Login call ends any pending sign-in as failed, subscribes a handler to the service's
 * logged-in event, shows the window and opens the URL. Finish is the single exit: the event,
 * Cancel, Escape and a failed Forge URL request all reach it. A non-null finishCallback marks a
 * sign-in in progress, and that also drives the repeated connection check in Update.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Modal sign-in to a connected service (Box, Procore, Forge): opens the service's sign-in page in
/// the browser and waits for the service's logged-in event (the connections asked again every 2 s),
/// or for Cancel / Escape. An existing session answers at once unless a new sign-in is forced.
/// </summary>
public sealed class IntegrationLoginWindow : MonoBehaviour, IToggleConsumer
{
	[SerializeField] Canvas canvas;
	[SerializeField] RectTransform windowRect;
	[SerializeField] ZText messageLabel;
	[SerializeField] Button cancelBtn;
	[SerializeField] float wideScreenWidth = 640f;
	[SerializeField] float narrowWidth = 400f;

	public static IntegrationLoginWindow Instance => Singleton<IntegrationLoginWindow>.Instance;

	Action<bool> finishCallback;
	Action unsubscribe;
	List<TriggerData> triggers;

	public bool IsVisible => canvas != null && canvas.enabled;

	void Start()
	{
		cancelBtn.onClick.AddListener(Cancel);
		// Escape is bound to the cancel button, so it ends the sign-in like Cancel; the trigger is
		// only consumed while the window is visible, through IsActive.
		triggers = new List<TriggerData> { TriggerData.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape)) };
		Input2.Instance.RegisterMainLogic(this);
	}

	float nextAsk;

	void Update()
	{
		// While the window waits, the connections are asked again: the account is connected in the browser.
		if (finishCallback == null || Time.realtimeSinceStartup < nextAsk)
			return;
		// With the 2 s step, an ask at 10.0 s makes the next one come at 12.0 s or later; the
		// first waiting frame asks at once unless an earlier ask is still under 2 s old.
		nextAsk = Time.realtimeSinceStartup + 2f;
		amazon.lib.AccountManager.OnConnectionEstablished();
	}

	void OnDestroy()
	{
		unsubscribe?.Invoke();
		unsubscribe = null;
	}

	public void LoginToBox(Action<bool> onDone, bool forceReLogin)
	{
		Login(onDone, forceReLogin, true, amazon.lib.Box.IsLoggedIn,
			h => amazon.lib.Box.OnLoggedIn += h, h => amazon.lib.Box.OnLoggedIn -= h,
			open => open(amazon.lib.Box.LoggedInUrl()));
	}

	public void LoginToProcore(Action<bool> onDone, bool forceReLogin = false, bool wideScreen = true)
	{
		Login(onDone, forceReLogin, wideScreen, amazon.lib.Procore.IsLoggedIn,
			h => amazon.lib.Procore.OnLoggedIn += h, h => amazon.lib.Procore.OnLoggedIn -= h,
			open => open(amazon.lib.Procore.LoggedInUrl()));
	}

	public void LoginToForge(Action<bool> onDone, bool forceReLogin = false)
	{
		Login(onDone, forceReLogin, true, amazon.lib.Forge.IsLoggedIn,
			h => amazon.lib.Forge.OnLoggedIn += h, h => amazon.lib.Forge.OnLoggedIn -= h,
			open => amazon.lib.Forge.RequestLoggedInUrl((result, url) =>
			{
				// A failed URL request ends the sign-in as failed, hiding the window that Login
				// has already shown.
				if (result.IsOk)
					open(url);
				else
					Finish(false);
			}));
	}

	void Login(Action<bool> onDone, bool forceReLogin, bool wideScreen, bool isLoggedIn,
		Action<Action> subscribe, Action<Action> unsubscribeFrom, Action<Action<string>> openUrl)
	{
		if (!forceReLogin && isLoggedIn)
		{
			onDone?.Invoke(true);
			return;
		}
		// A pending sign-in of another service ends as failed.
		Finish(false);

		finishCallback = onDone;
		// The handler is kept in a closure so that unsubscribe removes exactly this delegate;
		// Finish runs it before the callback, so the event of one sign-in never outlives it.
		Action handler = () => Finish(true);
		subscribe(handler);
		unsubscribe = () => unsubscribeFrom(handler);

		if (windowRect != null)
			windowRect.sizeDelta = new Vector2(wideScreen ? wideScreenWidth : narrowWidth, windowRect.sizeDelta.y);
		messageLabel.text = UserText.GetLocalizedString(@"A browser window must have opened just now. Please follow the instructions there.");
		canvas.enabled = true;

		openUrl(url =>
		{
			if (!UnityHelpers.OpenURL(url))
				messageLabel.text = string.Format(UserText.GetLocalizedString("Unable to open url:\n{0}"), url);
		});
	}

	public void Cancel()
	{
		Finish(false);
	}

	void Finish(bool loggedIn)
	{
		unsubscribe?.Invoke();
		unsubscribe = null;
		if (canvas != null)
			canvas.enabled = false;
		// The callback is cleared before it is invoked, so a callback that starts a new sign-in
		// keeps that sign-in's own callback, and a second Finish invokes nothing.
		var callback = finishCallback;
		finishCallback = null;
		callback?.Invoke(loggedIn);
	}

	bool IToggleConsumer.IsActive => IsVisible;

	void IConsumer.Consume(IReusableData inputData)
	{
		if (triggers != null)
			Strategy.Consume(inputData, triggers);
	}

	void IConsumer.Fill(Input2Log log)
	{
		log.Add("Integration Login Window");
		if (triggers != null)
			TriggerData.Fill(log, triggers, true);
	}
}
