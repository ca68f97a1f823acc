/*
 * Modal dialog that walks through preset import conflicts one at a time and resolves each one with
 * the chosen action: update, keep both, or skip. Open must be called first. It stores the list and
 * callback, resets the choice to UPDATE, clears the apply-to-remaining toggle and shows the first
 * conflict. OK resolves the current conflict and moves on, or resolves every remaining conflict
 * when the toggle is on. After the last one, or on Cancel, it hides and calls OnFinished. Cancel
 * leaves unresolved conflicts as they are. While shown, it swallows all input.
 */
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;

public class PresetsImportConflictsMessageBox : MonoBehaviour, IToggleConsumer
{
	public enum State
	{
		UPDATE,
		KEEP_BOTH,
		SKIP
	}

	public interface IConflict : IGotName
	{
		void Resolve(State state);
	}

	private List<IConflict> conflicts = new List<IConflict>();

	[SerializeField]
	public iGUI.iGUIElement container;

	[SerializeField]
	private ui.common.Element presetNameLbl;

	[SerializeField]
	private ui.common.ToggleButton updateTgl;

	[SerializeField]
	private ui.common.ToggleButton keepBothTgl;

	[SerializeField]
	private ui.common.ToggleButton skipTgl;

	[SerializeField]
	private iGUI.iGUIElement applyToggleContainer;

	[SerializeField]
	private ui.common.ToggleButton aplyForRemainingConflictsTgl;

	[SerializeField]
	private ui.common.Element aplyForRemainingConflictsLabel;

	[SerializeField]
	private ui.common.Element cancelBtn;

	[SerializeField]
	private ui.common.Element okBtn;

	private State current;
	private int currentConflict;
	/// <summary>
	/// Input capture follows the container, so the dialog consumes input only while it is shown.
	/// </summary>
	public bool IsActive => container.enabled;
	private Action OnFinished;

	/// <summary>
	/// Hiding or showing both switches the container and pushes the value into VisibleProp, which
	/// Awake registers with iGUIHelper.
	/// </summary>
	private bool IsVisible
	{
		set
		{
			container.setEnabled(value);
			VisibleProp.Value = value;
		}
	}

	private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

	private void Awake()
	{
		updateTgl.clickCallback += UpdateTgl_clickCallback;
		keepBothTgl.clickCallback += KeepBothTgl_clickCallback;
		skipTgl.clickCallback += SkipTgl_clickCallback;
		aplyForRemainingConflictsTgl.clickCallback += AplyForRemainingConflictsTgl_clickCallback;
		cancelBtn.clickCallback += CancelBtn_clickCallback;
		okBtn.clickCallback += OkBtn_clickCallback;
		iGUIHelper.RegisterMsg(VisibleProp, false, this);
	}

	public void Open(List<IConflict> conflicts, Action OnFinished)
	{
		this.conflicts = conflicts;
		this.OnFinished = OnFinished;
		// The choice is reset only on Open. Between conflicts the previous selection carries over
		// to the next one.
		SetState(State.UPDATE);
		aplyForRemainingConflictsTgl.CurrentState = 0;
		ShowConflict(0);
		IsVisible = true;
	}

	private void OkBtn_clickCallback()
	{
		if (aplyForRemainingConflictsTgl.IsOn)
		{
			// Example: with 5 conflicts and the dialog on index 1, indices 1 through 4 all get the
			// same choice.
			for (int i = currentConflict; i < conflicts.Count; i++)
			{
				conflicts[i].Resolve(current);
			}
			IsVisible = false;
			if (OnFinished != null)
			{
				OnFinished();
			}
		}
		else
		{
			conflicts[currentConflict].Resolve(current);
			int next = currentConflict + 1;
			if (next < conflicts.Count)
			{
				ShowConflict(next);
				return;
			}
			IsVisible = false;
			if (OnFinished != null)
			{
				OnFinished();
			}
		}
	}

	private void CancelBtn_clickCallback()
	{
		IsVisible = false;
		if (OnFinished != null)
		{
			OnFinished();
		}
	}

	private void ShowConflict(int indx)
	{
		currentConflict = indx;
		// Remaining is the count after this one. With 5 conflicts, index 1 leaves 3, and the last
		// index leaves 0, which hides the apply-to-remaining toggle.
		ShowConflict(conflicts[indx], conflicts.Count - indx - 1);
	}

	private void ShowConflict(IConflict conflict, int remaining)
	{
		presetNameLbl.Title = conflict.nameStr;
		RefreshNextConflictsCaption(remaining);
	}

	private void RefreshNextConflictsCaption(int conflicts)
	{
		applyToggleContainer.setEnabled(conflicts > 0);
		aplyForRemainingConflictsLabel.Title = string.Format(aux.UserText.DoThisForTheNextXConflicts, conflicts);
	}

	private void UpdateTgl_clickCallback()
	{
		SetState(State.UPDATE);
	}

	private void KeepBothTgl_clickCallback()
	{
		SetState(State.KEEP_BOTH);
	}

	private void SkipTgl_clickCallback()
	{
		SetState(State.SKIP);
	}

	private void SetState(State state)
	{
		current = state;
		// Exactly one of the three toggles is set to state 1, so they act as a radio group.
		updateTgl.CurrentState = ((current == State.UPDATE) ? 1 : 0);
		keepBothTgl.CurrentState = ((current == State.KEEP_BOTH) ? 1 : 0);
		skipTgl.CurrentState = ((current == State.SKIP) ? 1 : 0);
	}

	private void AplyForRemainingConflictsTgl_clickCallback()
	{
		// The toggle flips its own state here, and OkBtn reads IsOn.
		aplyForRemainingConflictsTgl.Toggle();
	}

	public void Consume(IReusableData inputData)
	{
		// Every input event is consumed so nothing behind the dialog reacts while it is open.
		inputData.ConsumeAllData();
	}

	public void Fill(Input2Log log)
	{
		log.Add("PresetsImportConflictsMessageBox");
	}
}
