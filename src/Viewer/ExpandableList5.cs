/*
 * Turns a button into a show/hide toggle for a container of buttons. Clicking the expand button,
 * any listed button, or outside the container (via ExternalClick5) flips the container's active
 * state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ExpandableList5 : MonoBehaviour
{
	[SerializeField] Button expandButton = null;
	[SerializeField] GameObject container = null;
	[SerializeField] ExternalClick5 containerExternalClick = null;
	[SerializeField] List<Button> sceneElements = null;

	void Awake ()
	{
		expandButton.onClick.AddListener(Toggle);

		// The expand button is registered as part of the inside area, so clicking it toggles once
		// through onClick rather than also counting as an outside click.
		if (containerExternalClick) 
		{
			containerExternalClick.AddArea (expandButton.transform as RectTransform);
			containerExternalClick.OnExternalClick += Toggle;
		}

		foreach (var button in sceneElements)
			Add (button.transform, button);
	}
	
	/// <summary>
	/// Moves the element under the container, keeping its local layout, and makes clicking it
	/// toggle the list closed.
	/// </summary>
	public void Add(Transform trans, Button element)
	{
		trans.SetParent (container.transform, false);
		element.onClick.AddListener (Toggle);
	}

	public void Toggle ()
	{
		ToggleVisible (!container.activeSelf);
	}

	public void ToggleVisible(bool visible)
	{
		container.SetActive (visible);
	}

	/// <summary>
	/// In the editor, fills the ExternalClick5 reference from the container itself, otherwise from
	/// its children.
	/// </summary>
	void OnValidate()
	{
		if (containerExternalClick == null && container != null)
			containerExternalClick = container.GetComponent<ExternalClick5>();

		if (containerExternalClick == null && container != null)
			containerExternalClick = container.GetComponentInChildren<ExternalClick5>();
	}
}
