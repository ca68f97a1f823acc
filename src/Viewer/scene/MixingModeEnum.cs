/*
 * Bit flags; All is 3, combining Visibility 1 and Transparency 2.
 */
using System;

namespace scene
{
	[Flags]
	public enum MixingModeEnum
	{
		None = 0,
		Visibility = 1,
		Transparency = 2,
		All = Transparency | Visibility,//Combo
	}
}
