/*
 * Bounds-editing panel: Show, cancel and done buttons, and upper and lower bounds text.
 */
using UnityEngine.UI;
using ui5;

namespace section
{
	public interface ISectionBoxUIEditViewportBounds
	{
		void Show();
		Button cancel { get; }
		Button done { get; }
		
		Text boundsUpperText { get; }
		Text boundsLowerText { get; }
	}
}
