using System;

namespace common
{
    /// <summary>A state machine over the values of T with a back history (FeaturesController's surface).</summary>
    public interface IFiniteStateMachine<T>
    {
        T CurrentState { get; set; }
        event Action<T, T> CurrentStateChanged;
        bool ChangeCurrentState(T to);
        bool IsChangeValid(T to);
        bool RevertState();
    }
}
