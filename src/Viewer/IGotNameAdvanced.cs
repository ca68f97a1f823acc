/// <summary>
/// Adds order and id strings to the name, both exposed as text.
/// </summary>
public interface IGotNameAdvanced : IGotName
{
	string orderString { get; }
	string idString { get; }
}
