/*
 * One key-identified parameter with a display string and an integer OrderNumber.
 */
namespace paramData
{
	public interface IParamData
	{
		string Key { get; }
		string ToDisplayableString();
		int OrderNumber { get; }
	}
}
