using System;
using System.IO;
using System.Linq;
using amazon.lib;
using FbxWrapper;
using vim;
using vim.Vimexp2;

namespace ImportFBX
{
    /// <summary>
    /// Imports an FBX file into a scene of the export's project: each node with a mesh becomes an object
    /// (its materials, properties, transform), lights become light objects, a camera the home view point.
    /// One import runs at a time: its scene, file and progress bar are static.
    /// </summary>
    public static class vizFBX_Loader
    {
        public static FBX_Scene m_scene;
        public static string m_fbx_path;
        public static Evvirel.ProgressBar pb;

        public static ResultInfo Load_FBX(ExportArgs exportArgs, string fbx_file_path, Evvirel.ProgressBar _pb)
        {
            pb = _pb;
            m_fbx_path = fbx_file_path;
            m_scene = null;
            if (!File.Exists(fbx_file_path))
                return new ResultInfo(Result.ERROR, "Scene file doesn't exist : " + fbx_file_path);
            ResultInfo res = ResultInfo.Ok;
            vimexp.Project project = null;
            using (var sw = new ralveto.Utils.LogStopwatch("Loading FBX"))
                try
                {
                    var fscene = Scene.Import(fbx_file_path);
                    var sceneDesc = new FBX_SceneDesc(fscene);
                    project = InitialProject.OpenProject(exportArgs, sceneDesc.data, null);
                    if (project == null)
                        return res = new ResultInfo(Result.ERROR, "FBX import: can't open Daltalia Project. Operation aborted");
                    // The user's origin is taken in the file's units.
                    var origin = exportArgs.export_params?.origin_position != null ? FBX_Pos_component.CalculateTransform(exportArgs.export_params, 1.0) : null;
                    m_scene = new FBX_Scene(project.AddScene(Path.GetFileName(fbx_file_path), fbx_file_path, origin, null));
                    m_scene.SceneDesc = sceneDesc;
                    var defaultMaterial = new FBX_Material();
                    m_scene.Add(defaultMaterial);
                    pb.Maximum = Count(fscene.RootNode) - 1;
                    bool renderAppearance = exportArgs.export_params != null && exportArgs.export_params.render_appearance;
                    foreach (var node in fscene.RootNode.ChildNodes)
                        if (!LoadNode(node, null, defaultMaterial.Id, renderAppearance))
                            break;
                }
                catch (Exception e)
                {
                    sw.ExceptionWasThrown = true;
                    Log.WriteError("Load_FBX", e);
                    res = ResultInfo.FromException(e, "FBX import");
                }
                finally
                {
                    bool cancel = pb.isCanceled || !res.IsSucceeded;
                    if (m_scene != null)
                        m_scene.Close(project, cancel);
                    if (project != null)
                    {
                        var closed = InitialProject.Close(cancel, true);
                        if (res.IsSucceeded)
                            res = closed;
                    }
                    sw.ExtInfo = res.ToString();
                }
            return pb.isCanceled ? new ResultInfo(Result.Canceled) : res;
        }

        static int Count(SceneNode node) => 1 + node.ChildNodes.Sum(Count);

        /// <summary>A node and, under its position, its children; false once the import is cancelled.</summary>
        static bool LoadNode(SceneNode node, FBX_Pos_component parent, vimexp.Guid defaultMaterial, bool renderAppearance)
        {
            if (pb.PerformStep(node.Name))
                return false;
            var prop = new FBX_Prop_component(node);
            var pos = new FBX_Pos_component(prop.Id, node, parent, false);
            if (node.Mesh != null)
            {
                var materials = node.Materials.Select(m =>
                {
                    var material = new FBX_Material(m, m_scene);
                    m_scene.Add(material);
                    return material.Id;
                }).ToList();
                // The mesh (or each part of a mesh too big for one) is placed by the node's geometric transform.
                new FBX_Mesh(node.Mesh, defaultMaterial, materials, renderAppearance, (mesh, linker) =>
                {
                    m_scene.Add(mesh);
                    m_scene.Add(linker);
                    m_scene.Add(prop);
                    var desc = new MeshObjectDesc(mesh.Id, linker.Id, prop.Id);
                    m_scene.Add(desc);
                    var geometry = new FBX_Pos_component(prop.Id, node, pos, true);
                    geometry.data_model_id = desc.Id;
                    m_scene.AddBBoxPoint(mesh, geometry);
                    geometry.UpdateByOffset(mesh.vOffset);
                    m_scene.Add(geometry);
                });
            }
            else if (node.Light != null)
            {
                m_scene.Add(prop);
                Lights.AddLight(m_scene, node, prop, pos);
            }
            else if (node.AttributeType == "Camera")
                ViewPoints.AddViewPoint(node, 1f);
            m_scene.Add(pos);
            return node.ChildNodes.All(child => LoadNode(child, pos, defaultMaterial, renderAppearance));
        }
    }
}
