/*
 * Viewport plane position panel with Show and cancel and done buttons.
 */
using UnityEngine.UI;

namespace section
{
	public interface IPlaneUIViewportPosition
	{
		void Show();
		Button cancel { get; }
		Button done { get; }
	}
}
