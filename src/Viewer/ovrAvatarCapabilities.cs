/// <summary>
/// Combinable bit flags for avatar capabilities; All, as -1, sets every bit.
/// </summary>
[System.Flags]
public enum ovrAvatarCapabilities : int
{
    Body = 1,
    Hands = 2,
    Base = 4,
    All = -1,
}
