/// <summary>
/// Seasons, with eUnknown as 0, so a default value is unknown.
/// </summary>
public enum SeasonType
{
    eUnknown = 0,
    eWinter = 1,
    eSpring = 2,
    eSummer = 3,
    eAutumn = 4
}
