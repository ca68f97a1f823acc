/*
 * Answers every gesture query with the current value of one boolean property, so a single flag
 * decides whether clicks, presses, hovers, wheel, zoom and drag starts are claimed; Drag and
 * FinishDrag do nothing.
 */
#pragma warning disable 1591

using UnityEngine;

public class BoolGestureBlocker : IGestureHandler
{
	private IGetEventedProperty<bool> consumeProp;

	public BoolGestureBlocker(IGetEventedProperty<bool> consumeProp)
	{
		this.consumeProp = consumeProp;
	}

	/// <summary>
	/// Read on every call, so a change to the property takes effect on the next gesture without
	/// rebuilding this handler.
	/// </summary>
	private bool ConsumeGestures { get { return consumeProp.Value; } }

	bool IGestureHandler.BlockMouseDown(Vector2 mouse)
	{
		return ConsumeGestures;
	}

	bool IGestureHandler.Click(Vector2 mouse)
	{
		return ConsumeGestures;
	}

	bool IGestureHandler.DoubleClick(Vector2 mouse)
	{
		return ConsumeGestures;
	}

	void IGestureHandler.Drag(Vector2 mouseFrom, Vector2 delta)
	{
	}

	bool IGestureHandler.DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return ConsumeGestures;
	}

	void IGestureHandler.FinishDrag()
	{
	}

	bool IGestureHandler.Hover(Vector2 mouse)
	{
		return ConsumeGestures;
	}

	bool IGestureHandler.Press(Vector2 mouse)
	{
		return ConsumeGestures;
	}

	bool IGestureHandler.Wheel(Vector2 center, float value)
	{
		return ConsumeGestures;
	}

	bool IGestureHandler.ZoomGesture(Vector2 center, float value)
	{
		return ConsumeGestures;
	}
}
