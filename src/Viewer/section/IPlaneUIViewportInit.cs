/*
 * Viewport plane setup panel with Show and cancel, done and reset buttons.
 */
using UnityEngine.UI;

namespace section
{
	public interface IPlaneUIViewportInit
	{
		void Show();
		Button cancel { get; }
		Button done { get; }
		Button reset { get; }
	}
}
