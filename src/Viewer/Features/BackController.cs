/*
 * Two viewer switches: FlyMode proxies the camera singleton's fly flag and reads as on when there
 * is no camera; CollisionsDetector toggles physics collisions between layers 9 and 8.
 */
using aux;

namespace Features
{
	internal class FlyMode
	{
		private AdvancedCamera Camera => Singleton<AdvancedCamera>.Instance;

		public bool Enabled
		{
			get => !Camera || Camera.flyMode;
			set
			{
				if (!Camera)
				{
					return;
				}
				if (Camera.flyMode == value)
				{
					return;
				}
				Camera.flyMode = value;
			}
		}
	}

	internal class CollisionsDetector
	{
		private bool enabled;

		public bool Enabled
		{
			get => enabled;
			set
			{
				if (enabled == value)
				{
					return;
				}
				enabled = value;

				UnityEngine.Physics.IgnoreLayerCollision(9, 8, !enabled);
			}
		}
	}
}
