/*
 * Handles single and double clicks on issue clusters drawn on a sheet by selecting the cluster's
 * first issue through the Markers2 singleton. A single click on a cluster with more than one entry
 * also sets or clears a custom filter in the issue filters panel, then hands control to the
 * caller's tracker-mode action. A double click may instead open the selected issue in 3D. Both
 * paths call the DontMoveSheetOnMarkerSelect action given to the constructor just before
 * selecting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;

public class SheetClusterClickHandler
{
    public SheetClusterClickHandler(Action DontMoveSheetOnMarkerSelect)
    {
        this.DontMoveSheetOnMarkerSelect = DontMoveSheetOnMarkerSelect;
    }

    /// <summary>
    /// The first entry decides whether the whole cluster is treated as clashes or as issues. The
    /// custom filter is set only when the entries have at least two distinct ids; for example,
    /// three entries that share one clash id give a set of size one, so the filter is cleared
    /// instead. A single-entry cluster leaves the filter untouched.
    /// </summary>
    public void IssuesSheilds_OnClusterClicked(IssueCluster cluster, Vector2 posm, Action SetIssueTrackerModeAction)
    {
        var info = cluster.issueClusterInfo;
        var issuesInfo = info.issuesInfo;

        if (issuesInfo.Count == 0)
        {
            Debug.LogError("no issues in cluster");
            return;
        }

        var firstInfo = issuesInfo[0];

        bool isClash = firstInfo.clashId != null;

        bool customFilterChanged = false;
        if (issuesInfo.Count > 1)
        {
            if (isClash)
            {
                var set = new HashSet<string>();
                foreach (var markupInfo in issuesInfo)
                {
                    set.Add( markupInfo.clashId.GetId() );
                }

                if (set.Count > 1)
                {
                    Singleton<IssueFiltersPanel>.Instance.SetCustomClashesFilter(set);
                    customFilterChanged = true;
                }
            }
            else
            {
                var set = new HashSet<Guid>();
                foreach (var markupInfo in issuesInfo)
                {
                    set.Add( markupInfo.marker.data.GUID );
                }

                if (set.Count > 1)
                {
                    Singleton<IssueFiltersPanel>.Instance.SetCustomIssuesFilter(set);
                    customFilterChanged = true;
                }
            }

            if (!customFilterChanged)
            {
                Singleton<IssueFiltersPanel>.Instance.ClearCustomClusterFilter();
            }
        }

        // Runs before the marker click, so whatever it sets is already in effect when the
        // selection is made.
        DontMoveSheetOnMarkerSelect();

        markers2.MarkerClicked
        (
            new Markers2.IssueClick( firstInfo.marker, false, firstInfo.clashId ),
            false
        );

        // Invoked last, after the filter change and the selection.
        SetIssueTrackerModeAction();
    }



    /// <summary>
    /// Makes the same selection as a single click, but with true as the second MarkerClicked
    /// argument and without any filter change. The 3D view opens only if the resulting selection
    /// has a camera.
    /// </summary>
    public void IssuesSheilds_OnClusterDoubleClicked(IssueCluster cluster, Vector2 pos)
    {
        var info = cluster.issueClusterInfo;
        var issuesInfo = info.issuesInfo;

        if (issuesInfo.Count == 0)
        {
            Debug.LogError("no issues in cluster");
            return;
        }

        var firstInfo = issuesInfo[0];

        DontMoveSheetOnMarkerSelect();
        markers2.MarkerClicked
        (
            new Markers2.IssueClick(firstInfo.marker, false, firstInfo.clashId),
            true
        );

        // The selection is read back from the markers list after the click rather than taken from
        // firstInfo.
        MarkerComponent selectedIssue = markersList.selectedIssue;
        if (selectedIssue != null && selectedIssue.selectedData.Camera != null)
        {
            Markers2.OpenIn3D(selectedIssue, markersList.selectedClashId);
        }
    }

    /// <summary>
    /// Returns the index in the cluster of the currently selected item, or -1. For issue clusters
    /// it matches by marker GUID string. For clash clusters it requires the selected issue to be
    /// the first entry's marker and a clash id to be selected, then matches by clash id. An empty
    /// cluster logs an error and also gives -1.
    /// </summary>
    private int SelectedItemIndex(IssueCluster cluster)
    {
        var issuesInfo = cluster.issueClusterInfo.issuesInfo;

        if (issuesInfo.Count == 0)
        {
            Debug.LogError("no issues in cluster");
            return -1;
        }

        var firstInfo = issuesInfo[0];

        bool isClash = firstInfo.clashId != null;

        MarkerComponent selectedIssue = markersList.selectedIssue;
        if (!isClash)
        {
            if (selectedIssue != null)
            {
                return issuesInfo.FindIndex(info => info.marker.GuidString == selectedIssue.GuidString);
            }
        }
        else
        {
            if (selectedIssue != null && markersList.selectedClashId != null &&
                selectedIssue.GuidString == firstInfo.marker.GuidString)
            {
                return issuesInfo.FindIndex(info => info.clashId.GetId() == markersList.selectedClashId.GetId());
            }
        }

        return -1;
    }


    Action DontMoveSheetOnMarkerSelect;

    /// <summary>
    /// Each access resolves the current singleton instance; nothing is cached here.
    /// </summary>
    Markers2 markers2 => Singleton<Markers2>.Instance;

    IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance;
    GUIMarkersList markersList => issueTracker.markersList;
}
