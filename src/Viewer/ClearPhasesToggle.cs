/*
 * Drives a toolbar toggle that switches off the scene's phase display and later restores it. Init
 * subscribes to scene loading and button clicks. On each loaded scene root, the phase events
 * re-run UpdateToggleState, which derives interactability and the on/off state from the root's
 * phase filter, active phase and phase state.
 */
using ui.common;
using UnityEngine;

/// <summary>
/// Domain logic of 'Clear Phase' button on the Sheet Toolbar 
/// </summary>
internal class ClearPhasesToggle
{
	ui.common.ToggleButton toggleBtn;
	/// <summary>
	/// Phase state captured just before switching to Deactivate, so the next click returns to
	/// exactly that state.
	/// </summary>
	ScenePhaseStateEnum previousState;

	public bool Interactable
	{
		get
		{
			return _interactable;
		}
		set
		{
			_interactable = value;
			UpdateToggleState();
		}
	}
	public bool _interactable = true;

	public ClearPhasesToggle(ui.common.ToggleButton tgl)
	{
		this.toggleBtn = tgl;
	}

	public void Init()
	{
		SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;

		toggleBtn.clickCallback += HandleClick;

		UpdateToggleState();
	}

	private void HandleSceneLoaded()
	{
		if (Scene.vimRoot != null)
		{
			Scene.vimRoot.OnActivePhaseWasChanged += UpdateToggleState;
			Scene.vimRoot.OnPhaseFilterWasChanged += UpdateToggleState;
			Scene.vimRoot.OnScenePhaseStateWasChanged += UpdateToggleState;
		}

		UpdateToggleState(); // Initial refresh
	}

	void HandleClick()
	{
		if (Scene.vimRoot == null)
			return;

		if (Scene.vimRoot.ScenePhaseState == ScenePhaseStateEnum.Deactivate)
		{
			Scene.vimRoot.ScenePhaseState = previousState;
		}
		else
		{
			previousState = Scene.vimRoot.ScenePhaseState;
			Scene.vimRoot.ScenePhaseState = ScenePhaseStateEnum.Deactivate;
		}
	}

	void UpdateToggleState()
	{
		// Usable only with a scene root whose filter is not All and whose ActivePhaseId is not -1.
		// The Interactable flag can still disable it. It shows ON only while the phase state is
		// also Normal.
		bool objectsAllowAPhaseFilterOption = Scene.vimRoot != null &&
											  Scene.vimRoot.PhaseFilter != PhaseDisplayConstants.PhaseFilter.All &&
											  Scene.vimRoot.ActivePhaseId != -1;

		toggleBtn.Interactable = _interactable && objectsAllowAPhaseFilterOption;

		bool isActive = Scene.vimRoot != null &&
						Scene.vimRoot.PhaseFilter != PhaseDisplayConstants.PhaseFilter.All &&
						Scene.vimRoot.ActivePhaseId != -1 &&
						Scene.vimRoot.ScenePhaseState == ScenePhaseStateEnum.Normal;

		toggleBtn.CurrentState = (isActive ? ToggleButtonState.ON_STATE : ToggleButtonState.OFF_STATE);
	}
}
