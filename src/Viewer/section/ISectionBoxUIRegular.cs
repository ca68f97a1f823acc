/*
 * Regular box section UI adding marker and close buttons and Show.
 */
using ui5;
using UnityEngine.UI;

namespace section
{
	public interface ISectionBoxUIRegular : IBoxUISimple
	{
		AddMarkerButton5 addMarker { get; }
		Button close { get; }
		void Show();
	}
}
