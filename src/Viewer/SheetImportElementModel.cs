/*
 * Holds one page of an imported document as a row model. It parses a candidate sheet name,
 * description and revision from the page label and from the file name. It also keeps the user's
 * edits, the exclusion flag and the replacement target, and drives the row view. Documents that
 * are neither paper space nor model space, or have no pages, become stubs with no preview or
 * parsed names. RefreshView binds the view's events to this model's events and loads thumbnail and
 * stamp sprites through TextureCache, with AsyncRequestRenderPreview as the render method; Rotate
 * and Release give the sprites back.
 */
using System;
using ralveto;
using ralveto.db;
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using System.Text.RegularExpressions;
using ui;
using ui5;
using SheetData = SheetsImport.SheetData;
using aux;
using ProjectSheet = ralveto.Project.Sheet;

public class SheetImportElementModel : ViewModelBase<SheetImportElementView>
{
    /// <summary>
    /// An optional "prefix:" part comes first, then an optional token containing a digit. With a
    /// token, " - " introduces the description; without one, the rest is the description. Every
    /// part is optional, so any string matches. "SHEET: A-101 - Floor Plan" gives A-101 and Floor
    /// Plan.
    /// </summary>
    private static readonly Regex rePageLabelNameDescription =
        new Regex(@"^(?:[^:]*:)? *([\w.-]*\d[\w.-]*)?(?(1) - (.*)|(.*))?");

    /// <summary>
    /// The first non-space run is the name. After spaces and an optional dash comes "desc [rev]",
    /// "[rev]" or a plain "desc". "A-101 - Floor Plan [C]" gives A-101, Floor Plan and C; "A-101
    /// [C]" gives only the revision C.
    /// </summary>
    private static readonly Regex reSheetNameDescRevInFilename =
        new Regex(@"^(\S+)(?: +-? *(?:(.*?) +\[(.*)\]|\[(.*)\]|(.*)))?");


    private readonly SheetData data;

    public readonly string fileName;
    public readonly string pagedDocName;
    public readonly string filenamePageNumber;
    public readonly string nameFromPageLabel;
    public readonly string descFromPageLabel;
	public readonly string nameFromFilename;
	public readonly string descFromFilename;
	public readonly string revisionFromFilename;
	/// <summary>
	/// Set by UpdateRevision from the chosen naming source.
	/// </summary>
	public string revision;

	public string sheetName = string.Empty;
    public string description { get; private set; }

    public string editingName = string.Empty;
    public string editingDescription = string.Empty;
    public string oldDescription = string.Empty;
    public bool isEditing = false;
    public bool isExcluded = false;
	public Vector2 sheetSize = Vector2.one;
    public int pageIndx = 0;

    public int rotation;
    public bool isLoadingRotatedImg;
    public int timesRotated = 0;

    public List<ProjectSheet> existingSheets = null;
    public bool selectedNew = false;
    public bool selectedOld = false;

    public readonly bool isFailedDocumentStub;

	public readonly DocumentContentSubType subtype;

    public void SetDoc2Replace(ProjectSheet doc2Replace)
    {
        this.doc2Replace = doc2Replace;
    }

    /// <summary>
    /// The existing project sheet this page would replace; cleared when the page is excluded.
    /// </summary>
    public ProjectSheet doc2Replace { get; private set; }

    /// <summary>
    /// Computed in Refresh: true when a replacement target with a sheet exists and SheetsImport
    /// reports that its viewports can't be kept.
    /// </summary>
    public bool connectionWouldRemove3DOverlays { get; private set; }
        
    public readonly VectorDocumentImportResult.PagePreviewDesc previewDesc;
    /// <summary>
    /// Both paths are null for stub documents, because previewDesc is never set for them.
    /// </summary>
    public string thumbPath { get { return previewDesc?.thumbPath; }}
    public string thumbPathOCR { get { return previewDesc?.previewOCRpath; }}
        
    public ZenrovexFileLink? zenrovexLink { get { return data.zenrovexLink; } }
    public string filePath { get { return data.filePath; } }

    VectorDocumentImportResult.DocumentDesc docDesc { get { return data.desc; } }

    public SheetImportElementModel(SheetData data, int pageIndx, List<ProjectSheet> existingSheets)
    {
	    this.data = data;
        this.pageIndx = pageIndx;
        this.existingSheets = existingSheets;

        subtype = SheetsHelper.ContentSubType(docDesc.documentType);

        if (docDesc.pagesCount > 0 &&
	        (subtype == DocumentContentSubType.PaperSpace ||
	        subtype == DocumentContentSubType.Modelspace))
        {
	        var path = Path.GetFileName(data.filePath);

            previewDesc = docDesc.previewDescs[pageIndx];
            // rotation is still 0 here, so the paths first point at the unrotated preview.
            previewDesc.GeneratePaths(data.filePath, pageIndx, rotation);
            sheetSize = previewDesc.extents;

            fileName = data.overridefileName ?? path;

            var sheetNameDotOCR = previewDesc.sheetNameOCR;
            
            ParsePageLabel(sheetNameDotOCR, out nameFromPageLabel, out descFromPageLabel);
            ParseFilename(fileName, out nameFromFilename, out descFromFilename, out revisionFromFilename);

            filenamePageNumber = GetDocName(fileName, pageIndx, docDesc.pagesCount);
            pagedDocName = filenamePageNumber;
        } else
        {
            isFailedDocumentStub = true;
        }
    }

    public string GetOriginalName(SheetNamingPicker.eNaming namingType)
    {
	    // Uses the name parsed from the chosen source. It falls back to the paged file name when
	    // that name is empty or the naming type is neither of the two.
	    if (namingType == SheetNamingPicker.eNaming.SheetName)
	    {
		    if (!string.IsNullOrEmpty(nameFromPageLabel))
		    {
			    return nameFromPageLabel;
		    }
	    }
		else if(namingType == SheetNamingPicker.eNaming.Filename)
	    {
		    if (!string.IsNullOrEmpty(nameFromFilename))
		    {
			    return nameFromFilename;
		    }
	    }

	    return filenamePageNumber;
    }

    public string GetOriginalDescription(SheetNamingPicker.eNaming namingType)
    {
	    if (namingType == SheetNamingPicker.eNaming.SheetName)
	    {
		    return descFromPageLabel;
	    }
	    if (namingType == SheetNamingPicker.eNaming.Filename)
	    {
		    return descFromFilename;
	    }
	    return null;
    }
 

    public void	UpdateRevision(SheetNamingPicker.eNaming namingType)
    {
	    if (namingType == SheetNamingPicker.eNaming.Filename)
	    {
		    revision = revisionFromFilename;
	    }
	    else
	    {
		    revision = null;
	    }
    }

    public void SetName(string name)
    {
        this.sheetName = name;
    }

    public void SetDescription(string desc)
    {
        this.description = desc;
    }

    public void Refresh()
    {
        connectionWouldRemove3DOverlays = doc2Replace != null && doc2Replace.sheet != null && !SheetsImport.IsShouldKeepViewports(this, doc2Replace);
        RefreshView();
    }

    public void StartEdit(string editSheetName, string editDescName)
    {
        isEditing = true;
        editingName = editSheetName;
        editingDescription = editDescName;
    }

    public void FinishEdit()
    {
        isEditing = false;
    }

    public void ToggleActive(bool active)
    {
        isExcluded = !active;

        // Excluding also ends any edit and drops the replacement target, so an excluded page
        // carries no pending change.
        if (isExcluded)
        {
            FinishEdit();
            SetDoc2Replace(null);
        }
    }
	
    public bool Rotate(int _rotation)
    {
        if (this.rotation == _rotation)
        {
            return false;
        }

        this.rotation = _rotation;

        // The old sprites belong to the previous rotation. Releasing and nulling them makes
        // UpdateTextures request the new images.
        UnuseTextures();

        this.previewDesc?.GeneratePaths(data.filePath, pageIndx, this.rotation);

        Refresh();

        return true;
    }

    protected override void RefreshView()
    {
        if (View != null)
        {
            TextureCache.RequestWithMethod(AsyncRequestRenderPreview, FilterMode.Point, true, thumbPath, thumbPathOCR);

            // Clearing the view's handlers first keeps them from piling up over repeated
            // refreshes, or from reaching a previous model bound to the same view.
            View.ResetEvents();
            View.Refresh (this);
            UpdateTextures ();

            // Each lambda reads this model's event when fired, so subscribers added after this
            // refresh are still called. OnEditConfirm passes the edit fields as they are at that
            // moment.
            View.OnEdit += () => OnEdit();
            View.OnEditConfirm += () => OnEditConfirm(editingName, editingDescription);
            View.OnEditCancel += () => OnEditCancel();
            View.OnConnectClicked += () => OnConnectClicked();
            View.OnDisconnectClicked += () => OnDisconnectClicked();
            View.OnExcludeClicked += () => OnExcludeClicked();
            View.OnIncludeClicked += () => OnIncludeClicked();
            View.OnOldDocClicked += () => OnOldPreviewClicked();
            View.OnImportedDocClicked += () => OnNewPreviewClicked();
            View.OnRotateClicked += () => OnRotateClicked();

        }
    }

    void AsyncRequestRenderPreview(Action callback)
    {
        // The predicate tells the processor whether the request still matters: the rotation is
        // unchanged and the same view is still attached. The view is held weakly so the pending
        // request doesn't keep it alive.
        var requestedRotation = rotation;
        var requestedView = new WeakReference(View);

        VectorDocumentProcessor.Instance.AsyncGetSheetPreview(data.filePath, pageIndx, rotation, thumbPath, thumbPathOCR,
            () => requestedRotation == rotation && requestedView.IsAlive && requestedView.Target == View, res =>
            {
                // The callback runs only when the render reports success.
                if (res)
                {
                    callback();
                }
            });
    }

    Sprite thumbnailSprite;
    Sprite stampSprite;
    void UpdateViewThumbnailTexture(Sprite s)
    {
		if( View != null )
			View.UpdateThumbnailTexture(s);
    }
    void UpdateViewStampTexture(Sprite s)
    {
		if( View != null )
			View.UpdateStampTexture(s);
    }

    void UpdateTextures()
    {
        if (thumbPath != null)
        {
            UpdateTexture(thumbPath, () => thumbnailSprite, s => thumbnailSprite = s, UpdateViewThumbnailTexture);
        }

        if (thumbPathOCR != null)
        {
            UpdateTexture(thumbPathOCR, () => stampSprite, s => stampSprite = s, UpdateViewStampTexture);
        }
    }

    void UpdateTexture(string path, Func<Sprite> imgGetter, Action<Sprite> imgSetter, Action<Sprite> viewImgSetter)
    {
        var oldSprite = imgGetter();

        // With no cached sprite, the view image is cleared and the texture loaded. A texture that
        // arrives after the view left or the rotation changed is handed back with UnUse instead of
        // being shown.
        if (oldSprite == null)
        {
            var oldRotation = rotation;

            viewImgSetter(null);

            TextureCache.Request(path, texture =>
                {
                    if (View != null && oldRotation == rotation)
                    {
                        var sprite = TextureHelper.CreateSprite(texture as Texture2D);
                        
                        imgSetter(sprite);
                        viewImgSetter(sprite);
                    }
                    else
                    {
                        TextureCache.UnUse(texture);
                    }
                });
        }
        else
        {
            // Reuses the sprite already built for this rotation.
            viewImgSetter(oldSprite);
        }
    }

    void UnuseTextures()
    {
        if (thumbnailSprite != null)
        {
            TextureCache.UnUse(thumbnailSprite.texture);
            thumbnailSprite = null;
        }

        if (stampSprite != null)
        {
            TextureCache.UnUse(stampSprite.texture);
            stampSprite = null;
        }
    }

    string GetDocName(string fileName, int pageIndex, int pagesCount)
    {
        // A single page keeps the plain file name. Otherwise the 1-based page number is
        // zero-padded to the digit count of pagesCount, up to five digits; for example, 12 pages
        // with index 2 gives "plan.pdf 03".
        if (pagesCount == 1)
        {
            return fileName;
        }
        
        string pageNum;

        if (pagesCount < 10)
        {
            pageNum = "{0} {1:0}";
        }
        else if (pagesCount < 100)
        {
            pageNum = "{0} {1:00}";
        }
        else if (pagesCount < 1000)
        {
            pageNum = "{0} {1:000}";
        }
        else if (pagesCount < 10000)
        {
            pageNum = "{0} {1:0000}";
        }
        else
        {
            pageNum = "{0} {1:00000}";
        }

        return string.Format(pageNum, fileName, pageIndex + 1);
    }

	bool ParsePageLabel(string label, out string name, out string description)
	{
		var m = rePageLabelNameDescription.Match(label);
		if (!m.Success)
		{
			description = null;
			name = label;
			return false;
		}

		var g0 = m.Groups[1];
		name = g0.Success ? g0.Value : null;

		var g = m.Groups[2];
		if (g.Success)
		{
			description = g.Value;
		}else
		{
			g = m.Groups[3];
			if (g.Success)
			{
				description = g.Value;
			}else
			{
				description = null;
			}
		}

		// A label without a digit-bearing token leaves its text in group 3, so "Floor Plan"
		// becomes the name and the description is null.
		if (name == null)
		{
			name = description;
			description = null;
		}

		return true;
	}

	bool ParseFilename(string filename, out string name, out string description, out string revision)
	{
		// Only the base name is matched, so "A-101 [C].pdf" is parsed as "A-101 [C]".
		filename = Path.GetFileNameWithoutExtension(filename);

		var m = reSheetNameDescRevInFilename.Match(filename);
		// Fails when the name is empty or starts with whitespace; the whole string then becomes
		// the name.
		if (!m.Success)
		{
			name = filename;
			description = null;
			revision = null;
			return false;
		}

		name = m.Groups[1].Value;

		var g = m.Groups[2];
		if (g.Success)
		{
			description = g.Value;
			revision = m.Groups[3].Value;
		}else
		{
			g = m.Groups[4];
			if (g.Success)
			{
				description = null;
				revision = g.Value;
			}else
			{
				g = m.Groups[5];
				if (g.Success)
				{
					description = g.Value;
					revision = null;
				}else
				{
					description = null;
					revision = null;
				}
			}
		}

		return true;
	}
	
    public event Action OnEdit = () => { };
    public event Action<string, string> OnEditConfirm = (a, b) => { };
    public event Action OnEditCancel = () => { };
    public event Action OnConnectClicked = () => { };
    public event Action OnDisconnectClicked = () => { };
    public event Action OnExcludeClicked = () => { };
    public event Action OnIncludeClicked = () => { };
    public event Action OnNewPreviewClicked = () => { };
    public event Action OnOldPreviewClicked = () => { };
    public event Action OnRotateClicked = () => { };

    /// <summary>
    /// Notifies the view, then returns both sprites' textures to TextureCache, before the base
    /// release.
    /// </summary>
    public override void Release()
    {
        if (View != null)
        {
            View.BeforeRelease();
        }

        UnuseTextures();

        base.Release();
    }
}
