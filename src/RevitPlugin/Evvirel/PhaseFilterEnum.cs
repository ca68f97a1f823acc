namespace Evvirel
{
    /// <summary>
    /// Phase selection used when filtering elements for export; None comes first, so it is the
    /// default.
    /// </summary>
    public enum PhaseFilterEnum
    {
        None,
        New,
        All,
        Complete,
        DemolishedAndNew,
        PreviousAndDemolished,
        PreviousAndNew,
        Previous
    }
}
