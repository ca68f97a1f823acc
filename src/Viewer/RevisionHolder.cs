/// <summary>The running build's revision number and hash (Platform copies them from StartupSettings).</summary>
public static class RevisionHolder
{
    public static string revisionN = "0";
    public static string revisionHash = string.Empty;
}
