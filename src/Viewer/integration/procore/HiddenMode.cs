/*
 * A mode used while the Procore screen is minimized. Activating hides every block, there are no
 * handlers to detach, and the null title makes the screen clear its title label. Imitated action
 * clicks are ignored.
 */
using UnityEngine;
using integration.procore.subviews;

namespace integration.procore
{
	public class HiddenMode : IProcoreIntegrationScreenMode
	{
		OrganizationsBlock organization;
		ProjectsBlock project;
		ModesBlock modes;
		ConnectBlock connect;
		SuccessBlock success;

		public HiddenMode(
			OrganizationsBlock organization,
			ProjectsBlock project,
			ModesBlock modes,
			ConnectBlock connect,
			SuccessBlock success
		)
		{
			this.organization = organization;
			this.project = project;
			this.modes = modes;
			this.connect = connect;
			this.success = success;
		}

		public void Activate()
		{
			organization.SetHidden();
			project.SetHidden();
			modes.SetHidden();
			connect.SetHidden();
			success.SetHidden();
		}

		public void Deactivate()
		{
		}

		public string GetTitleFormat()
		{
			return null;
		}

		public void ImitateActionBtnClick()
		{
			// Nothing to do
		}
	}
}
