namespace ui.common
{
    /// <summary>A two-state button (state 0 off, 1 on); the owner sets the state, usually in its click handler.</summary>
    public class ToggleButton : MultistateButton
    {
        /// <summary>The two state numbers.</summary>
        public static class ToggleState
        {
            public const int Off = 0;
            public const int On = 1;
        }

        /// <summary>The same two state numbers under the name the settings toggles use.</summary>
        public static class State
        {
            public const int Off = ToggleState.Off;
            public const int On = ToggleState.On;
        }

        public bool IsOn { get { return CurrentState == ToggleState.On; } }
        public bool IsOff { get { return CurrentState == ToggleState.Off; } }

        public void On() { CurrentState = ToggleState.On; }
        public void Off() { CurrentState = ToggleState.Off; }
        public void Toggle() { CurrentState = IsOn ? ToggleState.Off : ToggleState.On; }
        public void SetState(bool on) { CurrentState = on ? ToggleState.On : ToggleState.Off; }
    }
}
