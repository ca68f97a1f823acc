/*
 * Connects the sheet filter model to its data accessor so that a mode picked on the tumbler
 * reaches the core filter.
 */
namespace issue.filter.sheet
{
  public class SheetFilterController : ListFilterController<SheetData>
  {
    private ISheetFilterDataAccessor dataAccessor;
    private SheetFilter filterModel;

    public SheetFilterController(SheetFilter model, ISheetFilterDataAccessor accessor) : base(model, accessor)
    {
      this.filterModel = model;
      this.dataAccessor = accessor;
      this.filterModel.UserChangedSheetFilterMode += HandleUserChangedSheetFilterMode;
    }

    private void HandleUserChangedSheetFilterMode(SheetFilterMode mode)
    {
      // The accessor is updated first, so RefreshSheetMode reads the new mode back before the
      // filter change is dispatched.
      this.dataAccessor.SetSheetFilterMode(mode);
      this.filterModel.RefreshSheetMode();
      DispatchFilterChanged();
    }

    public override void ApplyPreset(IFilteringPreset preset)
    {
      base.ApplyPreset(preset);

      // Resyncs the tumbler with whatever mode the preset left in the provider.
      this.filterModel.RefreshSheetMode();
    }
  }
}
