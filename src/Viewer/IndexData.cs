/// <summary>A position in a sequence, zero-based: index of count (shown as "index + 1 of count").</summary>
public struct IndexData
{
    public int index;
    public int count;

    public IndexData(int index, int count)
    {
        this.index = index;
        this.count = count;
    }
}
