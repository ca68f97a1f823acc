/*
 * Navigation scheme choice; None is -1, the others 0 through MODEL at 7.
 */
namespace settings
{
	public enum NavigationModeEnum
	{
		None      = -1,
		Game      = 0,
		Revit     = 1,
		SketchUp  = 2,
		Hybrid    = 3,
		Naviswork = 4,
		AutoCAD   = 5,
		WalkThrough = 6,
		MODEL     = 7,
	}
}
