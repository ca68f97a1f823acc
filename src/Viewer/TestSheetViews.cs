/*
 * Opens one sheet and checks whether the issue tracker and the sheet view's links, viewports, pins
 * and markups are shown as expected. First it cycles the 2D filter modes and clicks a markup to
 * open the issue tracker. Then it clears the marker selection and cycles the modes again with the
 * tracker visible. Last it picks a second marker from the list, switches the tracker to 2D mode
 * and closes it. Each step changes state, waits delta seconds and calls CallFinish with FAIL when
 * the checked state differs.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using input2;
using application.logic;
using ui;
using application;
using static ralveto.Project;

public class TestSheetViews : TestBase
{
    string sheetUUID;
    string issue2dFomSheetGuid;
    string otherIssue2dFomSheetGuid;
    /// <summary>
    /// Seconds each step waits before checking; a view that updates more slowly than this is
    /// reported as a failure.
    /// </summary>
    float delta = 0.2f;

    public TestSheetViews(string sheetUUID, string issue2dFomSheetGuid, string otherIssue2dFomSheetGuid)
    {
        this.sheetUUID = sheetUUID;
        this.issue2dFomSheetGuid = issue2dFomSheetGuid;
        this.otherIssue2dFomSheetGuid = otherIssue2dFomSheetGuid;
    }

    protected override IEnumerator InnerRun()
    {
        yield return OpenSheetWithTimer(sheetUUID);

        bool issueTrackerShouldBeVisible = false;
        yield return TestModeNone(issueTrackerShouldBeVisible);
        yield return TestModePins(issueTrackerShouldBeVisible);
        yield return TestModeMarkups(issueTrackerShouldBeVisible);

        yield return SimulateMarkupClick();
        yield return SimulateNoMarkerSelect();

        issueTrackerShouldBeVisible = true;
        yield return TestModeNone(issueTrackerShouldBeVisible);
        yield return TestModePins(issueTrackerShouldBeVisible);
        yield return TestModeMarkups(issueTrackerShouldBeVisible);

        yield return SimulateOtherMarkerClickFromList();
        yield return Simulate2DIssueTrackerMode();
        yield return Simulate2DClick();
    }

    /// <summary>
    /// NONE expects links and viewports but no pins or markups, PINS adds pins, and MARKUPS expects
    /// markups only.
    /// </summary>
    IEnumerator TestModeNone(bool withIssueTracker)
    {
        settings.Pyre2dMode.Value = MarkupsToggle3Way.FilterMode.NONE;

        yield return new WaitForSeconds(delta);

        if (!CheckSheetViewState(withIssueTracker, true, true, false, false))
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
    }

    IEnumerator TestModePins(bool withIssueTracker)
    {
        settings.Pyre2dMode.Value = MarkupsToggle3Way.FilterMode.PINS;

        yield return new WaitForSeconds(delta);

        if (!CheckSheetViewState(withIssueTracker, true, true, true, false))
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
    }

    IEnumerator TestModeMarkups(bool withIssueTracker)
    {
        settings.Pyre2dMode.Value = MarkupsToggle3Way.FilterMode.MARKUPS;

        yield return new WaitForSeconds(delta);

        if (!CheckSheetViewState(withIssueTracker, false, false, false, true))
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
    }

    IEnumerator SimulateMarkupClick()
    {
        // Markers are matched on the string form of their GUID; when no marker matches, the test
        // fails at once.
        var marker = markers2.markers.Find(mrk => mrk.data.GUID.ToString() == issue2dFomSheetGuid);

        if (marker == null)
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }

        ((ISheetLogicTest)sheetLogic).SimulateMarkupClick(marker);

        yield return new WaitForSeconds(delta);

        // The markup click must open the tracker in markup mode with only markups visible.
        if (issueTracker.issueModes.current != ToggleIssueModes.Mode.ModeMarkup || !CheckSheetViewState(true, false, false, false, true))
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
    }

    IEnumerator SimulateOtherMarkerClickFromList()
    {
        // The open sheet is captured first, so the check can confirm that picking the other issue
        // from the list stays on the same sheet.
        var sheetdoc = sheetLogic.sheetDocument;
        var marker = markers2.markers.Find(mrk => mrk.data.GUID.ToString() == otherIssue2dFomSheetGuid);

        if (marker == null)
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }

        markers2.MarkerClicked(new Markers2.IssueClick(marker, false));

        yield return new WaitForSeconds(delta);

        if (issueTracker.issueModes.current != ToggleIssueModes.Mode.ModeMarkup || 
            sheetLogic.sheetDocument.UUID != sheetdoc.UUID ||
            !CheckSheetViewState(true, false, false, false, true))
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
    }

    IEnumerator SimulateNoMarkerSelect()
    {
        markersList.ClearSelectedMarker();

        yield return new WaitForSeconds(delta);

        // After the selection is cleared, the mode toggles must be hidden while the tracker stays
        // visible with markups only.
        if (issueTracker.issueModes.Visible || !CheckSheetViewState(true, false, false, false, true))
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
    }

    IEnumerator Simulate2DIssueTrackerMode()
    {
        var sheetdoc = sheetLogic.sheetDocument;
        issueTracker.currentHandler.HandleIssueModeClicked(ToggleIssueModes.Mode.Mode2D);

        yield return new WaitForSeconds(delta);

        // Switching to 2D mode must keep the same sheet and show links, viewports and pins, with
        // markups hidden.
        if (issueTracker.issueModes.current != ToggleIssueModes.Mode.Mode2D ||
            sheetLogic.sheetDocument.UUID != sheetdoc.UUID ||
            !CheckSheetViewState(true, true, true, true, false))
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
    }

    IEnumerator Simulate2DClick()
    {
        issueTracker.CallCloseOnHandler();

        yield return new WaitForSeconds(delta);

        // Closing the tracker must leave only the markups visible.
        if (!CheckSheetViewState(false, false, false, false, true))
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
    }

    /// <summary>
    /// Arguments are in the order tracker, links, viewports, pins, markups. Every flag must match
    /// exactly, so an extra visible layer fails the check just as a missing one does.
    /// </summary>
    bool CheckSheetViewState(bool issueTrackerVisible, bool links, bool viewports, bool pins, bool markups)
    {
        ISheetViewTest sheetView = aux.Singleton<SheetFullViewScreen>.Instance;

        return issueTracker.Visible == issueTrackerVisible &&
                sheetView.IsLinksVisible == links &&
                sheetView.IsViewportsVisible == viewports &&
                sheetView.IsPinsVisible == pins &&
                sheetView.IsMarkupsVisible == markups;
    }
}
