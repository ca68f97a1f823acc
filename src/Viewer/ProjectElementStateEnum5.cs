/*
 * Flag bits for project element states that combine with OR; for example, Loaded|Edit is 6.
 */
using System;

[Flags]
public enum ProjectElementStateEnum5
{
    None = 0,
    UpdateAvailable = 1,
    Loaded = 2,
    Edit = 4,
    Menu = 8,
    Deletable = 16,
    ClearCachable = 32,
    Unsubscribable = 64,
}
