/*
 * Six projection values, numbered 0 to 5 in declaration order.
 */
namespace Evvirel
{
    public enum ProjectionType
    {
        PlaneYX = 0,
        Plane_YX,
        PlaneZX,
        Plane_ZX,
        PlaneZY,
        Plane_ZY,
    }
}
