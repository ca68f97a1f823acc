/// <summary>
/// Immutable value holding a page index, a page count and a rotation, all set together by the
/// constructor.
/// </summary>
public struct VectorSheetData {

    public int pageIndex { get; private set; }
    public int pagesCount { get; private set; }
    public int rotation { get; private set; }

    public VectorSheetData(int pageIndex, int pagesCount, int rotation)
    {
        this.pageIndex = pageIndex;
        this.pagesCount = pagesCount;
        this.rotation = rotation;
    }
}
