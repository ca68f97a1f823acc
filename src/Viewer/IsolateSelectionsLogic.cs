using ui.common;

/// <summary>
/// Domain logic of 'Isolate 3D Selection' button on the General Toolbar 
/// </summary>
class IsolateSelectionsLogic
{
	// All the methods are executed in the main thread

	private ToggleButton toggleBtn;

	public IsolateSelectionsLogic(ToggleButton tgl)
	{
		this.toggleBtn = tgl;
	}

	public void Init()
	{
		toggleBtn.clickCallback += SelectionIsolate_clickCallback;
		// The lambda cannot be unsubscribed, so this handler stays for the app's lifetime.
		SceneBuilder.OnSceneRenderChanged += (b) => Refresh();

		Refresh();
	}

	private void SelectionIsolate_clickCallback()
	{
		SceneBuilder.isolateController.ToggleIsolateForIssueSelection();
	}

	/// <summary>
	/// Refreshes the toggle appearance and interactivity. Used internally and as event handler for the scene events
	/// </summary>
	void Refresh()
	{
		// The button shows ON while rendering is off, which is the isolated view.
		toggleBtn.CurrentState = SceneBuilder.doRender ? ToggleButtonState.OFF_STATE : ToggleButtonState.ON_STATE;
	}
}
