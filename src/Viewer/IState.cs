/// <summary>
/// A state that is entered by calling Go.
/// </summary>
public interface IState
{
    void Go();
}
