/*
 * Row model for one license. It pushes the license and its selected flag to an attached
 * PickLicenseView and relays the view button's click as Click.
 */
using System;
using unity.vpc;
using UnityEngine;
using UnityEngine.UI;
using aux;
using static vim.UserInfo;

public class PickLicenseModel : ViewModelBase<PickLicenseView>
{
	public License license;
	private bool selected = false;
	public event Action Click = delegate {};
	
	public PickLicenseModel(License license)
	{
		Refresh(license);
	}

	public void Refresh(License license)
	{
		this.license = license;
		RefreshView();
	}
	
	public void ToggleSelected(bool select)
	{
		selected = select;
		RefreshView();
	}
	
    protected override void RefreshView()
    {
		if (View != null)
		{
			View.ResetEvents();
			View.Refresh(license,selected);
			// ResetEvents just before this keeps one click forwarder on the button per refresh.
			View.btn.onClick.AddListener(() => { Click(); });
		}
	}
}
