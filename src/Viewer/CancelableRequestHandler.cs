/*
 * Wraps a success callback and an error callback so that a request result reaches at most one of
 * them, once, and reaches neither if Cancel ran first.
 */
using System;

public class CancelableRequestHandler<DATA> : ICancelable
{
	private Action<DATA> onSuccess;
	private Action onError;
	private bool canceled;

	public CancelableRequestHandler(Action<DATA> onSuccess, Action onError)
	{
		this.onSuccess = onSuccess;
		this.onError = onError;
	}

	public void Callback(amazon.lib.ResultInfo info, DATA data) 
	{
		if(canceled)
		{
			return;
		}
		if (info.IsOk)
		{
			if (onSuccess != null)
			{
				onSuccess(data);
			}
		}
		else
		{
			if (onError != null)
			{
				onError();
			}
		}
		// Dropping both delegates after the first result makes any later Callback do nothing and
		// releases whatever the delegates capture.
		Clear();
	}
	public void Cancel()
	{
		canceled = true;
		Clear();
	}
	private void Clear()
	{
		onSuccess = null;
		onError = null;
	}
}
