/*
 * Field-of-view choice with three values, Standard 0 to SuperWide 2.
 */
namespace settings
{
	public enum IglooFOV
	{
		Standard  = 0,
		Wide      = 1,
		SuperWide = 2,
	}
}
