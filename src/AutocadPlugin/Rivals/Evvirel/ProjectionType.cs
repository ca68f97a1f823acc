/*
 * Names six plane projections, numbered zero to five in declared order.
 */
namespace Evvirel
{
    public enum ProjectionType
    {
        PlaneYX,
        Plane_YX,
        PlaneZX,
        Plane_ZX,
        PlaneZY,
        Plane_ZY,
    }
}
