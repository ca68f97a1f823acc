/*
 * Cloud compression level; None is -1, so the other levels keep values 0 through 2.
 */
namespace project.settings
{
	public enum CloudCompresionTypeEnum
	{
		None     = -1,
		Low      = 0,
		Standart = 1,
		Maximum  = 2,
	}
}
