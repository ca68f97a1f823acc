namespace vimexp
{
    ///<summary>
    ///The unit used in geometry
    ///Values are equal to ifc
    /// </summary>
    public enum Units
    {
        /// <summary>
        /// Values follow the declaration order, starting at METERS = 0. The comments give each
        /// unit's factor, e.g. FEET = 0.3048 m.
        /// </summary>
        METERS,         //simple SI value 0
        CENTIMETERS,    //*10-2
        MILLIMETERS,    //*10-3
        FEET,           //*0.3048
        INCHES,         //*25.4mm
        YARDS,          //*0.9144
        KILOMETERS,     //*10+3
        MILES,          //*1.609344*10+3
        MICROMETERS,    //*10-6
        MILS,           //*25.4mm*10-3
        MICROINCHES     //*25.4mm*10-6
    }
}

namespace vim.Vimexp2
{
    /// <summary>
    /// Implicit values count up from TOPOGRAPHY = 0. OT_FORCE_INT32 fixes the type at the full
    /// 32-bit range.
    /// </summary>
    public enum ObjectType : uint
    {
        TOPOGRAPHY = 0,
        WALL,
        FLOORS,
        CEILINGS,
        ROOFS,
        PADS,
        STAIRS,
        COLUMNS,
        RAILINGS,
        DOORS,
        WINDOWS,
        FURNITURE,
        PLANTING,
        ENTOURAGE,
        ACCESSORIES,
        ANOTHER,
        LIGHTS,
        OT_FORCE_INT32 = 0xFFFFFFFF
    }
}
