/*
 * Abstract VR controller input: subclasses report button, pad and stick states, while the base
 * keeps one flag for whether the right pad drives navigation or GUI scrolling. The flag starts as
 * navigation, and the two properties always read as opposites.
 */
using UnityEngine;

public abstract class BaseVRControllersInput : MonoBehaviour
{
	private bool _useRightPadForNavigation = true;

	public bool UseRightPadForNavigation => _useRightPadForNavigation;

	public bool UseRightPadForGuiScroll => !_useRightPadForNavigation;

	public abstract bool ClashTogglerDown();

	public abstract bool BothControllersIsActive();

	public abstract bool RightPadBottom_IsDown();

	public abstract bool RightPadBottom_Pressed();

	public abstract bool RightPadTop_IsDown();

	public abstract bool RightPadTop_Pressed();

	public abstract bool RightPadUp();

	public abstract bool RightControllerDpadDownRight();

	public abstract bool RightControllerDpadDownLeft();

	public abstract float GetRightControllerVertical();

	private void ToggleRightPadUsage(bool forNavigation)
	{
		_useRightPadForNavigation = forNavigation;
	}

	/// <summary>
	/// The argument is inverted: passing true switches the pad to scrolling and false returns it to
	/// navigation.
	/// </summary>
	public void UpdateRightPadFunction(bool useForScroll)
	{
		ToggleRightPadUsage(!useForScroll);
	}

	public abstract void ToggleRaycast(bool enabled);
}
