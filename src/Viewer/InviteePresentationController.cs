/*
 * Binds one team user to an InviteeView row. It fills in the label and tooltip, keeps the row at a
 * given sibling position, and forwards the row's delete click as OnDeleteWasClicked with this
 * controller.
 */
using System;
using aux;
using Button = UnityEngine.UI.Button;
using UnityEngine;
using UnityEngine.Events;

public class InviteePresentationController : ViewModelBase<InviteeView>
{
	public InviteePresentationController(ralveto.Project.TeamUser model, int siblingIndex )
	{
		// Set before RawData, because the RawData setter refreshes the view and applies this
		// index.
		_siblingIndex = siblingIndex;
		RawData = model;
	}

	private ralveto.Project.TeamUser _rawData = null;
	public ralveto.Project.TeamUser RawData
	{
		get => _rawData;
		set
		{
			if (_rawData == value)
				return;

			_rawData = value;
			RefreshView();
		}
	}

	protected override void RefreshView()
	{
		if (View == null)
			return;

		// Listeners are cleared first so repeated refreshes leave a single delete handler.
		View.ResetEvents();
		View.AddOnDeleteWasClickedAction(FireOnDeleteWasClicked);

		View.transform.SetSiblingIndex(SiblingIndex);

		string label;
		string tooltip = "";
		// Without a full name the e-mail becomes the label and there is no tooltip; otherwise the
		// e-mail moves into the tooltip.
		if (RawData.IsFullNameEmpty())
		{
			label = RawData.EMail;
		}
		else
		{
			label = RawData.FullName;
			tooltip = RawData.EMail;
		}

		View.Refresh(label, tooltip);
	}
	
	private int _siblingIndex = 0;
	public int SiblingIndex
	{
		get => _siblingIndex;
		set
		{
			if (_siblingIndex == value)
				return;
			
			_siblingIndex = value;
			if(View != null)
			{
				View.transform.SetSiblingIndex(_siblingIndex);
			}
		}
	}

	#region Events

	public event Action<InviteePresentationController> OnDeleteWasClicked;
	private void FireOnDeleteWasClicked()
	{
		if(OnDeleteWasClicked != null)
		{
			OnDeleteWasClicked(this);
		}
	}

	#endregion
}
