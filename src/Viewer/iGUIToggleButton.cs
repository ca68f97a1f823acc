using System;

using UnityEngine;
using iGUI;

#pragma warning disable 1591

/// <summary>
/// Button that steps through toggleStates on each click, wrapping from the last entry back to the
/// first, and runs the onClick action of the state it lands on.
/// </summary>
public partial class iGUIToggleButton : iGUIButton
{
	[Serializable]
	public class ToggleState
	{
		public Texture2D normalBackground;
		public Texture2D hoverBackground;
		public Texture2D activeBackground;
		public string text;
		public iGUIAction onClick;
	}

	private int _currentState = 0; // current toggle state index
	public ToggleState[] toggleStates;

	// toggle button state property setter
	public int CurrentState
	{
		get
		{
			return _currentState;
		}

		set
		{
			// The index is stored even when out of range; only an in-range index restyles the
			// button, and the setter never runs onClick.
			_currentState = value;

			if (_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState)
			{
				Set(toggleStates[_currentState]);
			}
		}
	}

	// init toggle button state variable
	void Start()
	{
		clickCallback += clickCallbackImplemetation;

		if (_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState)
		{
			// Applies the initial state, so its onClick action fires once at startup.
			Apply(toggleStates[_currentState]);
		}
	}

	// switch toggle button state for a click
	private void clickCallbackImplemetation(iGUIElement caller)
	{
		if (_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState)
		{
			_currentState += 1;
			// Wraps the index; with three states, 2 becomes 0.
			_currentState %= toggleStates.Length;

			Apply(toggleStates[_currentState]);
		}
	}

	// set new toggle button state and run onClick action
	private void Apply(ToggleState state)
	{
		Set(state);

		if (state == null)
		{
			return;
		}

		iGUIAction clickAction = state.onClick;

		if (clickAction == null)
		{
			return;
		}

		clickAction.startActRoutine(this);
	}

	// set new toggle button state
	private void Set(ToggleState state)
	{
		if (state == null)
		{
			return;
		}

		style.normal.background = state.normalBackground;
		style.hover.background = state.hoverBackground;
		style.active.background = state.activeBackground;

		label.text = state.text;
	}
}
