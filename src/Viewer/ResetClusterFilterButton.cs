/*
 * The button is shown only while the connection allows it through SetCanBeVisible and
 * IssueFiltersPanel reports an active custom cluster filter. It is re-evaluated whenever the
 * custom filter changes. Clicking clears that filter, and CurrentState stays fixed at 1.
 */
using aux;
using iGUI;
using UnityEngine;

public class ResetClusterFilterButton
{
    private ui.common.ToggleButton toggleBtn;

    private bool canBeVisible;

    public ResetClusterFilterButton(ui.common.ToggleButton tgl)
    {
        toggleBtn = tgl;
    }

    public void Init()
    {
        toggleBtn.CurrentState = 1;
        toggleBtn.clickCallback += HandleClick;
        Singleton<IssueFiltersPanel>.Instance.OnCustomIdsFilterChanged += Refresh;
    }

    public void SetCanBeVisible(bool canBeVisible)
    {
        this.canBeVisible = canBeVisible;
        Refresh();
    }

    private void Refresh()
    {
        toggleBtn.setEnabled(canBeVisible && Singleton<IssueFiltersPanel>.Instance.HasCustomClusterFilterActive());
    }

    private void HandleClick()
    {
        Singleton<IssueFiltersPanel>.Instance.ClearCustomClusterFilter();
    }
}
