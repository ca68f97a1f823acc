/*
 * Edits the loaded project's optimization settings through an IProjectOptimizationModel. Control
 * clicks write straight to the model. The model's change event requests a refresh and clears any
 * shown message, and Refresh mirrors model state onto the controls. A fresh model is created when
 * the tab appears or the project changes while the tab is visible. It is dropped when the tab is
 * about to disappear or when no project is loaded. Apply either runs the model's returned process
 * or reports that changes were applied.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ProjectOptimizationTab : ui5.TabScreen
{
	[SerializeField]
	private CanvasGroup cloudCompresionGroupBlocker;

	[SerializeField]
	private ui5.RadioGroup5 cloudCompresionGroupElement;

	[SerializeField]
	private CanvasGroup textureGroupBlocker;

	[SerializeField]
	private ui5.ButtonToggle5 shouldOptimizeTexturesForDesctopElement;

	[SerializeField]
	private ui5.ButtonToggle5 shouldOptimizeTexturesForIPadElement;

	[SerializeField]
	private ui5.ButtonToggle5 shouldPurgeAllTexturesElement;

	[SerializeField]
	private ui5.RadioGroup5 lastHopeOptimizationGroup;

	[SerializeField]
	private Text messageText;

	[SerializeField]
	private Button applyChangesBtton;

	/// <summary>
	/// Null when no project is loaded or the tab is hidden; in that case the screen and all
	/// controls are non-interactive.
	/// </summary>
	private project.settings.IProjectOptimizationModel _model;

	protected override void Awake()
	{
		base.Awake();
		LoadedProject.OnProjectWasChanged += HandleProjectWasChanged;
		cloudCompresionGroupElement.OnItemWasClicked += delegate(ulong id)
		{
			// The clicked item's id is cast straight to the enum, so the group's item ids must
			// equal the enum values.
			Model.CloudCompresionType = (project.settings.CloudCompresionTypeEnum)id;
		};
		shouldOptimizeTexturesForDesctopElement.clickCallback += delegate
		{
			// The toggle flips the model flag; the model's change event then repaints the
			// controls.
			Model.ShouldTexturesAreOptimizedForDesctop = !Model.ShouldTexturesAreOptimizedForDesctop;
		};
		shouldOptimizeTexturesForIPadElement.clickCallback += delegate
		{
			Model.ShouldTexturesAreOptimizedForIPad = !Model.ShouldTexturesAreOptimizedForIPad;
		};
		shouldPurgeAllTexturesElement.clickCallback += delegate
		{
			Model.ShouldTexturesArePurged = !Model.ShouldTexturesArePurged;
		};
		lastHopeOptimizationGroup.OnItemWasClicked += delegate(ulong id)
		{
			Model.LastHopeOptimization = (project.settings.LastHopeOptimizationEnum)id;
		};
		((UnityEvent)applyChangesBtton.onClick).AddListener(HandlerOnApplyChangesClick);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		LoadedProject.OnProjectWasChanged -= HandleProjectWasChanged;
	}

	private void HandleProjectWasChanged(ralveto.Project from, ralveto.Project to)
	{
		// A non-null project gets a new model; a null project drops the model and locks the
		// screen.
		if (to != null)
		{
			Initialize();
		}
		else
		{
			Model = null;
		}
		FireReqestToRefresh();
	}

	private void HandlerOnApplyChangesClick()
	{
		if (Model != null)
		{
			// While the host database is locked, only a warning is shown and the model is left
			// untouched.
			if (DorviLin.ViewerMaster.instance.IsLockHostDB)
			{
				aux.Trace.Warning(aux.UserText.ErrorProjectIsLocked);
				return;
			}
			// A null process is reported as changes applied; otherwise the process is handed to
			// ApplyChangesProcess.
			threading.vibAsyncProcess vibAsyncProcess = Model.ApplyChanges();
			if (vibAsyncProcess != null)
			{
				ApplyChangesProcess(vibAsyncProcess);
			}
			else
			{
				aux.Trace.Warning(aux.UserText.ChangesApplied);
			}
		}
	}

	protected override void Refresh()
	{
		if (IsVisible)
		{
			Screen.IsInteractable = Model != null;
			cloudCompresionGroupBlocker.interactable = Model != null && Model.IsCloudCompresionGroupActive;
			// Without a model, both radio groups receive ulong.MaxValue as their selected id.
			cloudCompresionGroupElement.SelectedItemId = (Model != null) ? ((ulong)Model.CloudCompresionType) : ulong.MaxValue;
			textureGroupBlocker.interactable = Model != null && Model.IsTexturesGroupActive;
			shouldOptimizeTexturesForDesctopElement.SetState(Model != null && Model.ShouldTexturesAreOptimizedForDesctop);
			shouldOptimizeTexturesForIPadElement.SetState(Model != null && Model.ShouldTexturesAreOptimizedForIPad);
			shouldPurgeAllTexturesElement.SetState(Model != null && Model.ShouldTexturesArePurged);
			lastHopeOptimizationGroup.SelectedItemId = (Model != null) ? ((ulong)Model.LastHopeOptimization) : ulong.MaxValue;
			((Selectable)applyChangesBtton).interactable = Model != null && Model.IsChanged;
			// A non-empty message replaces the apply button. The message is cleared on appear and
			// on any model change, through ClearTrace.
			bool hasMessage = !string.IsNullOrEmpty(messageText.text);
			((Component)messageText).gameObject.SetActive(hasMessage);
			((Component)applyChangesBtton).gameObject.SetActive(!hasMessage);
		}
	}

	public override void ViewWillAppear()
	{
		base.ViewWillAppear();
		messageText.text = string.Empty;
		Initialize();
		// The screen is locked again after Initialize; the refresh fired in ViewDidAppear sets
		// interactivity from the model.
		Screen.IsInteractable = false;
	}

	public override void ViewDidAppear()
	{
		base.ViewDidAppear();
		FireReqestToRefresh();
	}

	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		if (Model != null)
		{
			UnSubscribe(Model);
			Model = null;
		}
	}

	public override void ViewDidDisappear()
	{
		base.ViewDidDisappear();
		if (Model != null)
		{
			Model.Revert();
		}
	}

	protected override void ReceiveWarning(string message, string title)
	{
		// Warnings and errors are shown in the message text, which hides the apply button on the
		// next refresh.
		messageText.text = message;
		FireReqestToRefresh();
	}

	protected override void ReceiveError(string message, string title)
	{
		messageText.text = message;
		FireReqestToRefresh();
	}

	private void ClearTrace()
	{
		messageText.text = string.Empty;
	}

	private project.settings.IProjectOptimizationModel Model
	{
		get
		{
			return _model;
		}
		set
		{
			// Assigning the same model does nothing, so its handlers are never attached twice.
			if (_model == value)
			{
				return;
			}
			if (_model != null)
			{
				UnSubscribe(_model);
			}
			_model = value;
			if (_model != null)
			{
				Subscribe(_model);
			}
			Screen.IsInteractable = _model != null;
		}
	}

	private void Subscribe(project.settings.IProjectOptimizationModel model)
	{
		model.OnModelWasChanged += FireReqestToRefresh;
		model.OnModelWasChanged += ClearTrace;
	}

	private void UnSubscribe(project.settings.IProjectOptimizationModel model)
	{
		model.OnModelWasChanged -= FireReqestToRefresh;
		model.OnModelWasChanged -= ClearTrace;
	}

	private void Initialize()
	{
		if (IsVisible)
		{
			// An existing model is replaced by one for the current project; the setter moves the
			// handlers to it.
			Model = new project.settings.ProjectOptimizationModel(LoadedProject.Instance);
		}
	}
}
