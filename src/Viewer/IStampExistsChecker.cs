/// <summary>
/// Checks whether a stamp abbreviation already exists.
/// </summary>
public interface IStampExistsChecker
{
    bool IsExistsAbreviation(string abr);
}
