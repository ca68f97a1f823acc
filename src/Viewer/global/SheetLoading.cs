using System;
using System.Collections.Generic;
using loader;
using UnityEngine;

/// <summary>A page of a document and how far it is turned (degrees).</summary>
public struct Page
{
    public readonly int index;
    public readonly int rotation;

    public Page(int index, int rotation)
    {
        this.index = index;
        this.rotation = rotation;
    }
}

/// <summary>A sheet of the loaded project named by its document UUID.</summary>
public struct SheetUUID
{
    public readonly string uuid;

    public SheetUUID(string uuid)
    {
        this.uuid = uuid;
    }
}

/// <summary>A file made ready on this computer: where it is, and whether it came from the cache while offline (with the time of its last sync).</summary>
public struct FileLoadResult
{
    public readonly string path;
    public readonly bool isOffline;
    public readonly DateTime? syncDate;

    public FileLoadResult(string path, bool isOffline = false, DateTime? syncDate = null)
    {
        this.path = path;
        this.isOffline = isOffline;
        this.syncDate = syncDate;
    }
}

/// <summary>A sheet shown by a sheet view: its file and the page shown.</summary>
public struct SheetFileLoadResult
{
    public readonly FileLoadResult file;
    public readonly Page page;

    public SheetFileLoadResult(FileLoadResult file, Page page)
    {
        this.file = file;
        this.page = page;
    }
}

/// <summary>
/// What to do once a sheet is shown: the area to show (null: the whole sheet, fitted within the
/// margins) and the handlers to call with the result.
/// </summary>
public class SheetSuccessHandler : ISheetSuccessHandler
{
    readonly Func<RectOffset> margins;
    readonly List<Action<SheetFileLoadResult>> handlers = new List<Action<SheetFileLoadResult>>();

    public SheetSuccessHandler(Rect? rect, Func<RectOffset> margins = null)
    {
        this.rect = rect;
        this.margins = margins;
    }

    public Rect? rect { get; private set; }

    public RectOffset GetMargins()
    {
        return margins != null ? margins() : new RectOffset();
    }

    public void AddSuccessHandler(Action<SheetFileLoadResult> onReady)
    {
        handlers.Add(onReady);
    }

    public void FireReady(SheetFileLoadResult data)
    {
        foreach (var handler in handlers.ToArray())
            handler(data);
    }
}

/// <summary>A request to show a sheet (a project's sheet, or a file by its path) in a presenter.</summary>
public class SheetLoadInputG<T>
{
    public readonly T source;
    public readonly bool useMulipagedViewer;
    /// <summary>The page to show; null: the page the source names.</summary>
    public readonly Page? page;
    /// <summary>When the page does not exist, show the first one instead of failing.</summary>
    public readonly bool tryLoadFirstPage;
    public readonly ISheetSuccessHandler handler;

    public SheetLoadInputG(T source, bool useMulipagedViewer = false, Page? p = null, bool tryLoadFirstPage = false, ISheetSuccessHandler successHandler = null)
    {
        this.source = source;
        this.useMulipagedViewer = useMulipagedViewer;
        page = p;
        this.tryLoadFirstPage = tryLoadFirstPage;
        handler = successHandler;
    }
}

/// <summary>A request to show a revision of a sheet in a presenter (the file a service holds, or the project's).</summary>
public class SheetLoadInPresenterData2
{
    public readonly AnySheetPresenter presenter;
    public readonly bool useMulipagedViewer;
    public readonly Page page;
    public readonly bool tryLoadFirstPage;
    /// <summary>Load the file again even when the presenter shows it already.</summary>
    public readonly bool forceReload;
    /// <summary>Show the loading progress and errors in the presenter.</summary>
    public readonly bool showProgress;
    public readonly ISheetSuccessHandler handler;

    public SheetLoadInPresenterData2(AnySheetPresenter presenter, bool useMulipagedViewer, Page page, bool tryLoadFirstPage, bool forceReload, bool showProgress, ISheetSuccessHandler handler)
    {
        this.presenter = presenter;
        this.useMulipagedViewer = useMulipagedViewer;
        this.page = page;
        this.tryLoadFirstPage = tryLoadFirstPage;
        this.forceReload = forceReload;
        this.showProgress = showProgress;
        this.handler = handler;
    }
}
