// The processes' user decision (async and ui files name it bare) is the message box's.
global using UserDecisionEnum = MessageBoxWindow.UserDecisionEnum;
using System.Collections;
using System.Collections.Generic;
using amazon.lib;

namespace async
{
    /// <summary>
    /// A process whose work is the iterator Process: enumerating it runs Process and keeps Progress at the
    /// last value given. It is Completed when Process ends, Terminated when it is disposed or aborted
    /// before; a user's decision on its prompt goes to ApplyUserDecision, and a Cancel stops an abortable
    /// process.
    /// </summary>
    public abstract class EnumerableProcess : IEnumerableProcess
    {
        protected IEnumerable<float> Process { get; set; }

        public float Progress { get; protected set; }
        public string OperationName { get; protected set; }
        public string Operation { get; protected set; }
        public string Information { get; protected set; }
        public string Details { get; protected set; }
        public ResultInfo Result { get; protected set; }
        public ExecutionStateEnum ExecutionState { get; protected set; }
        public bool IsAbortable { get; protected set; }
        public bool IsCompleted { get { return ExecutionState == ExecutionStateEnum.Completed; } }

        public IEnumerator<float> GetEnumerator()
        {
            if (ExecutionState != ExecutionStateEnum.NotStarted)
                yield break;
            ExecutionState = ExecutionStateEnum.Running;
            if (Process != null)
            {
                foreach (float value in Process)
                {
                    if (ExecutionState != ExecutionStateEnum.Running)
                        yield break;
                    Progress = value;
                    yield return value;
                }
            }
            if (ExecutionState == ExecutionStateEnum.Running)
                ExecutionState = ExecutionStateEnum.Completed;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>The user's answer to the prompt shown for this process.</summary>
        internal void Decide(MessageBoxWindow.UserDecisionEnum decision)
        {
            ApplyUserDecision(decision);
            if (decision == MessageBoxWindow.UserDecisionEnum.Cancel && IsAbortable && ExecutionState == ExecutionStateEnum.Running)
                ExecutionState = ExecutionStateEnum.Terminated;
        }

        protected virtual void ApplyUserDecision(MessageBoxWindow.UserDecisionEnum decision)
        {
        }

        public virtual void Dispose()
        {
            if (ExecutionState == ExecutionStateEnum.Running)
                ExecutionState = ExecutionStateEnum.Terminated;
        }
    }
}
