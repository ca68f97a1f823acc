using System;
using amazon.lib;
using ralveto;
using vim;

/// <summary>
/// What to do when one part of a project fails while it is downloaded, opened or copied: skip that part
/// and go on (true), try it again (null) or stop (false); for a sheet whose service file fails, whether
/// to unlink the sheet from the file. SkipSyncMarkerUpdate tells the opening that the issues are brought
/// up to date by the download itself.
/// </summary>
public abstract class SkipContextBase
{
    public bool SkipSyncMarkerUpdate { get; set; }

    /// <summary>A content of the project could not be downloaded.</summary>
    public abstract void SkipRequest(Project project, Project.IContent content, ItemLocation location, ResultInfo result, Action<bool?> answer);

    /// <summary>A part of an issue (comments, snapshot, attachment, link) could not be downloaded.</summary>
    public abstract void SkipRequest(MarkerAPI api, MarkerAPI.TaskExportFile.Operation operation, ResultInfo result, Action<bool?> answer);

    /// <summary>The service file of a sheet could not be had: true unlinks the sheet from it.</summary>
    public abstract void SkipUnlinkFromZENROVEX(Project.Sheet sheet, ResultInfo result, Action<bool> answer);

    /// <summary>Why an operation failed, for the user: the result's own text, else the name of its code, else defaultReason.</summary>
    public static string GetReason(ResultInfo result, string defaultReason)
    {
        if (!string.IsNullOrEmpty(result.info))
            return result.info;
        if (result.res != Result.Ok)
            return result.res.ToString();
        return defaultReason;
    }
}

/// <summary>Asks the user about each failure in the message box.</summary>
public class CommonSkipContext : SkipContextBase
{
    static void Ask(string what, ResultInfo result, Action<bool?> answer)
    {
        var message = string.Format(aux.UserText.GetLocalizedString("Failed to download {0}: {1}"), what, GetReason(result, aux.UserText.GetLocalizedString("unknown error")));
        MessageBoxPopup.Instance.ShowMessage(message, new InterruptionViewParams
        {
            iconType = IconTypeEnum.Warning,
            DecisionTitle1 = aux.UserText.GetLocalizedString("Skip"),
            DecisionReaction1 = () => answer(true),
            DecisionTitle2 = aux.UserText.GetLocalizedString("Retry"),
            DecisionReaction2 = () => answer(null),
            DecisionTitle3 = aux.UserText.Cancel,
            DecisionReaction3 = () => answer(false),
        });
    }

    public override void SkipRequest(Project project, Project.IContent content, ItemLocation location, ResultInfo result, Action<bool?> answer)
    {
        Ask(content != null ? content.GetType().Name : aux.UserText.GetLocalizedString("project content"), result, answer);
    }

    public override void SkipRequest(MarkerAPI api, MarkerAPI.TaskExportFile.Operation operation, ResultInfo result, Action<bool?> answer)
    {
        var title = operation.marker != null ? operation.marker.Title : null;
        Ask(string.Format(aux.UserText.GetLocalizedString("the {0} of issue \"{1}\""), operation.code, title), result, answer);
    }

    public override void SkipUnlinkFromZENROVEX(Project.Sheet sheet, ResultInfo result, Action<bool> answer)
    {
        var message = string.Format(aux.UserText.GetLocalizedString("The file of sheet \"{0}\" could not be had ({1}). Unlink the sheet from the file?"), sheet, GetReason(result, ""));
        MessageBoxPopup.Instance.ShowConfirmation(message, answer);
    }
}
