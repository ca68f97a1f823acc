/*
 * A link task that shows the Forge integration screen and completes when the user closes it. The
 * handler unsubscribes itself before raising OnComplete, so a later close of the same screen does
 * not complete this task again.
 */
using UnityEngine;
using System;
using aux;

namespace integration.forge
{
	public class ForgeIntegrationLinkTask : IIntegrationLinkTask
	{
		public event Action OnComplete;

		public void Run()
		{
			var forgeScreen = Singleton<ForgeIntegrationScreen>.Instance;
			forgeScreen.OnClosedByInternalUserActions += Screen_OnClosedByInternalUserActions;
			forgeScreen.Show();
		}

		private void Screen_OnClosedByInternalUserActions()
		{
			Singleton<ForgeIntegrationScreen>.Instance.OnClosedByInternalUserActions -= Screen_OnClosedByInternalUserActions;
			OnComplete?.Invoke();
		}
	}
}
