/*
 * Tracks whether the loaded project's Procore link has coordination issues enabled. The value is
 * false when there is no project, no external links or no Procore link. Awake subscribes to link
 * and project changes and sets the first value.
 */
using vim;
using ralveto;

namespace integration.procore
{
	public class ProcoreRFIActiveObserver : EventedPropertyGet<bool>
	{
		public ProcoreRFIActiveObserver() : base(false)
		{
		}

		public void Awake()
		{
			ralveto.Project.OnExternalLinksChanged += (obj) =>
			{
				Refresh();
			};
			LoadedProject.OnProjectWasChanged += (oldProj, newProj) =>
			{
				Refresh();
			};
			Refresh();
		}

		void Refresh()
		{
			if (LoadedProject.Instance == null)
			{
				Value = false;
				return;
			}

			ProjectExternalLinks links = LoadedProject.Instance.Params.ExternalLinks;
			if (links == null)
			{
				Value = false;
				return;
			}

			if (links.procore == null)
			{
				Value = false;
				return;
			}

			Value = links.procore.EnableCoordinationIssues;
		}
	}
}
