/*
 * Recognises meshes that are cylinders lying along one coordinate axis and replaces their geometry
 * with the shared template from Analytics, carrying their size and position in the transform
 * instead. Check compares bounding-box extents to pick candidate axes, stores the mesh in a static
 * field, and tries the axis tests in a fixed order. Each test reads the mesh through that field
 * and checks that every point sits at the same distance from the axis and that the normals cover
 * three set directions. It then builds a matrix that scales and places the template, and only the
 * first test that passes is applied.
 */
using Autodesk.Navisworks.Api;
using System;
using vim;
using vimexp;
using vmiLib;

namespace Evvirel
{
    class Cylinders
    {
        /// <summary>
        /// Set by Check and read by the three axis tests, which take no mesh parameter of their
        /// own.
        /// </summary>
        static MeshComponent m_mesh = null;
        /// <summary>
        /// Tolerance for both the extent comparison and the radius comparison, in the mesh's units.
        /// </summary>
        static double delta = 0.01;

        public static bool Check(MeshComponent mesh)
        {
            m_mesh = mesh;

            vimexp.Vector3d size = mesh.bbox.maxPt - mesh.bbox.minPt;

            // Equal y and z extents (axisZ) lead to the x-axis test, equal x and z (axisY) to the
            // y-axis test, and equal x and y (axisX) to the z-axis test. For example, a 4 by 1 by
            // 1 box sets only axisZ.
            bool axisX = Math.Abs(size.x - size.y) < delta;
            bool axisY = Math.Abs(size.x - size.z) < delta;
            bool axisZ = Math.Abs(size.y - size.z) < delta;

            if (!axisZ && !axisY && !axisX)
                return false;

            Point3D center = mesh.GetCenter();
            Matrix4 middle_m = new Matrix4();
            bool isCylinder = false;
            // The tests are tried in this order, and the first one that passes supplies the
            // matrix.
            if (axisZ && Roll_around_AxisX(center.Y, center.Z, out middle_m))
                isCylinder = true;
            else if (axisY && Roll_around_AxisY(center.X, center.Z, out middle_m))
                isCylinder = true;
            else if (axisX && Roll_around_AxisZ(center.X, center.Y, out middle_m))
                isCylinder = true;
            if (isCylinder)
            {
                // The old transform is kept, multiplied on the left by the new matrix.
                mesh.SetPositions(Analytics.circle_mesh);
                mesh.UV0 = Analytics.circle_mesh.UV0;
                mesh.Normals = Analytics.circle_mesh.Normals;
                mesh.data.surfaces = Analytics.circle_mesh.data.surfaces;
                mesh.m_transform = middle_m * mesh.m_transform;
            }
            return isCylinder;
        }


        private static bool Roll_around_AxisX(double diffY, double diffZ, out Matrix4 m)
        {
            // Starts from a quarter turn about y, and the entries set below scale and place it.
            var transf = new Transform3D(new Rotation3D(new UnitVector3D(0, 1, 0), Math.PI / 2));
            m = Utils.Transform3D_To_Matrix4(transf);

            vim.Vector3d p;
            p = new vim.Vector3d();
            // The distance of point 0 from the centre, in the y-z plane, is the reference radius
            // that every other point must match.
            m_mesh.GetPoint(0, ref p);

            double divider = Math.Sqrt((p.y - diffY) * (p.y - diffY) +
                                        (p.z - diffZ) * (p.z - diffZ));



            double xMin = p.x, xMax = p.x, yMin = p.y, yMax = p.y, zMin = p.z, zMax = p.z;


            // Each of the three directions must be met by at least one normal. For unit normals, 1
            // - dot < 0.02 holds only within about 11.5 degrees.
            var v = new Vector3D(0d, 0.707, 0.707);
            var v1 = new Vector3D(0d, 0.93, 0.34);
            var v2 = new Vector3D(0d, 0.984, 0.173);
            var nearV2 = false;
            var top = false;
            var bottom = false;

            for (int i = 0; i < m_mesh.NumPoints; i++)
            {
                m_mesh.GetPoint(i, ref p);

                xMin = p.x < xMin ? p.x : xMin;
                xMax = p.x > xMax ? p.x : xMax;
                yMin = p.y < yMin ? p.y : yMin;
                yMax = p.y > yMax ? p.y : yMax;
                zMin = p.z < zMin ? p.z : zMin;
                zMax = p.z > zMax ? p.z : zMax;

                var nrm = new Vector3D(m_mesh.Normals[i * 3], m_mesh.Normals[i * 3 + 1], m_mesh.Normals[i * 3 + 2]);
                if (1d - nrm.Dot(v) < 0.02)
                    bottom = true;
                if (1d - nrm.Dot(v1) < 0.02)
                    top = true;
                if (1d - nrm.Dot(v2) < 0.02)
                    nearV2 = true;

                // With the centre at (0, 0) and point 0 at y = 2, a point at distance 2.005
                // passes, while a point at 2.02 ends the test.
                if (Math.Abs(Math.Sqrt((p.y - diffY) * (p.y - diffY) + (p.z - diffZ) * (p.z - diffZ)) - divider) > delta)
                    return false;	// Exit if the diff between R and the diff R aren't close enough
            }
            // All three directions must have been seen, so a mesh whose points all lie on the
            // circle but whose normals miss one direction is rejected.
            if (!bottom || !top || !nearV2)
            {
                return false;
            }
            // Scales the rotated unit template: half the extent for radius and the full extent for
            // length, then offsets the translation to the minimum coordinate along the axis and to
            // the axis centre across it.
            var radius = (float)(zMax - zMin) / 2.0f;
            // With z from -0.5 to 0.5 and x from 2 to 6, the radius is 0.5, _31 is scaled by 4 and
            // _41 becomes 2.
            m._13 *= radius;
            m._22 *= radius;
            m._31 *= (float)(xMax - xMin);
            m._41 = (float)xMin;
            m._42 = (float)diffY;
            m._43 = (float)diffZ;
            return true;
        }

        private static bool Roll_around_AxisY(double diffX, double diffZ, out Matrix4 m)
        {
            // Unlike the other two tests, this one starts from a fresh matrix and sets the
            // rotation entries itself below.
            m = new Matrix4();
            double xMin, xMax, yMin, yMax, zMin, zMax;

            vim.Vector3d p;
            p = new vim.Vector3d();
            m_mesh.GetPoint(0, ref p);
            zMax = zMin = p.z;
            yMax = yMin = p.y;
            xMax = xMin = p.x;

            // Same radius rule, measured in the x-z plane.
            double divider = Math.Sqrt((p.x - diffX) * (p.x - diffX) +
                                        (p.z - diffZ) * (p.z - diffZ));


            // Same normal check, with the three directions in the x-z plane.
            var v = new Vector3D(0.707, 0d, 0.707);
            var v1 = new Vector3D(0.93, 0d, 0.34);
            var v2 = new Vector3D(0.984, 0d, 0.173);
            var nearV2 = false;
            var top = false;
            var bottom = false;
            for (int i = 0; i < m_mesh.NumPoints; i++)
            {
                m_mesh.GetPoint(i, ref p);

                xMin = p.x < xMin ? p.x : xMin;
                xMax = p.x > xMax ? p.x : xMax;
                zMin = p.z < zMin ? p.z : zMin;
                zMax = p.z > zMax ? p.z : zMax;
                yMin = p.y < yMin ? p.y : yMin;
                yMax = p.y > yMax ? p.y : yMax;

                var nrm = new Vector3D(m_mesh.Normals[i * 3], m_mesh.Normals[i * 3 + 1], m_mesh.Normals[i * 3 + 2]);
                if (1d - nrm.Dot(v) < 0.02)
                    bottom = true;
                if (1d - nrm.Dot(v1) < 0.02)
                    top = true;
                if (1d - nrm.Dot(v2) < 0.02)
                    nearV2 = true;
                if (Math.Abs(Math.Sqrt((p.x - diffX) * (p.x - diffX) + (p.z - diffZ) * (p.z - diffZ)) - divider) > delta)
                    return false;	// Exit if the diff between R and the diff R aren't close enough
            }
            if (!bottom || !top || !nearV2)
            {
                return false;
            }
            // Template axis turned onto y by setting the entries directly: diameter/2 for x and z
            // scale, full height along y, translated to yMin and to the axis centre.
            m._11 = (float)(xMax - xMin) / 2;
            m._22 = 0f;
            m._23 = -(float)(xMax - xMin) / 2;
            m._32 = (float)(yMax - yMin);
            m._33 = 0f;
            m._41 = (float)diffX;
            m._42 = (float)yMin;
            m._43 = (float)diffZ;
            return true;
        }

        private static bool Roll_around_AxisZ(double diffX, double diffY, out Matrix4 m)
        {
            // The quarter turn about x is only a starting matrix, and most of its entries are
            // overwritten below.
            var transf = new Transform3D(new Rotation3D(new UnitVector3D(1, 0, 0), Math.PI / 2));
            m = Utils.Transform3D_To_Matrix4(transf);

            vim.Vector3d p;
            p = new vim.Vector3d();
            m_mesh.GetPoint(0, ref p);
            double xMin, xMax, yMin, yMax, zMin, zMax;
            zMax = zMin = p.z;
            yMax = yMin = p.y;
            xMax = xMin = p.x;


            var v = new Vector3D(0.707, 0.707, 0d);
            var v1 = new Vector3D(0.93, 0.34, 0d);
            var v2 = new Vector3D(0.984, 0.173, 0d);
            var nearV2 = false;
            var top = false;
            var bottom = false;

            // Reference radius from point 0, measured in the x-y plane.
            double divider = Math.Sqrt((p.x - diffX) * (p.x - diffX) +
                                        (p.y - diffY) * (p.y - diffY));
            for (int i = 0; i < m_mesh.NumPoints; i++)
            {
                m_mesh.GetPoint(i, ref p);

                xMin = p.x < xMin ? p.x : xMin;
                xMax = p.x > xMax ? p.x : xMax;
                zMin = p.z < zMin ? p.z : zMin;
                zMax = p.z > zMax ? p.z : zMax;
                yMin = p.y < yMin ? p.y : yMin;
                yMax = p.y > yMax ? p.y : yMax;

                var nrm = new Vector3D(m_mesh.Normals[i * 3], m_mesh.Normals[i * 3 + 1], m_mesh.Normals[i * 3 + 2]);
                if (1d - nrm.Dot(v) < 0.02)
                    bottom = true;
                if (1d - nrm.Dot(v1) < 0.02)
                    top = true;
                if (1d - nrm.Dot(v2) < 0.02)
                    nearV2 = true;
                if (Math.Abs(Math.Sqrt((p.x - diffX) * (p.x - diffX) + (p.y - diffY) * (p.y - diffY)) - divider) > delta)
                    return false;	// Exit if the diff between R and the diff R aren't close enough
            }
            if (!bottom || !top || !nearV2)
            {
                return false;
            }
            // Half the y extent scales x and y, the z extent scales z, and the template is placed
            // at zMin. For example, y from -1 to 1 and z from 0 to 5 give 1, 1 and 5, with a z
            // offset of 0.
            m._11 = m._22 = (float)(yMax - yMin) / 2f;
            m._23 = m._32 = 0f;
            m._33 = (float)(zMax - zMin);
            m._41 = (float)diffX;
            m._42 = (float)diffY;
            m._43 = (float)zMin;
            return true;
        }
    }
}
