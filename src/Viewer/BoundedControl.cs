/*
 * Computes a control's on-screen rectangle. The rectangle is mirrored for left-handed users and
 * offset by the transform position, scaled to the UI screen size.
 */
using UnityEngine;

public class BoundedControl : MonoBehaviour
{
	public Rect position;
	private Rect absolutePos;

	public virtual Rect Bound { get { return ButtonPosition; } }

	protected Rect ButtonPosition
	{
		get
		{
			absolutePos = position;

			if (aux.Singleton<SettingsService>.Instance.CurrentSettings.LeftHander)
			{
				// This mirrors the rectangle across the screen. With a width of 1000 and an xMax
				// of 200, x becomes 800.
				absolutePos.x = aux.UnityHelpers.ui3ScreenWidth - position.xMax;
			}

			if (transform != null)
			{
				absolutePos.x += transform.position.x * aux.UnityHelpers.ui3ScreenWidth;
				absolutePos.y += transform.position.y * aux.UnityHelpers.ui3ScreenHeight;
			}

			return absolutePos;
		}
	}
}
