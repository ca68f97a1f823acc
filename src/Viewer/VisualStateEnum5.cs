/*
 * Visual state flags; Highlighted|Selected is 3, meaning both at once.
 */
using System;

[Flags]
public enum VisualStateEnum5
{
    None = 0,
    Highlighted = 1,
    Selected = 2
}
