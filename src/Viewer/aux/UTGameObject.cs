using UnityEngine;

namespace aux
{
	/// <summary>GameObject helpers of the UI code.</summary>
	public static class UTGameObject
	{
		/// <summary>Sets the active state only when it differs (a null object is skipped).</summary>
		public static void SetActiveIfChanged(GameObject obj, bool active)
		{
			if (obj != null && obj.activeSelf != active)
				obj.SetActive(active);
		}
	}
}
