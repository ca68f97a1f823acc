/*
 * Moves an element to the default reparent target while the slider is unfolded and restores it
 * when the slider folds; a parent resize just sets the slider to folded instead of recomputing the
 * position.
 */
using UnityEngine;

namespace ui.common
{
    public class UnfoldingSliderReparenter : MonoBehaviour
	{
		[SerializeField]
		private UnfoldingSlider slider;

		[SerializeField]
		private ElementReparenter reparentableElement;

		#region MonoBehaviour

		private void Start()
		{
			slider.OnIsUnfoldedWasChandged += HandleUnfoldedChanged;
			reparentableElement.Init();
		}

		#endregion

		public void HandleParentResized()
		{
			slider.IsUnfolded = false;
		}

		private void HandleUnfoldedChanged(bool isUnfolded)
		{
			if(isUnfolded)
			{
				reparentableElement.ReparentToDefaultTarget();
			}
			else
			{
				reparentableElement.RestoreOriginalParent();
			}
		}
	}
}
