using amazon.lib;
using threading;

namespace project.settings
{
	/// <summary>
	/// A process that ends when a cloud request answers: Finish stores the result (and the answer's
	/// object); until then Result is NOT_COMPLETED.
	/// </summary>
	internal sealed class RequestProcess : IAsyncProcess
	{
		private object resultObject;

		public RequestProcess()
		{
			Result = new ResultInfo(amazon.lib.Result.NOT_COMPLETED);
		}

		public void Activate() { }

		public float Progress { get { return IsCompleted ? 1f : 0f; } }

		public string Information { get { return Result.info; } }

		public ResultInfo Result { get; private set; }

		public bool IsCompleted { get; private set; }

		public object ResultObject { get { return resultObject; } }

		public RequestProcess Finish(ResultInfo result, object answer = null)
		{
			Result = result;
			resultObject = answer;
			IsCompleted = true;
			return this;
		}

		public void Dispose() { }
	}
}
