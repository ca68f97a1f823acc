/*
 * Header bar of the issues list with a caption and a count in one of three modes: all issues,
 * selected issues, or clashes in a group. Each Show method records the mode, writes both labels
 * and recomputes which buttons are visible. The back button appears only in clash mode, and reset
 * filters appears only in normal mode while the filter panel reports changes. The filter panel's
 * change event triggers the same recheck.
 */
using UnityEngine;

public class GUIIssuesListBar : MonoBehaviour
{
	[SerializeField]
	private iGUI.iGUILabel topCaption;

	[SerializeField]
	private iGUI.iGUILabel bottomCaption;

	[SerializeField]
	private ui.common.Element backFromClashGroup;

	[SerializeField]
	private ui.common.Element resetFilters;

	public event System.Action OnClashClickBack;

	private enum State
	{
		NORMAL,
		SELCTED,
		SUB_CLASHES
	}

	private State current;

	private void Awake()
	{
		backFromClashGroup.clickCallback += ()
			=> OnClashClickBack.Invoke();
		resetFilters.clickCallback += HandleResetAllIssuesCallback;
		// Subscribing to the filter panel singleton lets the reset button appear or hide as
		// filters are edited, without another Show call.
		aux.Singleton<IssueFiltersPanel>.Instance.OnFilterValueChanged += HandleOnFilterValueChanged;
	}

	public void ShowNormalView(int count)
	{
		current = State.NORMAL;
		topCaption.label.text = aux.UserText.Issues;
		bottomCaption.label.text = count.ToString();
		RefreshButtonsVisible();
	}

	public void ShowSelectedView(int selected, int total)
	{
		current = State.SELCTED;
		topCaption.label.text = aux.UserText.SelectedIssues;
		// Example: 3 selected out of 10 passes 3 and then 10 into the NumberOf format string.
		bottomCaption.label.text = string.Format(aux.UserText.NumberOf, selected, total);
		RefreshButtonsVisible();
	}

	public void ShowClashView(int clashes)
	{
		current = State.SUB_CLASHES;
		topCaption.label.text = aux.UserText.Clashes;
		bottomCaption.label.text = clashes.ToString();
		RefreshButtonsVisible();
	}

	private void HandleOnFilterValueChanged() => RefreshButtonsVisible();
	
	private void HandleResetAllIssuesCallback()
	{
		// Both the filter panel and the markers' text filter input are cleared, and the panel's
		// change event then hides this button again.
		aux.Singleton<IssueFiltersPanel>.Instance.ResetToCurrentIssues();
		aux.Singleton<GUIMarkers>.Instance.ClearFilterInput();
	}

	private void RefreshButtonsVisible()
	{
		backFromClashGroup.setEnabled(current == State.SUB_CLASHES);
		resetFilters.setEnabled((current == State.NORMAL) && aux.Singleton<IssueFiltersPanel>.Instance.HasChanges());
	}
}
