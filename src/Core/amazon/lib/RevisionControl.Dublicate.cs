using ralveto;

namespace amazon.lib
{
	/// <summary>How a call ended when it gives no ResultInfo of its own.</summary>
	public enum CallResult
	{
		ok,
		cancel,
		unknownErr,
	}

	public static partial class RevisionControl
	{
		private partial class TaskDublicate
		{
			static readonly CallResult CallResultUnknownErr = CallResult.unknownErr;

			public partial struct Res
			{
				/// <summary>The copy made (Ok), or a cancel when there is none.</summary>
				public Res(Project project)
				{
					resInfo = project != null ? ResultInfo.Ok : new ResultInfo(Result.Cancelled);
					projectReference = project != null ? project.GetProjectReference() : null;
				}

				public Res(CallResult result)
				{
					resInfo = result == CallResult.ok ? ResultInfo.Ok
						: result == CallResult.cancel ? new ResultInfo(Result.Cancelled) : new ResultInfo(Result.UnexpectedError);
					projectReference = null;
				}
			}
		}
	}
}
