/*
 * Slope unit choice; None is -1, the five units run 0 to 4.
 */
namespace settings
{
	public enum SlopeUnitsEnum
	{
		None      = -1,
		OneToRatio= 0,
		RatioTo10 = 1,
		Rise1000  = 2,
		Degrees   = 3,
		Percentage= 4,
	}
}
