/// <summary>
/// Add-default-stamps UI: it exposes the empty-list panel and toggles the common toolbar.
/// </summary>
public interface IManageStampAddDefaultUI
{
    AddDefaultStampPanels noStampsPanel { get; }    
    void ToggleCommonToolbarVisible(bool visible);
}
