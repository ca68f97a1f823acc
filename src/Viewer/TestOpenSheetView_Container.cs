/*
 * Builds a TestOpenSheetView for sheetUUID. An inspector flag, when ticked, is reset on the next
 * Update and fills sheetUUID, but only in play mode.
 */
using UnityEngine;
using aux;
using application.logic;
using System.Linq;
using static ralveto.Project;

public class TestOpenSheetView_Container : TestMonoContainer
{
    [SerializeField]
    string sheetUUID;

    [SerializeField]
    bool setCurrentOrRandomSheetUUID;

    protected override void Update()
    {
        base.Update();

        if (setCurrentOrRandomSheetUUID)
        {
            setCurrentOrRandomSheetUUID = false;
            GetAnyUUID();
        }
    }


    protected override ITest CreateTest()
    {
        return new TestOpenSheetView(sheetUUID);
    }

    /// <summary>
    /// Prefers the sheet open in SheetFullscreenLogic. Otherwise it picks a random sheet, where
    /// Random.Range's exclusive upper bound keeps the index in the list. With no sheets, sheetUUID
    /// is left unchanged.
    /// </summary>
    void GetAnyUUID()
    {
        if (!Application.isPlaying)
            return;

        Sheet sheet = LSingleton<SheetFullscreenLogic>.Instance.sheetDocument;
        if (sheet != null)
        {
            sheetUUID = sheet.UUID;
            return;
        }

        var sheets = SheetsHelper.GetSheets();
        if (sheets.Any())
            sheetUUID = sheets[Random.Range(0, sheets.Count)].UUID;
    }
}
