/*
 * Holds the right panel's single child and clears it on any screen change except to the scene,
 * modal box or message box.
 */
using application.logic;
using UnityEngine;

namespace ui.screens
{
	public sealed class RightPanel : ChildHolderPanel
	{
		public static RightPanel Instance { get { return aux.Singleton<RightPanel>.Instance; } }
		#region Logic

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
				return;
			if (to != ScreensEnum.SCENE_SCREEN)
				Child = null;
		}
		#endregion
	}
}
