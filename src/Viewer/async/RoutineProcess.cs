/*
 * Base class for processes driven by a sequence of progress floats. The constructor hands
 * ProcessRoutine to EnumerableProcess and marks the process abortable. Dispose runs the base
 * cleanup first, then the subclass Finalizer.
 */
using aux;
using System.Collections.Generic;

namespace async
{
    public abstract class RoutineProcess : EnumerableProcess
    {
        public RoutineProcess()
            : base()
        {
            // An iterator body, as in DuplicateProcess, runs only when enumerated, so it sees
            // fields the subclass constructor sets afterwards.
            Process = ProcessRoutine();
            IsAbortable = true;
        }

        protected abstract IEnumerable<float> ProcessRoutine();

        protected abstract void Finalizer();

        public override void Dispose()
        {
            base.Dispose();
            Finalizer();
        }

        protected abstract override void ApplyUserDecision(MessageBoxWindow.UserDecisionEnum decision);
    }
}
