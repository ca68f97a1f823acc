/*
 * One section-cut screen implements many narrow UI interfaces, so each section controller sees
 * only the buttons and Show method of its own mode. Every Show call goes into SetVisualState,
 * which uses one VisualStates value to decide which panels and buttons are active. Viewport states
 * bring in the cut viewport UI, plane states the plane panel and all other states the box panel.
 * Edit-issue states replace close and add-marker with done and cancel. The same Button instances
 * are exposed through several interfaces; for example, doneIssueEdit serves both box and plane
 * issue editing. Hotkeys work only after InitHotkeys builds the trigger list that the input2
 * consumer methods use.
 */
using System;
using System.Collections.Generic;
using section;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SectionUI : Screen5, ISectionBoxUIRegular, IBoxUISimple, IBoxUIEditIssue, IPlaneUIRegular, IPlaneUISimple,
	ISectionPlaneUIEditIssue, IPlaneUIViewportInit, IPlaneUIViewportPosition, ISectionBoxUIEditViewportBounds,
	ISectionMinimizedUI, input2.IToggleConsumer, input2.IConsumer
{
	/// <summary>
	/// Hidden falls into SetVisualState's else branches, so it still activates the box panel,
	/// simple modes, close and add-marker.
	/// </summary>
	private enum VisualStates
	{
		Hidden,

		BoxRegular,
		BoxEditIssue,
		BoxEditIssueClash,
		ViewportBounds,

		PlaneRegular,
		PlaneEditIssue,
		ViewportInit,
		ViewportPosition
	}

	[SerializeField]
	private GameObject simpleModesContainer;

	[SerializeField]
	private ButtonToggle5 togglePlaneCube;

	[SerializeField]
	private AddMarkerButton5 addMarker;


	[SerializeField]
	private SectionBoxUI sectionBoxUI;

	[SerializeField]
	private SectionPlaneUI sectionPlaneUI;


	[SerializeField]
	private Button doneIssueEdit;

	[SerializeField]
	private Button cancelIssueEdit;

	[SerializeField]
	private Button close;

	[SerializeField]
	private SectionCutViewportUI sectionCutViewportUI;

	void ISectionMinimizedUI.SetHiddenState()
	{
		SetVisualState(VisualStates.Hidden);
	}

	/// <summary>
	/// Explicit event accessors forward subscriptions straight to sectionBoxUI, so the handlers are
	/// stored on that component.
	/// </summary>
	event Action<SectionBoxModel.Mode> IBoxUISimple.OnModeClicked
	{
		add { sectionBoxUI.OnModeClicked += value; }
		remove { sectionBoxUI.OnModeClicked -= value; }
	}

	ButtonToggle5 IBoxUISimple.togglePlaneCube => togglePlaneCube;
	Button IBoxUISimple.newButton => sectionBoxUI.newButton;
	Button IBoxUISimple.clearButton => sectionBoxUI.clearButton;

	void IBoxUISimple.SetMode(SectionBoxModel.Mode currentMode)
	{
		sectionBoxUI.SetMode(currentMode);
	}

	Button ISectionBoxUIRegular.close => close;
	AddMarkerButton5 ISectionBoxUIRegular.addMarker => addMarker;

	void ISectionBoxUIRegular.Show()
	{
		SetVisualState(VisualStates.BoxRegular);
	}

	Button IBoxUIEditIssue.doneIssueEdit => doneIssueEdit;
	Button IBoxUIEditIssue.cancelIssueEdit => cancelIssueEdit;

	/// <summary>
	/// Clash editing has its own state so that SetVisualState can hide the plane/box toggle.
	/// </summary>
	void IBoxUIEditIssue.Show(bool isClash)
	{
		SetVisualState(isClash ? VisualStates.BoxEditIssueClash : VisualStates.BoxEditIssue);
	}

	ButtonToggle5 IPlaneUISimple.togglePlaneCube => togglePlaneCube;
	Button IPlaneUISimple.clearButton => sectionPlaneUI.clearButton;
	Button IPlaneUISimple.newButton => sectionPlaneUI.newButton;
	ButtonToggle5 IPlaneUISimple.linkSheet => sectionPlaneUI.linkSheet;

	Button IPlaneUIRegular.close => close;
	AddMarkerButton5 IPlaneUIRegular.addMarker => addMarker;

	void IPlaneUIRegular.Show()
	{
		SetVisualState(VisualStates.PlaneRegular);
	}

	Button ISectionPlaneUIEditIssue.doneIssueEdit => doneIssueEdit;
	Button ISectionPlaneUIEditIssue.cancelIssueEdit => cancelIssueEdit;

	void ISectionPlaneUIEditIssue.Show()
	{
		SetVisualState(VisualStates.PlaneEditIssue);
	}

	Button IPlaneUIViewportInit.cancel => sectionCutViewportUI.cancel;
	Button IPlaneUIViewportInit.done => sectionCutViewportUI.done;
	Button IPlaneUIViewportInit.reset => sectionCutViewportUI.reset;

	void IPlaneUIViewportInit.Show()
	{
		SetVisualState(VisualStates.ViewportInit);
	}

	Button IPlaneUIViewportPosition.cancel => sectionCutViewportUI.cancel;
	Button IPlaneUIViewportPosition.done => sectionCutViewportUI.done;

	void IPlaneUIViewportPosition.Show()
	{
		SetVisualState(VisualStates.ViewportPosition);
	}

	Button ISectionBoxUIEditViewportBounds.cancel => sectionCutViewportUI.cancel;
	Button ISectionBoxUIEditViewportBounds.done => sectionCutViewportUI.done;
	Text ISectionBoxUIEditViewportBounds.boundsUpperText => sectionCutViewportUI.boundsUpperText;
	Text ISectionBoxUIEditViewportBounds.boundsLowerText => sectionCutViewportUI.boundsLowerText;

	void ISectionBoxUIEditViewportBounds.Show()
	{
		SetVisualState(VisualStates.ViewportBounds);
	}

	/// <summary>
	/// Screen transitions need no handling here; visuals change only through the interface Show
	/// methods.
	/// </summary>
	protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
	{
	}

	private void SetVisualState(VisualStates state)
	{
		// Example: ViewportBounds sets the viewport UI to VIEWPORT_BOUNDS and hides simple modes.
		// Because it is not in the plane list below, the box panel stays active.
		if (state == VisualStates.ViewportInit)
		{
			sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.VIEWPORT_INIT);
			simpleModesContainer.SetActive(false);
		}
		else if (state == VisualStates.ViewportPosition)
		{
			sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.VIEWPORT_POSITION);
			simpleModesContainer.SetActive(false);
		}
		else if (state == VisualStates.ViewportBounds)
		{
			sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.VIEWPORT_BOUNDS);
			simpleModesContainer.SetActive(false);
		}
		else
		{
			sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.HIDDEN);
			simpleModesContainer.SetActive(true);
		}

		// ViewportInit and ViewportPosition count as plane states and ViewportBounds counts as a
		// box state, matching the interfaces that show them.
		bool plane = state == VisualStates.PlaneRegular ||
					 state == VisualStates.PlaneEditIssue ||
					 state == VisualStates.ViewportInit ||
					 state == VisualStates.ViewportPosition;

		sectionPlaneUI.content.SetActive(plane);
		sectionBoxUI.content.SetActive(!plane);
		togglePlaneCube.gameObject.SetActive(state != VisualStates.BoxEditIssueClash);
		// The toggle state is set from the plane flag even in the clash state, where the toggle is
		// hidden.
		togglePlaneCube.SetState(plane);

		bool editIssueMode = state == VisualStates.PlaneEditIssue ||
							 state == VisualStates.BoxEditIssue ||
							 state == VisualStates.BoxEditIssueClash;

		addMarker.ToggleVisible(!editIssueMode);
		close.gameObject.SetActive(!editIssueMode);
		doneIssueEdit.gameObject.SetActive(editIssueMode);
		cancelIssueEdit.gameObject.SetActive(editIssueMode);
	}

	public void InitHotkeys()
	{
		// Escape is bound to cancelIssueEdit, close and the viewport cancel; SetVisualState never
		// leaves cancelIssueEdit and close active at the same time.
		triggers = new List<input2.TriggerData>();
		triggers.Add(input2.TriggerData.Generate(addMarker.GetAreaForHotKey(),
			input2.Input2.createIssueConfig));
		triggers.Add(input2.TriggerData.Generate(cancelIssueEdit, new input2.HotKeyConfig(KeyCode.Escape)));
		triggers.Add(input2.TriggerData.Generate(close, new input2.HotKeyConfig(KeyCode.Escape)));
		triggers.Add(
			input2.TriggerData.Generate(sectionCutViewportUI.cancel, new input2.HotKeyConfig(KeyCode.Escape)));
	}


	/// <summary>
	/// Null until InitHotkeys runs; Consume ignores input until then.
	/// </summary>
	private List<input2.TriggerData> triggers;

	bool input2.IToggleConsumer.IsActive => true;

	void input2.IConsumer.Consume(input2.IReusableData inputData)
	{
		if (triggers != null)
			input2.Strategy.Consume(inputData, triggers);
	}

	void input2.IConsumer.Fill(input2.Input2Log log)
	{
		input2.TriggerData.Fill(log, triggers);
	}
}
