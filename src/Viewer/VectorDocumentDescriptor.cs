/*
 * Plain data holders for vector documents: a page count with per-page preview descriptors, and a
 * result wrapper holding a list of these plus a success flag. GeneratePaths derives a page's
 * temp-file names from a hash.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using vim;

public sealed class VectorDocumentSheetPreviewDesc
{
	public string thumbPath;
	public string previewOCRpath;
	public string sheetNameOCR;
	public Vector2 extents=Vector2.zero;
	public bool isDWF;

	public void GeneratePaths(string docPath, int pageIdx, int rotation)
	{
		// Folds the document path, page index and rotation into one hash, so each distinct triple
		// gets its own file name in the system temp folder: "<hash>.tmp" for the thumbnail and
		// "<hash>S.tmp" for the OCR preview.
		ulong res = Hash.Long(docPath);
		res = Hash.incLong(res, pageIdx);
		res = Hash.incLong(res, rotation);
		string localPath = res.ToString();
		string tempPath = Path.GetTempPath();
		thumbPath = Path.Combine(tempPath, localPath + ".tmp");
		previewOCRpath = Path.Combine(tempPath, localPath + "S.tmp");
	}
}

public sealed class VectorDocumentDesc
{
	public int pagesCount;
	public readonly List<VectorDocumentSheetPreviewDesc> previewDescs=new List<VectorDocumentSheetPreviewDesc>();
}

public sealed class VectorDocumentDescResult
{
	public List<VectorDocumentDesc> docsDesc;
	public bool success;
}
