/// <summary>
/// Interfaces for reacting to a sheet reload and for asking an object for its reload handler.
/// </summary>
public interface ISheetReloadHandler
{
    void HandleSheetReload();
}

public interface IsSheetReloadHandler
{
    ISheetReloadHandler IsCanHandleSheetReload();
}
