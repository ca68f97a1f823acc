using System;
using System.Collections.Generic;

using UnityEngine;
using iGUI;

/// <summary>
/// Class iGUIToggleButtonExtented.
/// Implements <see cref="iGUIButtonExtended" />
/// </summary>
/// <seealso cref="iGUIButtonExtended" />
public class iGUIToggleButtonExtented : iGUIButtonExtended
{
	/// <summary>
	/// Shared seed for GUIUtility.GetControlID so every instance draws its ids from the same hash.
	/// </summary>
	private static int hash;

	/// <summary>
	///  Are the click events fired?
	/// </summary>
	public bool enableClickCallback = true;

	public ButtonStyle styleData2;

	private int _currentState;

	public iGUIAction[] onToggle = new iGUIAction[] { };

	[NonSerialized]
	[HideInInspector]
	public iGUIEventCallback toggleCallback;

	static iGUIToggleButtonExtented()
	{
		hash = "iGUIToggleButtonExtented".GetHashCode();
	}

	/// <summary>
	/// Awakes this instance.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		this.id = GUIUtility.GetControlID(hash, FocusType.Passive);

		clickCallback += clickCallbackImplemetation;
		UpdateStyle();
	}

	/// <summary>
	/// Gets or sets the state of the current.
	/// </summary>
	/// <value>The state of the current.</value>
	public int CurrentState
	{
		get
		{
			return _currentState;
		}

		set
		{
			// Setting the same value skips the style refresh.
			if (_currentState == value)
			{
				return;
			}

			_currentState = value;

			UpdateStyle();
		}
	}

	/// <summary>
	/// Clicks the callback implemetation.
	/// </summary>
	/// <param name="caller">The caller.</param>
	private void clickCallbackImplemetation(iGUIElement caller)
	{
		// The Toggle event fires on every click, even when enableClickCallback is false and the
		// state does not change.
		triggerEvent("Toggle");
		if (!enableClickCallback)
		{
			return;
		}

		// Only states 0 and 1 flip; any other value set through CurrentState stays fixed on click.
		if ((_currentState < 0) || (1 < _currentState))
		{
			return;
		}

		CurrentState = (_currentState + 1) % 2;
	}

	/// <summary>
	/// Updates the style.
	/// </summary>
	protected override void UpdateStyle()
	{
		// State 1 uses styleData2; 0 and every other value use styleData.
		ButtonStyle style = CurrentState == 1 ? styleData2 : styleData;

		UpdateStyle(style);

	}

	/// <summary>
	/// Gets the event names.
	/// </summary>
	/// <returns>List&lt;System.String&gt;.</returns>
	public override List<string> getEventNames()
	{
		base.getEventNames();
		this.eventNames.Add("Toggle");

		return this.eventNames;
	}

	/// <summary>
	/// afters the initialize.
	/// </summary>
	protected override void afterInit()
	{
		this.initActions(onToggle);
	}
}
