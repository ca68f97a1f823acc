/*
 * List filter data for sheets, adding the created-on or seen-on mode and the current sheet's row.
 */
namespace issue.filter.sheet
{
    public enum SheetFilterMode
    {
        CreatedOn,
        SeenOn
    }

    public interface ISheetFilterDataProvider : IListFilterDataProvider<SheetData>
    {
        SheetFilterMode sheetFilterMode { get; }
        ListFilterData<SheetData> GetCurrentSheetData();
    }
}
