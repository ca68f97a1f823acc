/*
 * Recognizes meshes that form a round cylinder along the X, Y or Z axis and swaps their geometry
 * for a shared template mesh placed by a transform. LoadCircle reads the template from
 * cylinder.bin in the folder GetMeshDirectory finds in the registry, and it must succeed before
 * Cylinders.Check runs, because Check copies Analytics.circle_mesh into each matched mesh. Check
 * stores the mesh in the static m_mesh and filters it by bounding-box size and shape. It then
 * tries the X, Y and Z axis tests in that order. The first test that passes supplies the
 * transform, and the mesh is marked to use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using vimexp;
using vim;
using Microsoft.Win32;

namespace Evvirel
{
    class Analytics
    {
        /// <summary>
        /// Template geometry filled by LoadCircle and given to every mesh that Check converts. It
        /// stays null until LoadCircle succeeds.
        /// </summary>
        public static MeshComponent circle_mesh;
        static bool bin_is_loaded = false;

        public static bool LoadCircle()
        {
            string bin_path = Path.Combine(GetMeshDirectory(), "cylinder.bin");

            // A missing file returns false and leaves circle_mesh as it was.
            if (!File.Exists(bin_path))
            {
                return false;
            }

            circle_mesh = new MeshComponent();

            // The file holds raw doubles, three per vertex, so length is the byte count divided by
            // 8 and length / 3 vertices are read. For example, a 2304-byte file gives 288 doubles
            // and 96 points. Bytes after the last full triple are never read.
            using (BinaryReader br = new BinaryReader(File.Open(bin_path, FileMode.Open, FileAccess.Read)))
            {
                // == Double count
                int length = (int)br.BaseStream.Length / 8;
                // == Vertices
                for (int i = 0; i < length / 3; i++)
                {
                    circle_mesh.AddPoint(br.ReadDouble(), br.ReadDouble(), br.ReadDouble(), true);
                }
                // == Normals on Y axis
                for (int i = 0; i < length / 3; i++)
                {
                    // Every vertex gets the same normal (0, 1, 0) and a zero UV pair, so the lists
                    // hold three normal values and two UV values per vertex.
                    circle_mesh.Normals.Add(0);
                    circle_mesh.Normals.Add(1);
                    circle_mesh.Normals.Add(0);

                    circle_mesh.UV0.Add(0);
                    circle_mesh.UV0.Add(0);

                }
            }

            vimexp.SurfaceDef s = new vimexp.SurfaceDef();
            s.first_face = 0;
            // A single surface covers the whole mesh, taking each three points as one face, so 96
            // points give 32 faces.
            s.face_count = circle_mesh.NumPoints / 3;

            circle_mesh.data.surfaces.Add(s);
            // Translation by zero. Check replaces this transform on each mesh it converts.
            circle_mesh.analytic_transform = Autodesk.Revit.DB.Transform.CreateTranslation(new Autodesk.Revit.DB.XYZ());

            return true;
        }

        /// <summary>
        /// Looks up the installed Location value and appends the meshes folder. It tries the
        /// machine key in the default registry view first, and only if that folder exists. Next it
        /// tries the user key, then the machine key in the 64-bit view. If no branch returns, path
        /// holds either the empty string or the machine value whose folder was missing, and it
        /// comes back without the suffix. Exceptions are logged, and the same value is returned.
        /// </summary>
        public static string GetMeshDirectory()
        {
            string path = string.Empty;

            string subKeyDefault = @"SOFTWARE\Daltalia LLC\Evvirel4";

            try
            {
                RegistryKey subKey = Registry.LocalMachine.OpenSubKey(subKeyDefault, false);
                if (subKey != null)
                {
                    path = subKey.GetValue("Location") as string;
                    if (path != null && Directory.Exists(path))
                    {
                        return Path.Combine(path, @"Editor/library/meshes");
                    }
                }

                // The user key is used without checking that its folder exists.
                subKey = Registry.CurrentUser.OpenSubKey(subKeyDefault);
                if (subKey != null)
                {
                    path = subKey.GetValue("Location") as string;
                    return Path.Combine(path, @"Editor/library/meshes");
                }

                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    if (localKey != null)
                    {
                        subKey = localKey.OpenSubKey(subKeyDefault, false);
                        if (subKey != null)
                        {
                            path = subKey.GetValue("Location") as string;
                            return Path.Combine(path, @"Editor/library/meshes");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("Analitics - GetMeshDirectory", ex);
            }

            return path;
        }

        public static bool CalculateAnalytics(MeshComponent mesh)
        {
            return false;
        }
    }

    class Cylinders
    {
        /// <summary>
        /// Set by Check and read by the three axis tests, so those tests always work on the mesh of
        /// the current Check call. Concurrent Check calls would share this field.
        /// </summary>
        static MeshComponent m_mesh = null;
        /// <summary>
        /// Tolerance used both when comparing bounding-box extents and when testing each point's
        /// radius.
        /// </summary>
        static double delta = 0.01;
        /// <summary>
        /// Returns true and rewrites mesh in place when it passes one of the axis tests, otherwise
        /// leaves it unchanged apart from m_mesh. It requires LoadCircle to have succeeded.
        /// </summary>
        public static bool Check(MeshComponent mesh)
        {
            m_mesh = mesh;
            Boolean checkResult = false;
            // Transform
            vimexp.Vector3d min = mesh.bbox.GetCenter();
            vimexp.Vector3d diff = mesh.bbox.maxPt - mesh.bbox.minPt;

            // Boxes thinner than 2 units on any axis are rejected.
            if ((mesh.bbox.maxPt.x - mesh.bbox.minPt.x) < 2 ||
                (mesh.bbox.maxPt.y - mesh.bbox.minPt.y) < 2 ||
                (mesh.bbox.maxPt.z - mesh.bbox.minPt.z) < 2)
            {
                return false;
            }

            // if x != y != z
            if ((Math.Abs(diff.x - diff.y) > delta) &&
                (Math.Abs(diff.x - diff.z) > delta) &&
                (Math.Abs(diff.y - diff.z) > delta))
            {
                // Rejected only when all three extents differ pairwise by more than delta, so at
                // least two extents must nearly match. For example, extents 4, 4, 10 pass because
                // x and y match, while 3, 4, 10 fail.
                return false;
            }

            // This initial value is discarded, because each axis test assigns trans through its
            // out parameter.
            Autodesk.Revit.DB.Transform trans = Autodesk.Revit.DB.Transform.CreateTranslation(new Autodesk.Revit.DB.XYZ());
            // The tests run X, then Y, then Z, and the first success keeps its transform. When all
            // three fail, trans holds what the last test set and is not used.
            if (Roll_around_AxisX(min.y, min.z, out trans))
            {
                checkResult = true;
            }
            else if (Roll_around_AxisY(min.x, min.z, out trans))
            {
                checkResult = true;
            }
            else if (Roll_around_AxisZ(min.x, min.y, out trans))
            {
                checkResult = true;
            }

            if (checkResult)
            {
                mesh.SetPositions(Analytics.circle_mesh);
                mesh.UV0 = Analytics.circle_mesh.UV0;
                mesh.Normals = Analytics.circle_mesh.Normals;
                // Sequential indexes over the template's points, so 96 points give 0 through 95,
                // one index per point in template order.
                mesh.Indexes = new List<uint>();
                
                for (int i = 0; i < Analytics.circle_mesh.NumPoints; ++i)
                {
                    mesh.Indexes.Add((uint)i);
                }

                mesh.data.surfaces = Analytics.circle_mesh.data.surfaces;

                // From here the matched mesh draws the template through this transform.
                mesh.analytic_transform = trans;
                mesh.use_analytic = true;
            }

            return checkResult;
        }

        /// <summary>
        /// Tests for a cylinder whose axis runs parallel to X through (diffY, diffZ). Every point
        /// must lie at the same radius as point 0, within delta. The normals must also come close
        /// to each of three fixed directions in the YZ plane. The point bounds gathered in the loop
        /// build the returned transform.
        /// </summary>
        static bool Roll_around_AxisX(double diffY, double diffZ, out Autodesk.Revit.DB.Transform m)
        {
            m = Autodesk.Revit.DB.Transform.CreateRotation(new Autodesk.Revit.DB.XYZ(0, 1, 0), Math.PI / 2);

            vim.Vector3d v = new vim.Vector3d();
            m_mesh.GetPoint(0, ref v);

            double axis_radius = Math.Sqrt((v.y - diffY) * (v.y - diffY) + (v.z - diffZ) * (v.z - diffZ));

            double minX = v.x; double maxX = v.x;
            double minY = v.y; double maxY = v.y;
            double minZ = v.z; double maxZ = v.z;

            Boolean res1 = false; Boolean res2 = false; Boolean res3 = false;

            for (int i = 0; i < m_mesh.NumPoints; i++)
            {
                m_mesh.GetPoint(i, ref v);

                minX = v.x < minX ? v.x : minX;
                maxX = v.x > maxX ? v.x : maxX;
                minY = v.y < minY ? v.y : minY;
                maxY = v.y > maxY ? v.y : maxY;
                minZ = v.z < minZ ? v.z : minZ;
                maxZ = v.z > maxZ ? v.z : maxZ;

                // Normals are read three per point, so when any are present the list must hold at
                // least 3 * NumPoints values. With no normals the three flags stay false and the
                // test fails.
                if (m_mesh.Normals.Count > 0)
                {
                    Autodesk.Revit.DB.XYZ nrmls = new Autodesk.Revit.DB.XYZ(m_mesh.Normals[i * 3], m_mesh.Normals[i * 3 + 1], m_mesh.Normals[i * 3 + 2]);
                    Autodesk.Revit.DB.XYZ n1 = new Autodesk.Revit.DB.XYZ(0, 0.707, 0.707);
                    Autodesk.Revit.DB.XYZ n2 = new Autodesk.Revit.DB.XYZ(0, 0.93, 0.34);
                    Autodesk.Revit.DB.XYZ n3 = new Autodesk.Revit.DB.XYZ(0, 0.984, 0.173);

                    // For unit vectors, 1 - dot below 0.02 means the normal nearly matches the
                    // direction. Each flag needs only one matching point.
                    if ((1 - nrmls.DotProduct(n1)) < 0.02)
                    {
                        res1 = true;
                    }
                    if ((1 - nrmls.DotProduct(n2)) < 0.02)
                    {
                        res2 = true;
                    }
                    if ((1 - nrmls.DotProduct(n3)) < 0.02)
                    {
                        res3 = true;
                    }
                }

                // A single point off the radius by more than delta ends the test at once.
                if (Math.Abs(Math.Sqrt((v.y - diffY) * (v.y - diffY) + (v.z - diffZ) * (v.z - diffZ)) - axis_radius) > delta)
                {
                    return false;
                }
            }
            if (!res1 || !res2 || !res3)
            {
                return false;
            } 
            // q is half the Z extent, so a Z range from -1 to 1 gives q = 1. It scales the rotated
            // bases, and BasisZ is replaced by the X length.
            float q = (float)(maxZ - minZ) / 2;
            m.BasisX = new Autodesk.Revit.DB.XYZ(m.BasisX.X, m.BasisX.Y, m.BasisX.Z * q);
            m.BasisY = new Autodesk.Revit.DB.XYZ(m.BasisY.X, m.BasisY.Y * q, m.BasisY.Z);
            m.BasisZ = new Autodesk.Revit.DB.XYZ(maxX - minX, 0, 0);
            m.Origin = new Autodesk.Revit.DB.XYZ(minX, -minZ - q, minY + q);

            return true;
        }

        /// <summary>
        /// Same test for an axis parallel to Y through (diffX, diffZ). Here the reference
        /// directions lie in the XZ plane, and the starting transform has no rotation.
        /// </summary>
        static bool Roll_around_AxisY(double diffX, double diffZ, out Autodesk.Revit.DB.Transform m)
        {
            m = Autodesk.Revit.DB.Transform.CreateTranslation(new Autodesk.Revit.DB.XYZ());

            vim.Vector3d v = new vim.Vector3d();
            m_mesh.GetPoint(0, ref v);

            double minX, maxX, minY, maxY, minZ, maxZ;
            maxZ = minZ = v.z;
            maxY = minY = v.y;
            maxX = minX = v.x;

            double axis_radius = Math.Sqrt((v.x - diffX) * (v.x - diffX) + (v.z - diffZ) * (v.z - diffZ));

            Autodesk.Revit.DB.XYZ n1 = new Autodesk.Revit.DB.XYZ(0.707, 0, 0.707);
            Autodesk.Revit.DB.XYZ n2 = new Autodesk.Revit.DB.XYZ(0.93, 0, 0.34);
            Autodesk.Revit.DB.XYZ n3 = new Autodesk.Revit.DB.XYZ(0.984, 0, 0.173);

            Boolean res1 = false; Boolean res2 = false; Boolean res3 = false;

            for (int i = 0; i < m_mesh.NumPoints; i++)
            {
                m_mesh.GetPoint(i, ref v);

                minX = v.x < minX ? v.x : minX;
                maxX = v.x > maxX ? v.x : maxX;
                minZ = v.z < minZ ? v.z : minZ;
                maxZ = v.z > maxZ ? v.z : maxZ;
                minY = v.y < minY ? v.y : minY;
                maxY = v.y > maxY ? v.y : maxY;

                if (m_mesh.Normals.Count > 0)
                {
                    Autodesk.Revit.DB.XYZ nrmls = new Autodesk.Revit.DB.XYZ(m_mesh.Normals[i * 3], m_mesh.Normals[i * 3 + 1], m_mesh.Normals[i * 3 + 2]);


                    if ((1 - nrmls.DotProduct(n1)) < 0.02)
                    {
                        res1 = true;
                    }
                    if ((1 - nrmls.DotProduct(n2)) < 0.02)
                    {
                        res2 = true;
                    }
                    if ((1 - nrmls.DotProduct(n3)) < 0.02)
                    {
                        res3 = true;
                    }
                }


                if (Math.Abs(Math.Sqrt((v.x - diffX) * (v.x - diffX) + (v.z - diffZ) * (v.z - diffZ)) - axis_radius) > delta)
                {
                    return false;
                }
            }
            if (!res1 || !res2 || !res3)
            {
                return false;
            }


            // The radius q is half the X extent, and the length is the Y extent. For X from 0 to 4
            // and Y from 0 to 10, the bases become (2,0,0), (0,2,0) and (0,0,10), and origin x
            // becomes 2.
            double q = (maxX - minX) / 2;
            m.BasisX = new Autodesk.Revit.DB.XYZ(q, 0, 0);
            m.BasisY = new Autodesk.Revit.DB.XYZ(0, q, 0);
            m.BasisZ = new Autodesk.Revit.DB.XYZ(0, 0, maxY - minY);
            m.Origin = new Autodesk.Revit.DB.XYZ(minX + q, -minZ - q, minY);

            return true;
        }

        /// <summary>
        /// Same test for an axis parallel to Z through (diffX, diffY). The reference directions lie
        /// in the XY plane, and it starts from a quarter-turn rotation about X.
        /// </summary>
        static bool Roll_around_AxisZ(double diffX, double diffY, out Autodesk.Revit.DB.Transform m)
        {
            m = Autodesk.Revit.DB.Transform.CreateRotation(new Autodesk.Revit.DB.XYZ(1, 0, 0), Math.PI / 2);

            vim.Vector3d v = new vim.Vector3d();
            m_mesh.GetPoint(0, ref v);

            double axis_radius = Math.Sqrt((v.x - diffX) * (v.x - diffX) + (v.y - diffY) * (v.y - diffY));

            double minX, maxX, minY, maxY, minZ, maxZ;
            maxZ = minZ = v.z;
            maxY = minY = v.y;
            maxX = minX = v.x;

            Autodesk.Revit.DB.XYZ n1 = new Autodesk.Revit.DB.XYZ(0.707, 0.707, 0);
            Autodesk.Revit.DB.XYZ n2 = new Autodesk.Revit.DB.XYZ(0.93, 0.34, 0);
            Autodesk.Revit.DB.XYZ n3 = new Autodesk.Revit.DB.XYZ(0.984, 0.173, 0);

            Boolean res1 = false; Boolean res2 = false; Boolean res3 = false;

            for (int i = 0; i < m_mesh.NumPoints; i++)
            {
                m_mesh.GetPoint(i, ref v);

                minX = v.x < minX ? v.x : minX;
                maxX = v.x > maxX ? v.x : maxX;
                minZ = v.z < minZ ? v.z : minZ;
                maxZ = v.z > maxZ ? v.z : maxZ;
                minY = v.y < minY ? v.y : minY;
                maxY = v.y > maxY ? v.y : maxY;

                if (m_mesh.Normals.Count > 0)
                {
                    Autodesk.Revit.DB.XYZ nrmls = new Autodesk.Revit.DB.XYZ(m_mesh.Normals[i * 3], m_mesh.Normals[i * 3 + 1], m_mesh.Normals[i * 3 + 2]);

                    if ((1 - nrmls.DotProduct(n1)) < 0.02)
                    {
                        res1 = true;
                    }
                    if ((1 - nrmls.DotProduct(n2)) < 0.02)
                    {
                        res2 = true;
                    }
                    if ((1 - nrmls.DotProduct(n3)) < 0.02)
                    {
                        res3 = true;
                    }
                }

                if (Math.Abs(Math.Sqrt((v.x - diffX) * (v.x - diffX) + (v.y - diffY) * (v.y - diffY)) - axis_radius) > delta)
                {
                    return false;
                }
            }

            if (!res1 || !res2 || !res3)
            {
                return false;
            }

            // q is half the Y extent and serves as the radius. b is the Z extent, which becomes
            // the length along BasisZ and, halved, shifts the origin.
            double q = (maxY - minY) / 2;
            double b = maxZ - minZ;
            
            m.BasisX = new Autodesk.Revit.DB.XYZ(q, 0, 0);
            m.BasisY = new Autodesk.Revit.DB.XYZ(0, 0, q);
            m.BasisZ = new Autodesk.Revit.DB.XYZ(0, maxZ - minZ, 0);
            m.Origin = new Autodesk.Revit.DB.XYZ(minX + q, -minZ - b / 2, minY + q);

            return true;
        }
    }
}
