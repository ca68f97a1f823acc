using amazon.lib;
using threading;

/// <summary>
/// A process that ends when its result is set (by the answer of a request, or at once): until
/// then it is not completed and has no result.
/// </summary>
public sealed class AsyncProcessRight : IAsyncProcess
{
    ResultInfo result;

    public void Activate()
    {
    }

    public float Progress
    {
        get { return IsCompleted ? 1f : 0f; }
    }

    public string Information { get; set; }

    public ResultInfo Result
    {
        get { return result; }
    }

    public bool IsCompleted { get; private set; }

    public object ResultObject { get; private set; }

    /// <summary>Ends the process with the result (and its object); returns the process itself.</summary>
    public AsyncProcessRight setResult(ResultInfo result, object resultObject = null)
    {
        this.result = result;
        ResultObject = resultObject;
        IsCompleted = true;
        return this;
    }

    public void Dispose()
    {
    }
}
