/*
 * Header view for a sorting picker: its height sizes the presenter's row, and SetCaption sets the
 * title label.
 */
using ui.common;
using ui6;
using UnityEngine;

public class SortingOptionsPickerHeader : BaseViewIGUI
{
	[SerializeField]
	public float height;
	[SerializeField]
	private Element titleLabel;

	public void SetCaption(string caption)
    {
        titleLabel.Title = caption;
    }
}
