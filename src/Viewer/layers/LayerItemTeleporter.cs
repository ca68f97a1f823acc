using aux;
using UnityEngine;
using vim;

namespace layers
{
	public class LayerItemTeleporter
	{
		public static void Teleport(ItemElement item)
		{
			Vector3 objectCenter;
			SceneBuilder.Instance.Obj_ComputePos(item.ObjectLink, out objectCenter);
			var objectPosition = (Vector3)objectCenter;

			var cameraForward = UnityHelpers.Camera3d.transform.forward;
			var cameraUp = UnityHelpers.Camera3d.transform.up;

			// if it is a room, we teleport towards the center of the room,
			// otherwise, we teleport in front of it
			var newPos = objectPosition;
			if (!item.IsRoom)
			{
				float r;
				SceneBuilder.Instance.Obj_ComputeRadius(item.ObjectLink, out r);
				// Backs off six radii along the view direction; a radius of 2 puts the camera 12
				// units in front of the object's center.
				newPos = objectPosition - r * cameraForward * 6.0f;
			}
			else
			{
				// For rooms only the height changes, keeping the camera at the configured eye
				// height above the room center.
				newPos.y = objectPosition.y + Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
			}
			UnityHelpers.SetCameraTransformation(
				newPos,
				cameraForward,
				cameraUp);
		}
	}
}
