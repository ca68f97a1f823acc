/*
 * Line width used by SketchModeLineWidth; Thick is 0, the default value.
 */
namespace project.settings
{
	public enum LineWidthEnum
	{
		Thick = 0,
		Thing = 1,
	}
}
