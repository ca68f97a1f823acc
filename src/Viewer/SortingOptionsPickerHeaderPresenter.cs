/*
 * Presenter for a picker header row, sized from the prefab's height. It keeps the caption so it
 * can be applied whenever a view exists, both when set and in RefreshView.
 */
using ui6;
using UnityEngine;

public class SortingOptionsPickerHeaderPresenter : CustomHeightPresenter<SortingOptionsPickerHeader>
{
	private string caption;

	public SortingOptionsPickerHeaderPresenter(SortingOptionsPickerHeader prefab) : base(prefab, prefab.height)
	{ }

    public void SetCaption(string caption)
    {
        this.caption = caption;

		RefreshView();
    }

	protected override void RefreshView()
	{
		// With no view yet, the caption is only stored and is pushed on a later refresh.
		if (IsViewExist)
		{
			View.SetCaption(caption);
		}
	}

	protected override void SubscribeForView()
	{}

	protected override void UnsubscribeFromView()
	{}
}
