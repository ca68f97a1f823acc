/*
 * Base box section controls: plane/cube toggle, new and clear buttons, with mode picks raised
 * through OnModeClicked and shown via SetMode.
 */
using UnityEngine.UI;
using ui5;

namespace section
{
	public interface IBoxUISimple
	{
		ButtonToggle5 togglePlaneCube { get; }
		Button newButton { get; }
		Button clearButton { get; }
		event System.Action<SectionBoxModel.Mode> OnModeClicked;
		void SetMode(SectionBoxModel.Mode currentMode);
	}
}
