using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using Sheet = ralveto.Project.Sheet;

/// <summary>A document as the sheets gallery lists it.</summary>
public class DocumentFile
{
    public readonly ralveto.Project.IDocument document;

    public DocumentFile(ralveto.Project.IDocument document)
    {
        this.document = document;
    }

    public string UUID { get { return document.UUID; } }
}

/// <summary>
/// The sheets gallery's order of the project's sheets (by full name): the sheet before and after one,
/// and the sheet to show selected (scrolled to) when the gallery opens again.
/// </summary>
public class DocumentsGallery : MonoBehaviour
{
    public enum eSheetActions { OVERLAY, EDIT }

    public static DocumentsGallery Instance { get { return aux.Singleton<DocumentsGallery>.Instance; } }

    /// <summary>The sheet selected in the gallery; its view scrolls to it.</summary>
    public string SelectedUUID { get; private set; }

    public event System.Action<string> OnSelectedChanged;

    public static bool HasActionRights(Sheet sheetDoc, eSheetActions action)
    {
        return SheetsHelper.HasActionRights(sheetDoc, action == eSheetActions.EDIT ? SheetsHelper.eSheetActions.EDIT : SheetsHelper.eSheetActions.OVERLAY);
    }

    /// <summary>The sheets in gallery order.</summary>
    public List<Sheet> GetOrderedSheets()
    {
        return SheetsHelper.GetSheets()
            .OrderBy(s => DocumentHelper.GetFullName(s), System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public DocumentFile FindNextFile(Sheet sheetDoc)
    {
        return Neighbour(sheetDoc, 1);
    }

    public DocumentFile FindPreviousFile(Sheet sheetDoc)
    {
        return Neighbour(sheetDoc, -1);
    }

    DocumentFile Neighbour(Sheet sheetDoc, int dir)
    {
        if (sheetDoc == null)
            return null;
        var sheets = GetOrderedSheets();
        var index = sheets.FindIndex(s => s.UUID == sheetDoc.UUID);
        if (index < 0)
            return null;
        var next = index + dir;
        return next >= 0 && next < sheets.Count ? new DocumentFile(sheets[next]) : null;
    }

    public void SelectElementAndScrollTo(Sheet sheetDoc)
    {
        SelectedUUID = sheetDoc != null ? sheetDoc.UUID : null;
        if (OnSelectedChanged != null)
            OnSelectedChanged(SelectedUUID);
    }
}
