/// <summary>
/// Turns an element's visibility on or off.
/// </summary>
public interface IToggleVisibilty
{
    void ToggleVisible(bool enable);
}
