using System.Collections.Generic;
using iGUI;
using UnityEngine;

/// <summary>
/// Keeps gestures that start over the iGUI panels laid on a view (toolbars, lists) from reaching the
/// view's handlers after it: a gesture at a point inside a shown container is reported as handled.
/// Containers come from the scene (blockContainers) and from code (runtimeblockContainers); points are
/// screen pixels from the bottom left, as the gesture system gives them.
/// </summary>
public class GUIGesturesHandler : MonoBehaviour, IGestureHandler
{
	[SerializeField] private List<iGUIElement> blockContainers = new List<iGUIElement>();

	[System.NonSerialized] public List<iGUIElement> runtimeblockContainers = new List<iGUIElement>();

	private bool isEnabled = true;

	/// <summary>While false nothing is blocked.</summary>
	public bool IsEnabled
	{
		get { return isEnabled; }
		set { isEnabled = value; }
	}

	public bool IsOverGUI(Vector2 mouse)
	{
		if (!isEnabled)
			return false;
		var guiPoint = new Vector2(mouse.x, Screen.height - mouse.y);
		return Contains(blockContainers, guiPoint) || Contains(runtimeblockContainers, guiPoint);
	}

	private static bool Contains(List<iGUIElement> containers, Vector2 guiPoint)
	{
		if (containers == null)
			return false;
		foreach (var container in containers)
			if (container != null && container.IsVisible() && container.getAbsoluteRect().Contains(guiPoint))
				return true;
		return false;
	}

	public bool BlockMouseDown(Vector2 mouse) { return IsOverGUI(mouse); }
	public bool Click(Vector2 mouse) { return IsOverGUI(mouse); }
	public bool DoubleClick(Vector2 mouse) { return IsOverGUI(mouse); }
	public bool Press(Vector2 mouse) { return IsOverGUI(mouse); }
	public bool Hover(Vector2 mouse) { return IsOverGUI(mouse); }
	public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return IsOverGUI(mouseFrom); }
	public void Drag(Vector2 mouseFrom, Vector2 delta) { }
	public void FinishDrag() { }
	public bool Wheel(Vector2 center, float value) { return IsOverGUI(center); }
	public bool ZoomGesture(Vector2 center, float value) { return IsOverGUI(center); }
}
