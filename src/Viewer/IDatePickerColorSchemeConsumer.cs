/*
 * Receives a date picker color scheme to apply to its own visuals.
 */
using UnityEngine;

public interface IDatePickerColorSchemeConsumer
{
    void ApplyColorScheme(DatePickerColorScheme scheme);
}
