/// <summary>
/// Regular manage-stamps UI: it toggles the common toolbar and exposes the info panel.
/// </summary>
public interface IManageStampRegularUI
{
    void ToggleCommonToolbarVisible(bool visible);

    ManageStampsInfoPanel infoPanel { get; }
}
