/*
 * Tells single clicks from double clicks on a sibling Button by timing successive onClick events,
 * and separately re-raises raw pointer clicks as a C# event.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Button))]
public sealed class DoubleClickButton : MonoBehaviour, IPointerClickHandler
{
	public event Action<PointerEventData> OnPointerClickWasOccurred;

	[NonSerialized]
	[HideInInspector]
	public Button button;

	[HideInInspector]
	public Button.ButtonClickedEvent onClick;
	[HideInInspector]
	public Button.ButtonClickedEvent onDoubleClick;

	DateTime lastClick = new DateTime();

	/// <summary>
	/// Window in seconds; a second click arriving sooner than this after the last single click
	/// counts as a double click.
	/// </summary>
	float delta = 0.3f;

	void Awake()
	{
		button = GetComponent<Button> ();
		button.onClick.AddListener (ClickHandler);
	}

	/// <summary>
	/// A double click returns without updating lastClick, so timing stays anchored to the previous
	/// single click: clicks at 0.0 s and 0.2 s give single then double, and a third at 0.25 s is
	/// also under 0.3 s from 0.0 s and fires another double.
	/// </summary>
	void ClickHandler()
	{
		if ((DateTime.Now - lastClick).TotalSeconds < delta)
		{
			if (onDoubleClick != null)
				onDoubleClick.Invoke ();
			return;
		} 
		else 
		{
			if (onClick != null)
				onClick.Invoke ();

			lastClick = DateTime.Now;
		}
	}

	/// <summary>
	/// Runs independently of ClickHandler, so subscribers see every pointer click, including ones
	/// the Button turns into single or double clicks.
	/// </summary>
	public void OnPointerClick(PointerEventData eventData)
	{
		if (OnPointerClickWasOccurred != null)
			OnPointerClickWasOccurred(eventData);
	}
}
