/// <summary>
/// Holds the program's revision string in a single public static field.
/// </summary>
public static class Revision
{
    public static string revisionN = "4.3.38493";
}
