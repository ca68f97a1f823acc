/*
 * Length unit choice; None is -1, and Feet at 0 is the default value.
 */
namespace settings {
	public enum UnitsEnum {
		None        = -1,
		Feet        = 0,
		Meters      = 1,
		Millimeters = 2,
	}
}
