/*
 * Feet precision steps; FEET_1 is 0, then inch variants counting up to 6.
 */
namespace settings {
	public enum FeetAccuracyEnum {
		FEET_1            = 0,
		FEET_INCH_1       = 1,
		FEET_INCH_2       = 2,
		FEET_INCH_4       = 3,
		FEET_INCH_8       = 4,
		FEET_INCH_16      = 5,
		FEET_INCH_32      = 6,
	}
}
