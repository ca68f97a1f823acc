using System;
using amazon.lib;
using loader;
using zenrovex.messageBox;
using UnityEngine;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// Shows one sheet (a project's sheet or a document file) in a vector sheet view: fetches the file,
/// opens the page, fits or focuses it, and tells HasContent and the success handler. A newer load or
/// AbortLoadingAndClear drops the answer of an older one. Two presenters can be linked for compare:
/// the compare sheet is drawn over this one with its settings and offset.
/// </summary>
public class AnySheetPresenter
{
    readonly AnySheetPresenterUI ui;
    readonly VectorDocumentProcessor.DocumentTextureType textureType;
    readonly EventedProperty<bool> hasContent = new EventedProperty<bool>(false);
    int loadId;

    AnySheetPresenter linked;
    Vector2 compareOffsetPoints;
    SheetCompare.ModeSettings compareSettings;
    bool alignMode;
    bool halftone;
    bool compareToFront;

    public event Action<Vector2> OnDragDuringCompareAlign;

    public AnySheetPresenter(AnySheetPresenterUI ui, VectorDocumentProcessor.DocumentTextureType textureType)
    {
        this.ui = ui;
        this.textureType = textureType;
    }

    public IGetEventedProperty<bool> HasContent { get { return hasContent; } }

    /// <summary>The view showing the sheet; null while nothing is shown.</summary>
    public ISheetView sheetView { get; private set; }

    public VectorDocumentProcessor.DocumentTextureType TextureType { get { return textureType; } }
    public bool IsLinked { get { return linked != null; } }
    public bool IsAlignMode { get { return alignMode; } }
    public bool IsHalftone { get { return halftone; } }
    public bool CompareToFront { get { return compareToFront; } }
    public Vector2 CompareOffsetPoints { get { return compareOffsetPoints; } }
    public SheetCompare.ModeSettings CompareSettings { get { return compareSettings; } }

    public void Load(SheetLoadInputG<Sheet> input)
    {
        var sheet = input.source;
        if (sheet == null)
        {
            Fail("no sheet");
            return;
        }
        var page = input.page ?? new Page(sheet.PageNumber, sheet.Rotation);
        var id = StartLoad();
        amazon.lib.RevisionControl.Prj4_RequestContent(sheet.Body, ralveto.Project.ContentSubtype.FULLVIEW, (ResultInfo res, string path) =>
        {
            if (id != loadId)
                return;
            if (res.res == Result.SUCCESS && !string.IsNullOrEmpty(path))
                Open(id, path, page, input.tryLoadFirstPage, input.handler);
            else
                Fail("Sheet loading failed");
        });
    }

    public void Load(SheetUUID uuid, bool useMulipagedViewer, bool tryLoadFirstPage, ISheetSuccessHandler handler)
    {
        var prj = LoadedProject.Instance;
        var sheet = prj != null ? prj.GetSheet(uuid.uuid) as Sheet : null;
        Load(new SheetLoadInputG<Sheet>(sheet, useMulipagedViewer, null, tryLoadFirstPage, handler));
    }

    /// <summary>Shows a document file of this computer.</summary>
    public void LoadVector(SheetLoadInputG<NN<string>> input)
    {
        var id = StartLoad();
        Open(id, input.source.nn, input.page ?? new Page(0, 0), input.tryLoadFirstPage, input.handler);
    }

    int StartLoad()
    {
        ++loadId;
        ClearView();
        ui.ShowMessage(null);
        ui.ToggleProgress(true);
        return loadId;
    }

    void Open(int id, string path, Page page, bool tryLoadFirstPage, ISheetSuccessHandler handler)
    {
        var view = ui.pdvfView;
        view.Refresh(path, page.index, 1, Vector2.zero, page.rotation, success =>
        {
            if (id != loadId)
                return;
            if (!success && tryLoadFirstPage && page.index != 0)
            {
                Open(id, path, new Page(0, page.rotation), false, handler);
                return;
            }
            if (!success)
            {
                Fail("Sheet loading failed");
                return;
            }
            ui.ToggleProgress(false);
            view.Visible = true;
            sheetView = view;
            if (handler != null)
                view.SetMargins(handler.GetMargins());
            if (handler != null && handler.rect.HasValue)
                view.FocusOnRect(handler.rect.Value, 1f);
            else
                view.FitToScreen();
            hasContent.Value = true;
            if (handler != null)
                handler.FireReady(new SheetFileLoadResult(new FileLoadResult(path), page));
        });
    }

    void Fail(string message)
    {
        ui.ToggleProgress(false);
        ui.ShowMessage(message);
        ClearView();
    }

    void ClearView()
    {
        if (sheetView != null)
        {
            sheetView.Clear();
            sheetView.Visible = false;
            sheetView = null;
        }
        hasContent.Value = false;
    }

    /// <summary>The vector document of the sheet shown; null while none (or an image) is shown.</summary>
    public VectorDocumentData GetCurrentVectorData()
    {
        var view = sheetView as PDVFSheetViewBase;
        return view != null ? view.DocumentData : null;
    }

    public void AbortLoadingAndClear()
    {
        ++loadId;
        UnlinkCompareSheet();
        ui.ToggleProgress(false);
        ui.ShowMessage(null);
        ClearView();
    }

    public void SetExtraAction(MessageComponent.ButtonConfig config)
    {
        ui.SetExtraAction(config);
    }

    /// <summary>
    /// Links the compare sheet shown by other over this one. Only vector sheets can be compared: an
    /// image-based sheet (or a missing one) fails the link.
    /// </summary>
    public bool TryLinkCompareSheets(AnySheetPresenter other, SheetCompare.ModeSettings settings)
    {
        var mine = sheetView as PDVFSheetViewBase;
        var theirs = other != null ? other.sheetView as PDVFSheetViewBase : null;
        if (mine == null || theirs == null || !mine.IsPDVF() || !theirs.IsPDVF())
            return false;
        linked = other;
        other.linked = this;
        compareSettings = settings;
        ApplyCompare();
        return true;
    }

    public void UnlinkCompareSheet()
    {
        if (linked != null && linked.linked == this)
            linked.linked = null;
        linked = null;
        alignMode = false;
    }

    public void SetCompareSettings(SheetCompare.ModeSettings settings)
    {
        compareSettings = settings;
        ApplyCompare();
    }

    public void SetCompareOffsetPoints(Vector2 offsetPoints)
    {
        compareOffsetPoints = offsetPoints;
        ApplyCompare();
    }

    /// <summary>In align mode drags move the compare sheet, not the view.</summary>
    public void ToggleAlignModeForLinkedDocumment(bool active)
    {
        alignMode = active && linked != null;
    }

    /// <summary>Moves the compare sheet by dir points (align arrows).</summary>
    public void AlignArrow(Vector2 dir)
    {
        if (OnDragDuringCompareAlign != null)
            OnDragDuringCompareAlign(dir);
    }

    /// <summary>A drag over the sheet in align mode, in screen pixels: turned into points of the sheet.</summary>
    public void DragDuringAlign(Vector2 deltaPixels)
    {
        if (!alignMode || sheetView == null)
            return;
        var rect = sheetView.GetDocumentRect();
        var scale = rect.width > 0 ? sheetView.WidthInPoints / rect.width : 1f;
        AlignArrow(deltaPixels * scale);
    }

    public void ToggleHalftone(bool active)
    {
        halftone = active;
    }

    public void SetCompareOrder(bool compareInFront)
    {
        compareToFront = compareInFront;
    }

    /// <summary>The linked compare view follows this view's position, moved by the offset.</summary>
    void ApplyCompare()
    {
        if (linked == null || sheetView == null || linked.sheetView == null)
            return;
        var rect = sheetView.GetDocumentRect();
        var scale = sheetView.WidthInPoints > 0 ? rect.width / sheetView.WidthInPoints : 1f;
        linked.sheetView.MoveToPosition(rect.center + compareOffsetPoints * scale);
    }
}
