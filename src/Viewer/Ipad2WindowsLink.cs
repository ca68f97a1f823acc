// Stand-in: the repo has no transport for the iPad-to-Windows-PC link, so no PC is ever linked here.
using System;
using ralveto;

/// <summary>
/// The link from an iPad to a Windows PC, which serves the projects held in the PC's local storage
/// (sync, folder choice). Without a transport it stays disconnected.
/// </summary>
public static class Ipad2WindowsLink
{
    /// <summary>Raised when the link to the PC comes up or goes down.</summary>
    public static event Action OnConnectChanged;

    public static bool IsConnected
    {
        get { return false; }
    }

    /// <summary>
    /// Asks the linked PC to show its folder dialog for the project's local storage; answers
    /// (approved, UNC path of the chosen folder). With no PC linked it answers (false, null) at once.
    /// </summary>
    public static void RequestSelectFolderDialog(string projectTitle, string path,
        ProgressAsyncInterface progress, Action<bool, string> answer)
    {
        if (answer != null)
        {
            answer(false, null);
        }
    }
}
