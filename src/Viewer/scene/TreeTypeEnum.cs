/*
 * Tree grouping choice; None is -1, the others run 0 through 4.
 */
using scene;

namespace scene
{
	public enum TreeTypeEnum
	{
		None       = -1,
		Visibility = 0,
		ByCategory = 1,
		ByLevel    = 2,
		ByScene    = 3,
		ByRoom     = 4,
	}
}
