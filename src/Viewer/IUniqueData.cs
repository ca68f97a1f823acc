/// <summary>
/// A named item that also has a string Id.
/// </summary>
public interface IUniqueData : IGotName {
    string Id { get; }
}
