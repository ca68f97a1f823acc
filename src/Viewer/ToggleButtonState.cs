/// <summary>The state numbers of a toggle button (ui.common.ToggleButton.ToggleState under the names the toggles use).</summary>
public static class ToggleButtonState
{
    public const int OFF_STATE = ui.common.ToggleButton.ToggleState.Off;
    public const int ON_STATE = ui.common.ToggleButton.ToggleState.On;
}
