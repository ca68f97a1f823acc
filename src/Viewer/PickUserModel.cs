/*
 * Row model for one team user. It pushes the user and its selected flag to an attached
 * PickUserView whenever either changes, and relays the view button's click as Click.
 */
using System;
using aux;
using unity.vpc;
using UnityEngine;
using vim;
using ralveto;
using TeamUser = ralveto.Project.TeamUser;
using Button = UnityEngine.UI.Button;

public class PickUserModel : ViewModelBase<PickUserView>
{
	public TeamUser user;
	private bool selected = false;
	/// <summary>
	/// The empty delegate lets Click be invoked even when it has no subscribers.
	/// </summary>
	public event Action Click = delegate {};

	public PickUserModel(TeamUser user)
	{
		Refresh(user);
	}
	
	public void Refresh(TeamUser user)
	{
		this.user = user;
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
			View.Refresh(user, selected);
			View.btn.onClick.AddListener(() => { Click(); });
		}
	}
}
