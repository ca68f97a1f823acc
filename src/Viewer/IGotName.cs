/// <summary>
/// Exposes a display name string for an object.
/// </summary>
public interface IGotName
{
    string nameStr { get; }
}
