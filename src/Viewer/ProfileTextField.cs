using UnityEngine;
using System;
using aux;
using iGUI;
using ui.common;
using ui.text;

/// <summary>
/// Class ProfileTextField.
/// Implements <see cref="UnityEngine.MonoBehaviour" />
/// </summary>
/// <seealso cref="UnityEngine.MonoBehaviour" />
[Serializable]
public class ProfileTextField : MonoBehaviour
{
	/// <summary>
	/// The container
	/// </summary>
	[SerializeField]
	public iGUIPanel container;

	/// <summary>
	/// The text
	/// </summary>
	[SerializeField]
	public TextControl text;

	/// <summary>
	/// The stroke
	/// </summary>
	[SerializeField]
	public Element stroke;

	/// <summary>
	/// The clear
	/// </summary>
	[SerializeField]
	public Element clear;

	/// <summary>
	/// The disabled background color
	/// </summary>
	[SerializeField]
	public Color disabledBackgroundColor;

	/// <summary>
	/// The enabled background color
	/// </summary>
	[SerializeField]
	public Color enabledBackgroundColor;

	/// <summary>
	/// Toggles the specified enabled.
	/// </summary>
	/// <param name="enabled">if set to <c>true</c> [enabled].</param>
	public void Toggle(bool enabled)
	{
		// Locks or unlocks the field: the background, text colour, read-only flag, stroke and
		// clear button all switch together.
		container.backgroundColor = enabled ? enabledBackgroundColor : disabledBackgroundColor;
		text.labelColor = enabled ? Color.black : ColorsDef.gb_def;
		// The default colour is copied from the label colour so both match in either mode.
		text.DefaultTextColor = text.labelColor;
		text.Passive = !enabled;
		text.readOnly = !enabled;
		// The stroke shows only in the locked state, the opposite of the clear button.
		stroke.enabled = !enabled;

		// clear is optional; stroke, text and container must be assigned.
		if (clear != null) clear.enabled = enabled;
	}

	public string Value
	{
		get { return text.Value; }
	}

	public void SetText(string s)
	{
		text.Value = s;
	}

	public bool IsReadOnly()
	{
		return text.readOnly;
	}
}
