/// <summary>
/// An item that search can find, order, select, highlight and place in a description group.
/// </summary>
public interface SearchableItem
{
    float GetYPosition();
    float GetOrder();
    void SelectItem();
    void HighlightItem();
    void RemoveHighlighting();
    bool Contains(string searchString);
    bool IsHided();
    DescriptionGroup GetGroupParent();
}
