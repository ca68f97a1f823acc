/*
 * Plain data carriers for importing and exporting documents. An import result lists, per document,
 * its page count, type and per-page preview descriptors. An export item pairs a target file path
 * with sheets and their markups.
 */
using markup;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed class VectorDocumentImportResult
{
  public sealed class PagePreviewDesc
  {
    public Vector2 extents = Vector2.zero;
    public string thumbPath;
    public string previewOCRpath;
    public string sheetNameOCR;
    public bool isDWF;

    public void GeneratePaths(string docPath, int pageIdx, int rotation)
    {
      // The document path, page index and rotation are folded into one hash whose text names both
      // temp files, so the same inputs always give the same two paths.
      var hash = vim.Hash.Long(docPath);
      hash = vim.Hash.incLong(hash, pageIdx);
      hash = vim.Hash.incLong(hash, rotation);
      var fileMark = hash.ToString();

      thumbPath = Path.Combine(Path.GetTempPath(), fileMark + ".tmp");
      previewOCRpath = Path.Combine(Path.GetTempPath(), fileMark + "S.tmp");
    }
  }

  public sealed class DocumentDesc
  {
    public int pagesCount;
    public VectorDocumentProcessor.DocumentType documentType;
    public readonly List<PagePreviewDesc> previewDescs = new List<PagePreviewDesc>();
  }

  public List<DocumentDesc> docsDesc;
  public bool success;
}

public sealed class VectorDocumentExportItem
{
  public string filePath;
  public List<SheetWithMarkups> sheetAndMarkupsList;

  public VectorDocumentExportItem(string filePath, List<SheetWithMarkups> sheetAndMarkups)
  {
    this.filePath = filePath;
    this.sheetAndMarkupsList = sheetAndMarkups;
  }

  public VectorDocumentExportItem(string filePath, SheetWithMarkups sheetAndMarkups)
  {
    this.filePath = filePath;
    this.sheetAndMarkupsList = new List<SheetWithMarkups>() { sheetAndMarkups };
  }
}

public sealed class SheetWithMarkups
{
  public ralveto.Project.Sheet sheet;
  public List<IVectorPack> markups;

  public SheetWithMarkups(ralveto.Project.Sheet sheet, List<IVectorPack> markups = null)
  {
    this.sheet = sheet;
    // A null list becomes an empty one, so markups is not null after construction.
    this.markups = markups ?? new List<IVectorPack>();
  }
}
