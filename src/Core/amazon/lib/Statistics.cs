using System.Diagnostics;
using LitJson;

namespace amazon.lib
{
	/// <summary>
	/// Operation of a progress report (ProgressAsyncInterface.setOperation) besides the sync
	/// operations: reading a project's header before it is updated.
	/// </summary>
	public enum EnumOperation
	{
		READ = 100,
	}

	/// <summary>
	/// Timing of one storage job (ClientFactory.Process): Start begins it, SendAndReset reports
	/// its duration and the bytes moved to the web API's statistics and begins anew.
	/// </summary>
	public class Statistics
	{
		public static readonly Statistics Instance = new Statistics();

		readonly Stopwatch stopwatch = new Stopwatch();

		public void Start()
		{
			stopwatch.Restart();
		}

		public void SendAndReset()
		{
			var info = ScoreCounter.GetScoreInfo();
			var item = new JsonData();
			item["id"] = "storage";
			item["ms"] = stopwatch.ElapsedMilliseconds;
			item["bytes"] = info == null ? 0 : info.transferredBytes;
			var items = new JsonData();
			items.Add(item);
			stopwatch.Reset();
			Web.RequestAsync(Web.Methods.statisticsTrackEvent, null, "events", items.ToJson());
		}
	}
}
