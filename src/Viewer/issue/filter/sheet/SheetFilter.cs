/*
 * Sheet filter model: a list of sheet elements plus a tumbler choosing the sheet filter mode. The
 * mode is mirrored from the ISheetFilterDataProvider passed to InitSheetSpecifics, which must run
 * before any refresh that reads it. Changing CurrentSheetFilterMode, whether from the tumbler or a
 * provider resync, raises UserChangedSheetFilterMode, which SheetFilterController turns into a
 * provider update.
 */
using System;
using Tumbler = ui6.Tumbler;
using vim;
using issue.filter.sheet.view;

namespace issue.filter.sheet
{
  public class SheetFilter : BaseListFilter<SheetElement, SheetData, SheetElementView>
  {
    private ISheetFilterDataProvider dataProvider;
    private SheetFilterMode currentSheetFilterMode;
    private ITumblerValueAccessor<SheetFilterMode> sheetModeControl = null;

    public event Action<SheetFilterMode> UserChangedSheetFilterMode;

    public SheetFilter() : base(IssueFilterRuleType.BySheets, IssueFilterSet.OR_NOT)
    {}

    public void InitSheetSpecifics(ISheetFilterDataProvider dataProvider)
    {
      this.dataProvider = dataProvider;
      // Going through the property raises UserChangedSheetFilterMode if the provider's mode
      // differs from the field's default value.
      this.CurrentSheetFilterMode = this.dataProvider.sheetFilterMode;
    }

    public void RefreshSheetMode()
    {   
      // When the controller calls this from its own handler the value already matches, so the
      // setter's equality check stops the event from firing again.
      this.CurrentSheetFilterMode = this.dataProvider.sheetFilterMode;

      if (this.sheetModeControl != null)
      {
        this.sheetModeControl.SetSelectedValue(this.dataProvider.sheetFilterMode);
      }
    }

    public override string GetHeaderCaptionLocaleKey() 
    {
      return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.BySheets);
    }

    public override void LogUsageStat()
    {
      Statistics.AddStat(StatActionType.IssueFilterSheets);
    }

    public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
    {
      base.SubscribeToEvents(eventDispatcher);

      eventDispatcher.OnSheetsChanged += RefreshFromData;
      eventDispatcher.OnCurrentSheetChanged += RefreshCurrentSheet;
      eventDispatcher.OnCurrentSheetFilterChanged += RefreshSelection;
    }

    private void RefreshCurrentSheet()
    {
      var sheetData = this.dataProvider.GetCurrentSheetData ();
      foreach (var element in elements) {
        // Only the element whose id equals the current sheet's id is refreshed; the loop stops at
        // the first match.
        if (element.Data.id == sheetData.id) {
          element.RefreshFromData (sheetData);
          break;
        } 
      }
    }

    protected override void ActivateExtraControlsInView()
    {
      base.ActivateExtraControlsInView();

      ActivateSheetModeControl();
    }

    protected override void ReleaseExtraControlsInView()
    {
      base.ReleaseExtraControlsInView();

      ReleaseSheetModeControl();
    }

    private void ActivateSheetModeControl()
    {
      var modes = SheetCoreFilter.Modes;
      var refreshData = modes.ConvertAll(x => new Tumbler.RefreshData<SheetFilterMode>() {
        localizableCaption = x.GetLocalizationKey(),
        localizableTooltip = x.GetTooltipLocalizationKey(),
        value = x
      });

      // The tumbler starts at the current mode's position in Modes, which is also the order of
      // refreshData.
      this.sheetModeControl = this.view.ActivateTumblerFor(refreshData, modes.IndexOf(this.currentSheetFilterMode));
      this.sheetModeControl.SelectedValueChanged += HandleSheetModeChanged;
    }

    private void ReleaseSheetModeControl()
    {
      // Must follow ActivateSheetModeControl; the reference is dropped so RefreshSheetMode skips
      // the tumbler while the view is inactive.
      this.sheetModeControl.SelectedValueChanged -= HandleSheetModeChanged;
      this.sheetModeControl = null;
    }

    private void HandleSheetModeChanged(SheetFilterMode mode)
    {
      this.CurrentSheetFilterMode = mode;
    }

    public SheetFilterMode CurrentSheetFilterMode
    {
      get
      {
        return this.currentSheetFilterMode;
      }
      private set
      {
        if (this.currentSheetFilterMode != value)
        {
          this.currentSheetFilterMode = value;

          if (UserChangedSheetFilterMode != null)
            UserChangedSheetFilterMode(currentSheetFilterMode);
        }
      }
    }
  }
}
