/*
 * Filter input view: Awake fetches the required TextControl and Start hooks its value callback.
 * Each change raises OnFilterValueChanged with no arguments, so listeners read TextField.Value
 * themselves.
 */
using aux;
using collaboration;
using System;
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using ui.drawer;
using ui.text;

[RequireComponent(typeof(TextControl))]
public class SimpleFilterViewImpl : MonoBehaviour, FilterView
{
	public event Action OnFilterValueChanged;

	public TextControl TextField { get; private set; }

	public void Clear()
	{
		if (TextField != null)
		{
			TextField.Value = string.Empty;
		}
	}

	#region MonoBehavior
	protected virtual void Awake()
	{
		// Assigned in Awake, so TextField is set before Start subscribes to it.
		TextField = GetComponent<TextControl>();
	}

	protected virtual void Start()
	{
		TextField.valueChangeCallback += OnChangeCallback;
	}
	#endregion

	protected virtual void OnChangeCallback(TextControl textControl)
	{
		if (OnFilterValueChanged != null)
		{
			OnFilterValueChanged();
		}
	}
}
