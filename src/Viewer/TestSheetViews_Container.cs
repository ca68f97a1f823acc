/*
 * Builds either one TestSheetViews from the TestSheetData asset or, when runForAllSheets is set, a
 * MultiTest with one test per qualifying sheet.
 */
using UnityEngine;
using System.Collections.Generic;

public class TestSheetViews_Container : TestMonoContainer {

    [SerializeField]
    TestSheetData data;

    [SerializeField]
    bool runForAllSheets;

    protected override ITest CreateTest()
    {
        if (runForAllSheets)
        {
            var sheets = SheetsHelper.GetSheets();
            var tests = new List<ITest>();

            foreach (var sheet in sheets)
            {
                var issues = TestHelper.Get2dIssues(sheet);

                // Sheets with fewer than two 2D issues are skipped because the test needs two
                // distinct markers; a sheet with three issues uses its first two.
                if (issues.Count >= 2)
                {
                    tests.Add(new TestSheetViews(sheet.UUID, issues[0].marker.data.GUID.ToString(), issues[1].marker.data.GUID.ToString()));
                }
            }

            Debug.LogFormat("created {0} tests", tests.Count);

            return new MultiTest(tests);
        }
        else
        {
            return new TestSheetViews(
            data.normalSheetUUID,
            data.issue2dOnNormalSheet,
            data.issue2dOnNormalSheet2);
        }
    }
}
