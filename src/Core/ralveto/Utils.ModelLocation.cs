using System;
using vim;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>
        /// Where the exporters (Rhino, Tekla, ArchiCAD, MicroStation) place a model in the project, by the
        /// export's positioning: at its own origin (the identity), with its project base point at the
        /// origin, or at its survey point's location (shared coordinates, as ConvertLocationToRelative
        /// places a location; the identity without one).
        /// </summary>
        public static Transform_d GetModelAbsoluteLocation(ModelBasePoints basePoints, PositioningType positioning)
        {
            if (basePoints == null)
                return Transform_d.CreateIdentity();
            switch (positioning)
            {
                case PositioningType.PROJECT_BASE:
                    var t = Transform_d.CreateIdentity();
                    var p = basePoints.project_base_point;
                    if (p != null)
                        t.Orig = new Vector3d(-p.x, -p.y, -p.z);
                    return t;
                case PositioningType.SHARED_COORDS:
                    return basePoints.survey_point == null ? Transform_d.CreateIdentity() : LocationTransform(basePoints.survey_point);
                default:
                    return Transform_d.CreateIdentity();
            }
        }
    }
}
