/*
 * Loads a unit mesh from a binary file of doubles into a shared static MeshComponent, and finds
 * the folder holding that file through registry lookups. LoadCircle calls GetMeshDirectory and
 * fills circle_mesh. Cylinders.Check later copies that mesh onto the meshes it recognises, so
 * LoadCircle has to succeed first. CalculateAnalytics reports false for any mesh.
 */
using System;
using System.IO;
using amazon.lib;
using vim;
using vimexp;
using vmiLib;

namespace Evvirel
{
    class Analytics
    {
        /// <summary>
        /// Stays null until LoadCircle finds the file.
        /// </summary>
        public static MeshComponent circle_mesh = null;
        static bool bin_is_loaded = false;

        public static bool LoadCircle()
        {
            string mesh_path = Analytics.GetMeshDirectory();
            mesh_path = Path.Combine(mesh_path, "cylinder.bin");

            if (!File.Exists(mesh_path))
                return false;

            circle_mesh = new MeshComponent();

            using (BinaryReader binReader = new BinaryReader(File.Open(mesh_path, FileMode.Open, FileAccess.Read)))
            {
                // The count is of doubles, 8 bytes each, and each point takes three. For example,
                // a 2400-byte file holds 300 doubles and gives 100 points, and bytes past the last
                // whole point are not read.
                var n_points = (int)binReader.BaseStream.Length / 8;
                for (int i = 0; i < n_points / 3; i++)
                {
                    circle_mesh.AddPoint(
                        binReader.ReadDouble(),
                        binReader.ReadDouble(),
                        binReader.ReadDouble()
                    );
                }

                // Every point gets the normal (0, 1, 0) and the UV (0, 0). This keeps the normal
                // and UV lists in step with the points, at three and two entries per point.
                for (int i = 0; i < n_points / 3; i++)
                {
                    circle_mesh.Normals.Add(0.0);
                    circle_mesh.Normals.Add(1.0);
                    circle_mesh.Normals.Add(0.0);
                    circle_mesh.UV0.Add(0.0);
                    circle_mesh.UV0.Add(0.0);
                }
            }
            vimexp.SurfaceDef surface = new vimexp.SurfaceDef();
            surface.first_face = 0;
            // One surface covers the whole mesh, with each three points making one face, so 100
            // points give 33 faces.
            surface.face_count = circle_mesh.NumPoints / 3;

            circle_mesh.data.surfaces.Add(surface);
            circle_mesh.m_transform = new Matrix4();
            circle_mesh.CalculateGuid(0);

            return true;
        }

        public static string GetMeshDirectory()
        {
            string retval = string.Empty;
            const string REGKEY = @"SOFTWARE\Daltalia LLC\Evvirel4";

            try
            {
                // LocalMachine is tried first, and its Location is taken only if that folder
                // exists. The CurrentUser key and the 64-bit LocalMachine key that follow are used
                // without that check.
                var rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGKEY, false);
                if (!(rKey is null))
                {
                    retval = rKey.GetValue("Location") as string;
                    if (!(retval is null) && Directory.Exists(retval))
                        return System.IO.Path.Combine(retval, @"Editor/library/meshes");
                }

                rKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REGKEY, false);
                if (!(rKey is null))
                {
                    retval = rKey.GetValue("Location") as string;
                    return System.IO.Path.Combine(retval, @"Editor/library/meshes");
                }

                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64))
                {
                    if (!(baseKey is null))
                    {
                        rKey = baseKey.OpenSubKey(REGKEY, false);
                        if (!(rKey is null))
                        {
                            retval = rKey.GetValue("Location") as string;
                            return System.IO.Path.Combine(retval, @"Editor/library/meshes");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure the last value read is returned, or an empty string if nothing
                // was read.
                Log.WriteError("Analitics - GetMeshDirectory", ex);
            }
            return retval;
        }

        public static bool CalculateAnalytics(MeshComponent mesh)
        {
            try
            {
                // Every path returns false.
                return false;
            }
            catch (Exception exception)
            {
                Log.WriteError("Analitics - CalculateAnalytics", exception);
            }
            return false;
        }
    }
}
