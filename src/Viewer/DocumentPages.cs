/*
 * Wraps native document and page handles owned by VectorDocumentProcessor. VectorDocumentData
 * counts holders through Retain and Release, and when the count falls to zero it hands itself once
 * to the processor's DropDocument. Dispose closes every cached page before the document handle.
 * Pages are opened on the first GetPage for their index and then cached. Each page descriptor
 * fetches its segment points and viewports once and forgets them on Close.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed class VectorDocumentPageDesc
{
  public Vector2 Extents { get; }
  public IntPtr Handle { get; private set; }

  private System.Collections.ObjectModel.ReadOnlyCollection<VectorDocumentProcessor.PathPoint> _segmentPoints;
  private IEnumerable<VectorDocumentProcessor.DocumentViewport> _documentViewports;

  public int PageIdx { get; }

  public VectorDocumentPageDesc(IntPtr pageHandle, int pageIdx, Vector2 extents)
  {
    Handle = pageHandle;
    PageIdx = pageIdx;
    Extents = extents;
  }

  public bool IsValid
  {
    get
    {
      return Handle != IntPtr.Zero;
    }
  }

  /// <summary>
  /// Only the first call does anything: it zeroes the handle, so IsValid turns false and both
  /// getters return null from then on.
  /// </summary>
  public void Close()
  {
    if (IsValid)
    {
      VectorDocumentProcessor.DoClosePage(Handle);
      Handle = IntPtr.Zero;
      _segmentPoints = null;
      _documentViewports = null;
    }
  }

  public System.Collections.ObjectModel.ReadOnlyCollection<VectorDocumentProcessor.PathPoint> GetPageSegments()
  {
    if (!IsValid)
      return null;

    // Dumped from the native page once per open handle; later calls return the cached read-only
    // wrapper.
    if (_segmentPoints == null)
    {
      VectorDocumentProcessor.PathPoint[] pathPoints;
      VectorDocumentProcessor.DoDumpPageSegments(Handle, out pathPoints);

      _segmentPoints = Array.AsReadOnly(pathPoints);
    }

    return _segmentPoints;
  }

  public IEnumerable<VectorDocumentProcessor.DocumentViewport> GetDocumentViewports()
  {
    if (!IsValid)
      return null;

    if (_documentViewports == null)
    {
      VectorDocumentProcessor.DocumentViewport[] viewports;
      VectorDocumentProcessor.DoGetViewportData(Handle, out viewports);
      _documentViewports = viewports;
    }

    return _documentViewports;
  }
}

public sealed class VectorDocumentData
{
  public string Path { get; }
  public IntPtr Handle;

  public int TotalPagesCount { get; }
  private readonly object _lock = new object();
  private int _refCount = 0;
  private bool _scheduledForDispose = false;

  public SortedList<int, VectorDocumentPageDesc> Pages { get; } = new SortedList<int, VectorDocumentPageDesc>();
  public Vector2[] PagesExtents { get; }

  public VectorDocumentData(string path, int pagesCount, IntPtr _handle, Vector2[] pagesExtents)
  {
    Path = path;
    TotalPagesCount = pagesCount;
    Handle = _handle;
    PagesExtents = pagesExtents;
  }

  public void Retain()
  {
    lock (_lock)
    {
      ++_refCount;
      _scheduledForDispose = false;
    }
  }

  /// <summary>
  /// The count and the flag change under one lock, so only the Release that takes the count to zero
  /// while no drop is pending reaches DropDocument. Example: after two Retain calls, the first
  /// Release leaves 1 and returns. The second leaves 0, sets the flag and drops. A later Retain
  /// clears the flag, so the next fall to zero drops again.
  /// </summary>
  public void Release(bool immediateClose = false)
  {
    lock (_lock)
    {
      --_refCount;
      if (_scheduledForDispose || _refCount > 0)
        return;

      _scheduledForDispose = true;
    }

    // Called outside the lock.
    VectorDocumentProcessor.Instance.DropDocument(this, immediateClose);
  }

  public bool IsReferenced
  {
    get
    {
      lock (_lock)
      {
        if (_refCount > 0)
          return true;
      }

      return false;
    }
  }

  public void Dispose()
  {
    ClosePages();
    VectorDocumentProcessor.DoCloseDocument(Handle);
  }

  private void ClosePages()
  {
    foreach (var page in Pages.Values)
      page.Close();

    Pages.Clear();
  }

  /// <summary>
  /// Returns false for an unreferenced document or an index outside 0..TotalPagesCount-1. Otherwise
  /// it returns true even when the native open failed; the cached descriptor then has a zero
  /// handle, and callers check IsValid.
  /// </summary>
  public bool GetPage(int pageIdx, out VectorDocumentPageDesc pd)
  {
    pd = null;
    if (!IsReferenced)
    {
      Debug.LogWarning("Trying get page for unreferenced document");
      return false;
    }

    if (pageIdx < 0 || TotalPagesCount <= pageIdx)
      return false;

    if (!Pages.TryGetValue(pageIdx, out pd))
    {
      pd = OpenPage(Handle, pageIdx);
      Pages[pageIdx] = pd;
    }

    return true;
  }

  private static VectorDocumentPageDesc OpenPage(IntPtr docHandle, int pageIdx)
  {
    var pHandle = IntPtr.Zero;
    VectorDocumentProcessor.DoOpenPage(docHandle, pageIdx, ref pHandle);
    var extents = Vector2.zero;

    // Extents stay zero when the page did not open.
    if (pHandle != IntPtr.Zero)
      VectorDocumentProcessor.DoGetPageExtents(pHandle, out extents);
    return new VectorDocumentPageDesc(pHandle, pageIdx, extents);
  }

  /// <summary>
  /// Disposing the guard calls Release(true) but it never calls Retain, so the wrapped document
  /// must already be retained.
  /// </summary>
  public struct ScopeGuard : IDisposable
  {
    public VectorDocumentData Data
    {
      get;
    }

    public ScopeGuard(VectorDocumentData data)
    {
      Data = data;
    }

    public void Dispose()
    {
      if (Data != null)
        Data.Release(true);
    }
  }
}
