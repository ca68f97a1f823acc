namespace markup.create
{
    /// <summary>
    /// The markup an editing mode works on: at most one is selected (shown with its handles and
    /// inspector); selecting null ends the edit.
    /// </summary>
    public interface IManagerEditMode<T> where T : class
    {
        T selectedMarkup { get; }
        void SelectMarkup(T markup);
    }
}
