/*
 * Adapts a Forge hub to IGotName so that dropdowns display it by the hub's name.
 */
using static amazon.lib.Forge;
using UnityEngine;

namespace integration.forge
{
	public class HubWrapper : IGotName
	{
		public Hub hub { get; private set; }

		public HubWrapper(Hub hub)
		{
			this.hub = hub;
		}

		public string nameStr
		{
			get
			{
				return hub.name;
			}
		}
	}
}
