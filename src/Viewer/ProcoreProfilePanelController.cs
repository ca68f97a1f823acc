/*
 * Account panel for the Procore integration: it shows the login email when signed in and maps the
 * login state to the panel's visual state. Login and logout events, the login window callback and
 * a confirmed logout all end in Fetch, which recomputes that state.
 */
using System;
using amazon.lib;
using aux;

public sealed class ProcoreProfilePanelController : CommonIntegrationPanelController
{
	public override void Repaint()
	{
		emailElement.Title = (Procore.IsLoggedIn ? Procore.UserLogin : string.Empty);
		descriptionElement.Title = UserText.ProcoreDescription;
		base.Repaint();
	}

	protected override void Subscribe()
	{
		Procore.OnLoggedIn += Fetch;
		Procore.OnLoggedOut += Fetch;
	}

	protected override void Unsubscribe()
	{
		Procore.OnLoggedIn -= Fetch;
		Procore.OnLoggedOut -= Fetch;
	}

	protected override void LoginHandler()
	{
		IntegrationLoginWindow.Instance.LoginToProcore(delegate
		{
			Fetch();
		}, wideScreen: false);
	}

	protected override void LogoutHandler()
	{
		if (!Procore.IsLoggedIn)
		{
			Fetch();
		}
		else
		{
			// On failure the error is logged and Fetch is not called from here.
			Action<ResultInfo> answer = delegate(ResultInfo info)
			{
				if (!info.IsSucceeded)
				{
					Trace.Error(NetworkHelper.ToMessage(info.res));
				}
				else
				{
					Fetch();
				}
			};
			Action<bool> work = delegate(bool approved)
			{
				if (approved)
				{
					// Marks the panel as in progress until the logout answer arrives.
					base.VisualState = VisualStateEnum.LoggedOutInProgress;
					Procore.RequestLoggedOut(answer);
				}
			};
			MessageBoxPopup.Instance.ShowConfirmation(UserText.GetLocalizedString("Are you sure you want to log out from Procore?"), work);
		}
	}

	public override void Fetch()
	{
		base.VisualState = (Procore.IsLoggedIn ? VisualStateEnum.LoggedIn : VisualStateEnum.LoggedOut);
	}
}
