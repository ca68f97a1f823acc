/// <summary>
/// Ruler units; RU_TOTAL takes the implicit value 5, the number of units.
/// </summary>
public enum RULER_UNIT {
    RU_METER        = 0,
    RU_INCHES       = 1,
    RU_MILLIMETER   = 2,
    RU_FEET         = 3,
    RU_CENTIMETER   = 4,
    RU_TOTAL
}
