/*
 * Loads an OBJ file or a point cloud into a newly opened project. LoadOBJ opens the project with a
 * meter-based scene descriptor and adds one scene for the file. It then hands the file to
 * ImportRCP when the extension is a point cloud's, or else to ReadObj. ReadObj builds each
 * object's mesh and material linker line by line and hands it to the scene whenever an o or g line
 * follows positions, and once more at the end. The finally block always closes whatever scene and
 * project were created, discarding them when the load was canceled or failed.
 */
using System;
using System.IO;
using amazon.lib;
using Evvirel;
using vim.Vimexp2;

namespace MellaLor
{
    /// <summary>
    /// Imports an OBJ file (with its MTL libraries and textures), or a ReCap point cloud, as a scene of
    /// the export's project: one object per OBJ object or group, one surface per material used.
    /// </summary>
    public static class ImnportOBJ
    {
        public static ResultInfo LoadOBJ(vim.ExportArgs exportArgs, string path, ProgressBar pb)
        {
            // This check comes before the stopwatch and try, so a missing file leaves nothing to
            // close.
            if (!File.Exists(path))
                return new ResultInfo(Result.ERROR, "Scene file doesn't exist : " + path);
            ResultInfo res = ResultInfo.Ok;
            // Declared outside the try so the finally block can tell which of the two were
            // created.
            Scene scene = null;
            vimexp.Project project = null;
            using (var sw = new ralveto.Utils.LogStopwatch("Loading OBJ"))
                try
                {
                    // OBJ carries no units: its coordinates are read as meters.
                    var sceneDesc = new vimexp.SceneDesc { id = vimexp.Guid.NewGuid(), units = vimexp.Units.METERS, location = new vimexp.ProjectLocation() };
                    project = InitialProject.OpenProject(exportArgs, sceneDesc, null);
                    // This return runs the finally block with an error result, so nothing opened
                    // is kept; it also skips the final cancel check.
                    if (project == null)
                        return res = new ResultInfo(Result.ERROR, "OBJ import: can't open Daltalia Project. Operation aborted");
                    // With no origin position in the export parameters, the scene is added with a
                    // null transform.
                    var origin = exportArgs.export_params?.origin_position != null ? Position.CalculateTransform(exportArgs.export_params, 1.0) : null;
                    scene = new Scene(project.AddScene(Path.GetFileName(path), path, origin, null), path);
                    scene.SceneDesc = new SceneDescriptor { data = sceneDesc };
                    pb.Begin("Loading " + Path.GetFileName(path));
                    if (ralveto.Utils.PointCloud.IsPointCloudExt(path))
                    {
                        res = ImportRCP.Load(path, scene, pb);
                        ImportRCP.ExtractPreview(path, Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
                    }
                    else
                        ReadObj(path, scene, pb);
                }
                catch (Exception e)
                {
                    // The exception becomes the result, so the finally block sees a failure and
                    // discards the scene and project.
                    sw.ExceptionWasThrown = true;
                    Log.WriteError("LoadOBJ", e);
                    res = ResultInfo.FromException(e, "OBJ import");
                }
                finally
                {
                    // A canceled progress bar or a failed result both mean the scene and project
                    // are closed without keeping them.
                    bool cancel = pb.isCanceled || !res.IsSucceeded;
                    if (scene != null)
                        scene.Close(project, cancel);
                    if (project != null)
                    {
                        // The project's close result replaces res only while res still succeeds,
                        // so the first error is the one reported.
                        var closed = InitialProject.Close(cancel, true);
                        if (res.IsSucceeded)
                            res = closed;
                    }
                    sw.ExtInfo = res.ToString();
                }
            // Cancellation wins over any other result, even a successful close.
            return pb.isCanceled ? new ResultInfo(Result.Canceled) : res;
        }

        /// <summary>
        /// Reads the OBJ lines: vertices, normals and texture coordinates go to the shared caches, faces
        /// to the current object; "o"/"g" start a new object, "usemtl" a new surface with its material.
        /// </summary>
        static void ReadObj(string path, Scene scene, ProgressBar pb)
        {
            // Every object read below gets this file-level property as its parent.
            var document = new Propetry(scene, path);
            scene.Add(document);
            // The library named after the OBJ file is read first, e.g. house.mtl for house.obj;
            // this call also creates the default material even if that file is missing.
            scene.ParseMatLib(Path.ChangeExtension(Path.GetFileName(path), ".mtl"));
            var zero = new vimexp.Vector3d(0, 0, 0);
            string[] lines = File.ReadAllLines(path);
            pb.Maximum = lines.Length;
            var mesh = new Mesh(true);
            var linker = new Mat_Linker();
            string name = Path.GetFileNameWithoutExtension(path);
            foreach (string line in lines)
            {
                // Stopping here skips the final HandleObect, and LoadOBJ then reports Canceled.
                if (pb.PerformStep(null))
                    return;
                // Splitting on spaces and tabs with empty entries removed makes indented,
                // tab-separated and blank lines work; blank lines give no words.
                string[] words = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                switch (words[0])
                {
                    case "v": mesh.AddPosition(words); break;
                    case "vn": mesh.AddNormal(words); break;
                    case "vt": mesh.AddTextureCoordinate(words); break;
                    // words[0] is "f", so more than five words means more than four vertices, e.g.
                    // "f 1 2 3 4 5" has six. A slash in the first reference, as in "1/1/1", means
                    // texture or normal indices follow.
                    case "f":
                        // Triangles and quads keep their own texture coordinates; larger polygons are triangulated.
                        if (words.Length > 5)
                            mesh.AddIndexes_t(words, words[1].Contains("/"));
                        else
                            mesh.AddIndexes(words, words[1].Contains("/"));
                        break;
                    case "mtllib":
                        // The rest of the line is rejoined so a library name containing spaces
                        // stays whole.
                        scene.ParseMatLib(string.Join(" ", words, 1, words.Length - 1));
                        break;
                    case "usemtl":
                        // Each usemtl opens a surface and appends its material id in the same
                        // order; a bare usemtl gets the default material.
                        mesh.AddSurface();
                        linker.data.materials.Add(scene.GetMaterial(words.Length > 1 ? words[1] : "").Id);
                        break;
                    case "o":
                    case "g":
                        // An o or g line before any position only names the first object, so a
                        // leading "o Chair" produces no empty object.
                        if (mesh.Positions.Count > 0)
                        {
                            scene.HandleObect(mesh, linker, new Propetry(name, scene, _parent: document), zero);
                            mesh = new Mesh(false);
                            linker = new Mat_Linker();
                        }
                        // A bare "g" keeps the previous name for the next object.
                        if (words.Length > 1)
                            name = string.Join(" ", words, 1, words.Length - 1);
                        break;
                }
            }
            // The last object is stored here; HandleObect drops it if it has no faces.
            scene.HandleObect(mesh, linker, new Propetry(name, scene, _parent: document), zero);
        }
    }
}
