/*
 * A disposable handle to an asynchronous process, exposing activation, progress, information text,
 * completion, result info and a result object.
 */
using amazon.lib;
using System;

namespace threading
{
	public interface IAsyncProcess : IDisposable
	{
		void Activate ();
		float Progress { get; }
		string Information { get; }
		ResultInfo Result { get; }
		bool IsCompleted { get; }
		object ResultObject { get; }
	}
}
