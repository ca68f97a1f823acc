/*
 * Plane section UI adding a marker button, close button and Show.
 */
using ui5;
using UnityEngine.UI;

namespace section
{
	public interface IPlaneUIRegular : IPlaneUISimple
	{
		AddMarkerButton5 addMarker { get; }
		Button close { get; }
		void Show();
	}
}
