using System;
using System.Collections.Generic;
using System.IO;
using application.logic;
using UnityEngine;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// Importing sheets from document files (PDF, DWF): the files are picked (or given), opened to read
/// their pages, and handed to the import screen (SHEETS_IMPORT_SCREEN) as SheetData, with the sheet
/// they replace when one is updated.
/// </summary>
public class SheetsImport
{
    public static SheetsImport Instance { get { return aux.LSingleton<SheetsImport>.Instance; } }

    /// <summary>A document file to import: where it is, its pages, the service file it comes from.</summary>
    public class SheetData
    {
        public string filePath;
        public string overridefileName;
        public ZenrovexFileLink? zenrovexLink;
        public VectorDocumentImportResult.DocumentDesc desc;
    }

    /// <summary>Relative difference of page proportions under which a replaced sheet keeps its 3D viewports.</summary>
    public const float KeepViewportsTolerance = 0.01f;

    public static readonly Dictionary<string, string> FileFilter = new Dictionary<string, string>
    {
        { "Documents (*.pdf, *.dwf)", "*.pdf;*.dwf;*.dwfx" },
        { "PDF (*.pdf)", "*.pdf" },
        { "DWF (*.dwf, *.dwfx)", "*.dwf;*.dwfx" },
    };

    readonly List<SheetData> current = new List<SheetData>();

    /// <summary>The documents read for the import screen.</summary>
    public IList<SheetData> Current { get { return current; } }
    /// <summary>The sheet the import updates; null for new sheets.</summary>
    public Sheet SheetToReplace { get; private set; }

    public event Action<IList<SheetData>, Sheet> OnSheetsReady;

    /// <summary>Picks files (unless given) and opens the import screen with their pages.</summary>
    public void SelectFilesFromFileSystemAndImport(List<string> files, Sheet toReplace)
    {
        SheetToReplace = toReplace;
        if (files != null && files.Count > 0)
        {
            Import(files);
            return;
        }
        NativeDialogs.OpenSelectFileDialog((ok, paths) =>
        {
            if (ok && paths != null && paths.Length > 0)
                Import(new List<string>(paths));
        }, FileFilter, toReplace == null);
    }

    void Import(List<string> files)
    {
        current.Clear();
        int left = files.Count;
        foreach (var file in files)
        {
            var path = file;
            VectorDocumentProcessor.Instance.AsyncGetDocument(path, 0, (code, doc, page) =>
            {
                if (code == VectorDocumentProcessor.OpenResultCode.Success && doc != null)
                    current.Add(new SheetData { filePath = path, desc = Describe(path, doc) });
                else
                    aux.Trace.Error("Can't open " + Path.GetFileName(path));
                if (doc != null)
                    doc.Release();
                if (--left == 0)
                    Ready();
            });
        }
    }

    void Ready()
    {
        if (current.Count == 0)
            return;
        if (OnSheetsReady != null)
            OnSheetsReady(current, SheetToReplace);
        FeaturesController.Instance.CurrentState = ScreensEnum.SHEETS_IMPORT_SCREEN;
    }

    static VectorDocumentImportResult.DocumentDesc Describe(string path, VectorDocumentData doc)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var desc = new VectorDocumentImportResult.DocumentDesc
        {
            pagesCount = doc.TotalPagesCount,
            documentType = ext == ".pdf" ? VectorDocumentProcessor.DocumentType.PaperSpace
                : ext.StartsWith(".dwf") ? VectorDocumentProcessor.DocumentType.Modelspace
                : VectorDocumentProcessor.DocumentType.Unknown,
        };
        for (int i = 0; i < doc.TotalPagesCount; ++i)
        {
            var extents = doc.PagesExtents != null && i < doc.PagesExtents.Length ? doc.PagesExtents[i] : Vector2.zero;
            // The page's label, which the page's model parses for its name (empty when it has none).
            VectorDocumentPageDesc page;
            string label = "";
            if (doc.GetPage(i, out page))
                VectorDocumentProcessor.DoGetPageLabel(page.Handle, out label);
            desc.previewDescs.Add(new VectorDocumentImportResult.PagePreviewDesc { extents = extents, isDWF = ext.StartsWith(".dwf"), sheetNameOCR = label });
        }
        return desc;
    }

    /// <summary>
    /// A replaced sheet keeps its 3D viewports when the new page has its proportions (the viewports,
    /// kept in UV, stay where they were on it).
    /// </summary>
    public static bool IsShouldKeepViewports(SheetImportElementModel model, Sheet doc2Replace)
    {
        if (model == null || doc2Replace == null || doc2Replace.sheet == null || doc2Replace.sheet.outline == null)
            return false;
        var o = doc2Replace.sheet.outline;
        var oldSize = new Vector2((float)(o.maxPt.x - o.minPt.x), (float)(o.maxPt.y - o.minPt.y));
        var newSize = model.sheetSize;
        if (oldSize.x <= 0 || oldSize.y <= 0 || newSize.x <= 0 || newSize.y <= 0)
            return false;
        var oldAspect = oldSize.x / oldSize.y;
        var newAspect = newSize.x / newSize.y;
        return Mathf.Abs(oldAspect / newAspect - 1f) <= KeepViewportsTolerance;
    }
}
