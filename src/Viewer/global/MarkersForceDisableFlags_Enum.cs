/// <summary>
/// Why the issue bubbles are hidden for a while (flags of Markers2's FlagsAnyTrue(3): any set flag
/// hides them).
/// </summary>
public enum MarkersForceDisableFlags_Enum
{
    ScreenShot = 0,
    PositionIssue = 1,
    ScreenShotHome = 2
}
