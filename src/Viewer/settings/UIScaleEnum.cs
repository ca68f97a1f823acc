/*
 * UI scale choice; None -1, Auto 0, then Standard and Large.
 */
namespace settings
{
	public enum UIScaleEnum
	{
		None      = -1,
		Auto      = 0,
		Standard  = 1,
		Large     = 2,
	}
}
