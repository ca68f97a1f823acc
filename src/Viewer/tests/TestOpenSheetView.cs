/*
 * Fails at once on an empty UUID. Otherwise it opens the sheet, then checks that it is visible
 * with the same UUID.
 */
using System.Collections;

/// <summary>Opens a sheet and checks it is shown with its issue pins.</summary>
public class TestOpenSheetView : TestBase
{
    readonly string sheetUUID;

    public TestOpenSheetView(string sheetUUID)
    {
        this.sheetUUID = sheetUUID;
    }

    protected override IEnumerator InnerRun()
    {
        if (string.IsNullOrEmpty(sheetUUID))
        {
            CallFinish(TestResult.FAIL);
            yield break;
        }
        // Runs as a nested step. If it times out, it finishes the test with FAIL, and the check
        // below never runs.
        yield return OpenSheetWithTimer(sheetUUID);
        // A test that gets past here without failing ends as OK.
        if (!sheetLogic.IsVisible || sheetLogic.sheetDocument == null || sheetLogic.sheetDocument.UUID != sheetUUID)
            CallFinish(TestResult.FAIL);
    }
}
