/// <summary>
/// Phase filter choices with fixed values 0 through 9, from None to gray-and-colored combinations.
/// </summary>
public enum PhaseFilterEnum
{
    None = 0,
    New = 1,
    All = 2,
    Complete = 3,
    DemolishedAndNew = 4,
    PreviousAndDemolished = 5,
    PreviousAndNew = 6,
    Previous = 7,
    PreviousGrayNewColoured = 8,
    ExistingGrayCompleteColoured = 9
}
