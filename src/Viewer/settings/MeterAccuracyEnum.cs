/*
 * Meter precision steps numbered 0 to 3, METER_1 first.
 */
namespace settings {
	public enum MeterAccuracyEnum {
		METER_1    = 0,
		METER_01   = 1,
		METER_001  = 2,
		METER_0001 = 3,
	}
}
