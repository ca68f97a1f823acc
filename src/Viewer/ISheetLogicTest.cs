/// <summary>
/// Test hooks for sheet logic: the history stack, simulated markup clicks and the markups currently
/// on the sheet.
/// </summary>
public interface ISheetLogicTest
{
    void ClearHistory();
    int GetHistoryStackCount();

    void SimulateMarkupClick(MarkerComponent issue);
    SheetModeBase.SheetMarkupsData GetCurrentMarkupsOnSheet();
}
