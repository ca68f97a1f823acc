/// <summary>
/// A single-selection toggle list for issue.PresetCore items, adding no members.
/// </summary>
public class PresetsCoreDropDown : OneSelectToggleList<issue.PresetCore>
{
}
