/// <summary>
/// A tree node with a parent, indexed children and a reverse lookup from a child to its index.
/// </summary>
public interface INode
{
    INode Parent { get; }
    int ChildrenCount { get; }

    INode GetChild(int index);

    int IndexOf(INode child);
}
