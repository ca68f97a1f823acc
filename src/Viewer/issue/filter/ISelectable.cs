namespace issue.filter
{
    /// <summary>
    /// A row of the filters list that can be drawn (its view exists only while on screen) and is
    /// toggled on while its filter is open.
    /// </summary>
    public interface ISelectable : ui6.IDrawableCustomHeight
    {
        bool IsToggled { get; }
        void Toggle(bool on);
    }
}
