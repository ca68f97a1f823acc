/// <summary>
/// Wraps a project sheet for name-based filtering. The id is the sheet's UUID, and both the display
/// name and the sort key are its full document name, computed once.
/// </summary>
public class SheetFilterWarapper : IGotNameAdvanced, IGotName
{
	public ralveto.Project.Sheet sheet { get; private set; }

	public string idString { get; private set; }

	private readonly string cache;
	public string nameStr => cache;
	public string orderString => cache;

	public static string GetId(ralveto.Project.Sheet data)
	{
		return data.UUID;
	}

	public SheetFilterWarapper(ralveto.Project.Sheet sheet)
	{
		idString = GetId(sheet);
		cache = aux.DocumentHelper.GetFullName(sheet);
		this.sheet = sheet;
	}
}
