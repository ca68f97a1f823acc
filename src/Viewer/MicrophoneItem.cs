/*
 * A single selectable row of the microphone picker, backed by a toggle button, which reports its
 * device name through OnSelect.
 */
using UnityEngine;

public class MicrophoneItem : MonoBehaviour
{
	private ui.common.ToggleButton mainButton;
	public System.Action<MicrophoneItem, string> OnSelect = delegate { };

	bool selected;
	private string microName;

	private ui.common.ToggleStyleController styleController;
	
	// Use this for initialization
	void Awake ()
	{
		mainButton = GetComponent<ui.common.ToggleButton>();
		styleController = GetComponent<ui.common.ToggleStyleController>();

		if (mainButton)
		{
			mainButton.clickCallback += this.OnClick;
		}
		selected = false;
	}

	void OnClick()
	{
		// A click on an already selected row reports again without toggling, which lets the list
		// close. An unselected row toggles on first.
		if (selected)
		{
			OnSelect(this, microName);
			return;
		}

		mainButton.Toggle();
		selected = !selected;
		if (selected)
		{
			OnSelect(this, microName);
		}
	}

	public void SetName(string name)
	{
		microName = name;
		if (styleController)
		{
			styleController.SetTitle(name);
		}
	}

	public void Select(bool state)
	{
		// The button is toggled only on a real change, keeping it in step with selected.
		if (selected != state)
		{
			selected = state;
			mainButton.Toggle();
		}

	}
}
