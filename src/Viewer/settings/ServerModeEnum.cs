/*
 * Server mode; Production is 0 and so the default value.
 */
namespace settings {
	public enum ServerModeEnum {
		Production = 0,
		Enterprise = 1,
	}
}
