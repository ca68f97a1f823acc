/*
 * On is 0 and Off is 1, the reverse of declaration order; None is -1.
 */
namespace project.settings
{
	public enum LastHopeOptimizationEnum
	{
		None = -1,
		Off = 1,
		On = 0,
	}
}
