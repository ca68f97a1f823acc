using System;

namespace vim
{
    /// <summary>A plane as normal·p + dist = 0, in double precision.</summary>
    public class Plane3d
    {
        public Vector3d normal;
        public double dist;
    }

    /// <summary>The project location as MarkerAPI keeps it: offsets, rotation (radians) and elevation.</summary>
    public class MProjectLocation
    {
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Angle { get; set; }
        public double Elevation { get; set; }
    }

    /// <summary>
    /// Converts viewer coordinates between the project's world and local systems. The location
    /// works in Navisworks axes (Z up): towards the world a point is rotated about Z by Angle and
    /// then shifted by (EastWest, NorthSouth, Elevation); from the world the shift is undone first,
    /// then the rotation. Directions are only rotated.
    /// </summary>
    public partial class ProjectLocation
    {
        readonly Transform_d toWorld;

        public ProjectLocation(double eastWest, double northSouth, double angle, double elevation)
        {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            var navis = new Transform_d
            {
                BasisX = new Vector3d(cos, sin, 0),
                BasisY = new Vector3d(-sin, cos, 0),
                BasisZ = new Vector3d(0, 0, 1),
                Orig = new Vector3d(eastWest, northSouth, elevation),
            };
            // The same transform expressed in viewer axes: viewer = (x, z, -y) of Navisworks.
            toWorld = new Transform_d
            {
                BasisX = Vector3d.ConvertToViewer(navis.TransformVector(Vector3d.ConvertToNavis(new Vector3d(1, 0, 0)))),
                BasisY = Vector3d.ConvertToViewer(navis.TransformVector(Vector3d.ConvertToNavis(new Vector3d(0, 1, 0)))),
                BasisZ = Vector3d.ConvertToViewer(navis.TransformVector(Vector3d.ConvertToNavis(new Vector3d(0, 0, 1)))),
                Orig = Vector3d.ConvertToViewer(navis.Orig),
            };
        }

        public Vector3d PointConvert(Vector3d p, bool fromWorld)
        {
            if (p == null) return null;
            return fromWorld ? toWorld.TransformPointInv(p) : toWorld.TransformPoint(p);
        }

        public Vector3 PointConvert(Vector3 p, bool fromWorld)
        {
            if (p == null) return null;
            return PointConvert(p.ToVector3d(), fromWorld).ToVector3();
        }

        public Vector3d VectorConvert(Vector3d v, bool fromWorld)
        {
            if (v == null) return null;
            return fromWorld ? toWorld.TransformVectorInv(v) : toWorld.TransformVector(v);
        }

        public Vector3 VectorConvert(Vector3 v, bool fromWorld)
        {
            if (v == null) return null;
            return VectorConvert(v.ToVector3d(), fromWorld).ToVector3();
        }

        public Plane3d PlaneConvert(Plane3d p, bool fromWorld)
        {
            return fromWorld ? toWorld.TransformPlaneInv(p) : toWorld.TransformPlane(p);
        }
    }
}
