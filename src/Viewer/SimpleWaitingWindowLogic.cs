/*
 * Modal waiting window that is shown while a loader runs and hidden when it finishes or is
 * cancelled. Each Load issues a new request token, and a completion callback acts only if its
 * token is still current, so results from cancelled or superseded loads are dropped. While active,
 * the input consumer maps Escape and the cancel area to cancel and swallows all other input.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using input2;
using loader;

public sealed class SimpleWaitingWindowLogic : IToggleConsumer, IConsumer
{
	private EventedProperty<bool> IsVisible = new EventedProperty<bool>(false);

	private SimpleWaitingWindowUI ui;

	private List<TriggerData> triggers;

	private object requestToken;

	private Action onCanceled;

	public bool IsActive => IsVisible.Value;

	public SimpleWaitingWindowLogic()
	{
		ui = Singleton<SimpleWaitingWindowUI>.Instance;
		IsVisible.OnChanged += ChangeVisibility;
		ui.cancelElement.clickCallback += CancelHandler;
		triggers = new List<TriggerData>
		{
			TriggerData.Generate(ui.cancelElement, new HotKeyConfig(KeyCode.Escape))
		};
		IsVisible.RegisterMsg(false, this);
	}

	private void ChangeVisibility(bool visible)
	{
		ui.Toggle(visible);
	}

	public void Load<DATA>(ILoader<DATA> process, Action<DATA> handler, Action onCanceled)
	{
		IsVisible.Value = true;
		this.onCanceled = onCanceled;
		requestToken = new object();
		object localRequestToken = requestToken;
		process.Load(delegate(DATA data)
		{
			if (localRequestToken == requestToken)
			{
				Close();
				handler?.Invoke(data);
			}
		});
	}

	private void CancelHandler()
	{
		// The callback is copied before Close clears it, then invoked after the window is hidden.
		Action action = onCanceled;
		Close();
		action?.Invoke();
	}

	private void Close()
	{
		requestToken = null;
		IsVisible.Value = false;
		onCanceled = null;
	}

	public void Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
		inputData.ConsumeAllData();
	}

	public void Fill(Input2Log log)
	{
		log.Add("SimpleWaitingWindow");
		TriggerData.Fill(log, triggers, true);
	}
}
