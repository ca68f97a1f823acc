using System.Collections.Generic;
using System.Linq;
using application.logic;
using aux;
using UnityEngine;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// The import screen's logic (SHEETS_IMPORT_SCREEN): a model per page of the documents SheetsImport read
/// (named by its page label, else by its file and page; its revision from the file name), and on the
/// confirmation each page added to the loaded project as a sheet, or, for the sheet being replaced, as its
/// new revision; then back to the sheets gallery.
/// </summary>
public class SheetsImportController
{
    readonly List<SheetImportElementModel> models = new List<SheetImportElementModel>();

    public IList<SheetImportElementModel> Models => models;

    public SheetsImportController()
    {
        SheetsImport.Instance.OnSheetsReady += HandleSheetsReady;
    }

    public void Release()
    {
        SheetsImport.Instance.OnSheetsReady -= HandleSheetsReady;
        Clear();
    }

    void Clear()
    {
        models.ForEach(m => m.Release());
        models.Clear();
    }

    void HandleSheetsReady(IList<SheetsImport.SheetData> docs, Sheet toReplace)
    {
        Clear();
        var existing = LoadedProject.Instance.GetListSheets();
        foreach (var doc in docs)
            for (int page = 0; page < doc.desc.pagesCount; page++)
            {
                var model = new SheetImportElementModel(doc, page, existing);
                if (model.isFailedDocumentStub)
                    continue;
                model.SetName(model.GetOriginalName(SheetNamingPicker.eNaming.SheetName));
                model.UpdateRevision(SheetNamingPicker.eNaming.Filename);
                // The sheet being replaced takes the first page.
                if (models.Count == 0)
                    model.SetDoc2Replace(toReplace);
                models.Add(model);
            }
    }

    /// <summary>
    /// The confirmation: each page's preview is made, then the page is added as a sheet (its PDF page and
    /// preview, as a CAD's sheet export adds them) or stored as the new revision of the sheet it replaces
    /// (which keeps its viewports when the page has its proportions).
    /// </summary>
    public void Import()
    {
        var pages = models.Where(m => !m.isExcluded).ToList();
        int left = pages.Count;
        foreach (var model in pages)
        {
            var m = model;
            VectorDocumentProcessor.Instance.AsyncGetSheetPreview(m.filePath, m.pageIndx, m.rotation, m.thumbPath, m.thumbPathOCR, () => true, ok =>
            {
                if (!ok)
                    Trace.Error("No preview of " + m.filePath);
                else if (m.doc2Replace != null)
                    m.doc2Replace.UpdateRegular(m.thumbPath, m.filePath, m.subtype, m.pageIndx, m.previewDesc.sheetNameOCR, m.rotation,
                        SheetsImport.IsShouldKeepViewports(m, m.doc2Replace) ? m.doc2Replace.sheet : null, m.revision);
                else
                    LoadedProject.Instance.AddSheet(new List<string> { m.sheetName }, m.thumbPath, m.filePath, m.subtype, m.pageIndx, m.previewDesc.sheetNameOCR, m.rotation, m.revision, true);
                if (--left == 0)
                {
                    Clear();
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
                }
            });
        }
    }
}

/// <summary>The sheets import screen (its models and confirmation in SheetsImportController).</summary>
public class SheetsImportScreen : MonoBehaviour
{
    public SheetsImportController Controller { get; } = new SheetsImportController();

    void OnDestroy()
    {
        Controller.Release();
    }
}
