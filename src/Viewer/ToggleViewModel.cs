/*
 * Toggleable presenter for any named item. Its filter text is the item's name taken at
 * construction, and it redraws its view with that name and the toggle state.
 */
using ui6;

public class ToggleViewModel<DATA> : ToggleablePresenter<iGUIToggleView, DATA>, IFilterableByString where DATA: IGotName
{
	string _filterString;
	string IFilterableByString.filterString => _filterString;

	public ToggleViewModel(DATA data, iGUIToggleView prefab, float height) : base(data, prefab, height)
	{
		_filterString = data.nameStr;
	}

	protected override void RefreshView()
    {
		// A presenter can exist without a view instance, so refreshing is skipped until one
		// exists.
		if (IsViewExist)
        {
			View.Refresh(data.nameStr, IsToggled);
        }
	}
}
