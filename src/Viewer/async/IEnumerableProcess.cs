using System.Collections.Generic;
using amazon.lib;

namespace async
{
    public enum ExecutionStateEnum
    {
        NotStarted,
        Running,
        Completed,
        Terminated,
    }

    /// <summary>
    /// A process that runs as its progress values are enumerated (ProgressScreen enumerates it, one value a
    /// frame), with the texts the progress screen shows and its result.
    /// </summary>
    public interface IEnumerableProcess : IEnumerable<float>, System.IDisposable
    {
        float Progress { get; }
        string OperationName { get; }
        string Operation { get; }
        string Information { get; }
        string Details { get; }
        ResultInfo Result { get; }
        ExecutionStateEnum ExecutionState { get; }
        bool IsCompleted { get; }
        bool IsAbortable { get; }
    }
}
