using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The sheet part of the issue filters as the older sheet screen names it: filter the issues to one
/// sheet (the filters panel's current-sheet filter) or drop that filter, and the sheets selected.
/// </summary>
public class MarkerFilers : MonoBehaviour
{
    IssueFiltersPanel Panel { get { return IssueFiltersPanel.Instance; } }

    public event Action<List<ralveto.Project.Sheet>> OnSelectedSheetsChanged
    {
        add { Panel.OnSelectedSheetsChanged += value; }
        remove { Panel.OnSelectedSheetsChanged -= value; }
    }

    public List<ralveto.Project.Sheet> SelectedSheets { get { return Panel.SelectedSheets; } }

    /// <summary>Filters the issues to sheet (it becomes the current sheet of the filters).</summary>
    public void SetSheetFilter(ralveto.Project.Sheet sheet)
    {
        Panel.HandleCurrentSheetChanged(sheet);
        Panel.SetFilterByCurrentSheet();
    }

    public void ResetSheetFilter()
    {
        Panel.ResetSheetFilter();
    }
}
