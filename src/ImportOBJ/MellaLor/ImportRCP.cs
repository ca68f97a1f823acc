/*
 * Loads a point cloud project into a Scene without reading any points here. A native call reports
 * the origin and point count, then one Mesh per 64000-point part is added under a root document
 * property. Each mesh records the file path, part index and the Recap source. ExtractPreview pulls
 * one .jpg entry out of a zip archive and writes it as the project preview.
 */
using amazon.lib;
using Evvirel;
using System;
using System.IO;
using vim.Vimexp2;
using vimexp;
using static vimexp.MeshDesc;
using ICSharpCode.SharpZipLib.Zip;

namespace MellaLor
{
    class ImportRCP
    {
        /// <summary>
        /// Each Mesh holds three fixed points (0,0,1), (0,0,2) and (0,0,3) as one face in one
        /// surface, with points topology; passing true clears the shared vertex caches in Mesh.
        /// first_face is read before the indexes are added, so it is 0.
        /// </summary>
        internal static Mesh createPointMesh(string file_path, int part_index,
            PointCloudSource src)
        {
            Mesh mesh = new Mesh(true);
            mesh.data.topology = TopologyType.Points;
            SurfaceDef surf = new SurfaceDef();
            surf.first_face = mesh.Indexes.Count / 3;
            mesh.Indexes.Add(0);
            mesh.Indexes.Add(1);
            mesh.Indexes.Add(2);
            mesh.AddPoint(0, 0, 1, updateBox: true);
            mesh.AddPoint(0, 0, 2, updateBox: true);
            mesh.AddPoint(0, 0, 3, updateBox: true);
            surf.face_count = 1;
            mesh.data.surfaces.Add(surf);
            mesh.data.sourceFile = file_path;
            mesh.data.partIndex = part_index;
            mesh.data.pointCloudSource = src;
            return mesh;
        }

        internal static ResultInfo Load(string path, Scene scene, ProgressBar pb)
        {
            try
            {
                scene.ParseMatLib("empty");
                var linker = new Mat_Linker();
                double[] points_origin = { 0, 0, 0 };
                ulong[] point_count = { 0 };
                // The native call fills both arrays; any non-zero return is reported as
                // OtherLoadingError.
                if (PInvoke.getProjectInfo(path, points_origin, point_count) != 0)
                {
                    return new ResultInfo(Result.OtherLoadingError, "getProjectInfo failed");
                }
                if (point_count[0] == 0)
                {
                    return new ResultInfo(Result.ModelContainsNoGeometry, $"no points at file");
                }
                UInt64 points_left = 0;
                int nPropNumber = 0;
                // The origin goes from Z-up to Y-up, as in Mesh.AddPosition: (10, 20, 30) becomes
                // (10, 30, -20).
                var origin_pos = new Vector3d(points_origin[0], points_origin[2], -points_origin[1]);
                string category = LocResources.Resources.PointCloudCategory;
                var mainProp = new Propetry(scene, path);
                scene.Add(mainProp);
                // Parts are counted by rounding up: 150000 points makes parts 0, 1 and 2, as
                // points_left goes 0, 64000, 128000 and then 192000.
                while (points_left < point_count[0]) 
                {
                    var mesh = createPointMesh(path, nPropNumber, PointCloudSource.Recap);
                    var masterProp = new Propetry("Object" + nPropNumber, scene, category, mainProp);
                    scene.HandleObect(mesh, linker, masterProp, origin_pos);
                    points_left += 64000;
                    nPropNumber++;
                }                
                scene.stats.points = point_count[0];
                return ResultInfo.Ok;
            }
            catch (Exception ex)
            {
                Log.WriteError("LoadRCP", ex);
                return ResultInfo.FromException(ex, "LoadRCP");
            }
        }

        internal static void ExtractPreview(string obj_file_path, string outDir)
        {
            try
            {
                string outFolder = outDir;
                FastZipEvents evnts = new FastZipEvents();                          
                var fz = new FastZip(evnts);                    
                string prevName = null;
                // Stopping after the first completed file means at most one .jpg is extracted and
                // its entry name kept.
                evnts.CompletedFile = (s, e) =>
                {
                    prevName = e.Name;
                    e.ContinueRunning = false;
                };
                // The filter is a regular expression with + marking an include, so it selects
                // entries ending in .jpg.
                fz.ExtractZip(obj_file_path, outFolder, @"+\.jpg$");
                if (!string.IsNullOrEmpty(prevName))
                {
                    // Maps the entry name to its Windows path under outFolder so the extracted
                    // file can be opened.
                    string preview = new WindowsNameTransform(outFolder).TransformFile(prevName);
                    using (FileStream f = new FileStream(preview, FileMode.Open))
                    {
                        InitialProject.WritePreview(f);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("FAILED to create preview : " + e.Message);
            }
        }
    }
}
