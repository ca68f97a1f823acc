/// <summary>
/// The current chat filter: a search string and type flags, plus flags that report which kinds of
/// filter are set.
/// </summary>
public interface IMarkerChatFilterContext
{
    bool HasAnyFilter { get; }
    bool HasStringFilter { get; }
    bool HasTypeFilter { get; }

    string SearchString { get; }
    MarkerChatFilterContext.TypeFilterFlags TypeFlags { get; }
}
