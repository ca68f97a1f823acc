using ui.common;

/// <summary>
/// Domain logic of 'Clear Transparency' button on the General Toolbar 
/// </summary>
public class ClearTransparencyToggle
{
	// All the methods are executed in the main thread

	ToggleButton toggleBtn;
	SceneVisibilityEnum previousVisibility;

	public bool Interactable
	{
		get
		{
			return _interactable;
		}
		set
		{
			_interactable = value;
			Refresh();
		}
	}
	public bool _interactable = true;

	public ClearTransparencyToggle(ToggleButton tgl)
	{
		this.toggleBtn = tgl;
	}

	public void Init()
	{
		SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;

		toggleBtn.clickCallback += HandleClick;

		Refresh();
	}

	private void HandleSceneLoaded()
	{
		if (Scene.vimRoot != null)
		{
			Scene.vimRoot.OnSceneVisibilityWasChanged += Refresh;
			Scene.vimRoot.OnVisiblityWasChanged += Refresh;
			Scene.vimRoot.OnDisciplineFilterWasChanged += Refresh;
		}

		Refresh(); // Initial refresh
	}

	void HandleClick()
	{
		if (Scene.vimRoot == null)
			return;

		// Toggles between ForciblyVisible and the visibility saved on the last click.
		if (Scene.vimRoot.SceneVisibility == SceneVisibilityEnum.ForciblyVisible)
			Scene.vimRoot.SceneVisibility = previousVisibility;
		else
		{
			previousVisibility = Scene.vimRoot.SceneVisibility;
			Scene.vimRoot.SceneVisibility = SceneVisibilityEnum.ForciblyVisible;
		}
	}

	/// <summary>
	/// Refreshes the toggle appearance and interactivity. Used internally and as event handler for the scene events
	/// </summary>
	void Refresh()
	{
		// Clickable while something is hidden, or while forced visibility is on so it can be
		// turned off.
		bool isToggleAllowed = Scene.vimRoot != null 
			&& (! Scene.vimRoot.AreAllObjectsAndDisciplineVisible 
				|| Scene.vimRoot.SceneVisibility == SceneVisibilityEnum.ForciblyVisible);

		toggleBtn.Interactable = _interactable && isToggleAllowed;

		bool showOnState = Scene.vimRoot != null && Scene.vimRoot.AreAllObjectsAndDisciplineVisible;

		// The states are inverted. ON means some objects are hidden.
		toggleBtn.CurrentState = showOnState ? ToggleButtonState.OFF_STATE : ToggleButtonState.ON_STATE;
	}
}
