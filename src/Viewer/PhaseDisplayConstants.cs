/// <summary>The phase display values the phase controls compare against.</summary>
public static class PhaseDisplayConstants
{
    /// <summary>The phase filters, by name.</summary>
    public static class PhaseFilter
    {
        public const PhaseFilterEnum None = PhaseFilterEnum.None;
        public const PhaseFilterEnum New = PhaseFilterEnum.New;
        public const PhaseFilterEnum All = PhaseFilterEnum.All;
        public const PhaseFilterEnum Complete = PhaseFilterEnum.Complete;
    }
}
