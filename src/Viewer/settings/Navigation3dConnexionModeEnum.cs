/*
 * Navigation mode choice with four values, Object 0 through Helicopter 3.
 */
namespace settings
{
	public enum Navigation3dConnexionModeEnum
	{
		Object    = 0,
		Camera    = 1,
		Target    = 2,
		Helicopter = 3,
	}
}
