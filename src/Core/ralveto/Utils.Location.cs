using System;
using vim;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>
        /// Where a model placed at location stands relative to the project's location, in the viewer's axes
        /// (Y up): both are turned about the vertical by their Angle and moved by (EastWest, Elevation,
        /// -NorthSouth). Without a project location the model stays where it is (the identity).
        /// supportHistory is the callers' form; no history of locations is kept here.
        /// </summary>
        public static Transform_d ConvertLocationToRelative(SProjectLocation projectLocation, SProjectLocation location, bool supportHistory = false)
        {
            if (projectLocation == null || location == null)
                return Transform_d.CreateIdentity();
            return Transform_d.AbsToRel(LocationTransform(projectLocation), LocationTransform(location));
        }

        static Transform_d LocationTransform(SProjectLocation l)
        {
            double c = Math.Cos(l.Angle), s = Math.Sin(l.Angle);
            return new Transform_d
            {
                BasisX = new Vector3d(c, 0, -s),
                BasisY = new Vector3d(0, 1, 0),
                BasisZ = new Vector3d(s, 0, c),
                Orig = new Vector3d(l.EastWest, l.Elevation, -l.NorthSouth),
            };
        }
    }
}
