/*
 * Quality steps from Fastest 0 to Fantastic 5, with None -1 below all.
 */
namespace settings
{
	public enum QualityLevel
	{
		None      = -1,
		Fastest   = 0,
		Fast      = 1,
		Simple    = 2,
		Good      = 3,
		Beautiful = 4,
		Fantastic = 5,
	}
}
