using ui6;

/// <summary>
/// The uGUI counterpart of ToggleViewModel: one item of a single-choice list, filtered by its name
/// as it was at construction.
/// </summary>
public class ToggleViewModel5<DATA> : ToggleablePresenter<ToggleView5, DATA>, IFilterableByString where DATA : IGotName
{
    readonly string _filterString;
    string IFilterableByString.filterString => _filterString;

    public ToggleViewModel5(DATA data, ToggleView5 prefab, float height) : base(data, prefab, height)
    {
        _filterString = data.nameStr;
    }

    protected override void RefreshView()
    {
        if (IsViewExist)
        {
            View.Refresh(data.nameStr, IsToggled);
        }
    }
}
