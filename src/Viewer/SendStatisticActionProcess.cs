using System.Threading;
using amazon.lib;
using threading;

/// <summary>
/// Sends the collected usage statistics (a JSON array of events, Statistics.SerializeStatistic) to
/// the server: Activate sends on a pool thread and completes with the server's answer; Action sends
/// at once and waits (used while quitting).
/// </summary>
public sealed class SendStatisticActionProcess : IAsyncProcess
{
    readonly string data;
    ResultInfo result;
    volatile bool completed;
    bool started;

    public SendStatisticActionProcess(string data)
    {
        this.data = data;
    }

    public void Activate()
    {
        if (started)
        {
            return;
        }
        started = true;
        ThreadPool.QueueUserWorkItem(_ => Action());
    }

    /// <summary>Sends now on the calling thread.</summary>
    public void Action()
    {
        started = true;
        ResultInfo res;
        try
        {
            Web.Request(Web.Methods.statisticsTrackEvent, out res, "events", data ?? "[]");
        }
        catch (System.Exception e)
        {
            res = new ResultInfo(amazon.lib.Result.Unexpected, e.Message, e);
        }
        result = res;
        completed = true;
    }

    public float Progress
    {
        get { return completed ? 1f : 0f; }
    }

    public string Information
    {
        get { return "Sending statistics"; }
    }

    public ResultInfo Result
    {
        get { return result; }
    }

    public bool IsCompleted
    {
        get { return completed; }
    }

    public object ResultObject
    {
        get { return null; }
    }

    public void Dispose()
    {
    }
}
