using System;

namespace aux
{
    /// <summary>Runs the action when disposed (restores a state at the end of a using block).</summary>
    public sealed class ActionDisposer : IDisposable
    {
        private Action action;

        public ActionDisposer(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            var a = action;
            action = null;
            if (a != null)
                a();
        }
    }
}
