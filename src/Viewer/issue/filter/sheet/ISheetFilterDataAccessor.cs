/*
 * A list filter accessor that can also switch the sheet filter mode.
 */
namespace issue.filter.sheet
{
    public interface ISheetFilterDataAccessor : IListFilterDataAccessor
    {
        void SetSheetFilterMode(SheetFilterMode mode);
    }
}
