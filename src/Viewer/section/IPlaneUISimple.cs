/*
 * Shared plane section controls: clear, new, sheet link and plane/cube toggle.
 */
using UnityEngine.UI;
using ui5;

namespace section
{
	public interface IPlaneUISimple
	{
		Button clearButton { get; }
		Button newButton { get; }
		ButtonToggle5 linkSheet { get; }
		ButtonToggle5 togglePlaneCube { get; }
	}
}
