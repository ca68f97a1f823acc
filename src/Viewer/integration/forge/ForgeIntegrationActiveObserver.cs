/*
 * Tracks as a boolean whether the loaded project has a Forge external link, and recomputes it when
 * external links or the loaded project change. Awake must be called once to subscribe and to set
 * the first value.
 */
using aux;
using amazon.lib;
using ralveto;
using vim;

namespace integration.forge
{
	public class ForgeIntegrationActiveObserver : EventedPropertyGet<bool>
	{
		public ForgeIntegrationActiveObserver() : base(false)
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

			Value = links.forge != null;
		}
	}
}
