/*
 * Pulls scenes produced by a remote export and merges each into the local vimexp project. The loop
 * keeps asking RRServiceRout.GetScenesAfterExport for batches until it returns null or the
 * progress bar is canceled. Each scene is registered under a hash of its name as a child of the
 * project's first scene. Its meshes, materials, material links, strings, properties, objects and
 * positions then go into the matching local Scene, which becomes vimexpProject.m_current_scene.
 * Any exception ends the whole merge and is only logged.
 */
using amazon.lib;

using System;
using System.Collections.Generic;



using vim;
using vimexp;
using static vimexp.Project;

namespace Evvirel
{
    class SceneMerger
    {
        public static void MergeRemoteScenes(ProgressBar2 pb)
        {
            try
            {
                // Starts as an empty list so the null test passes on the first pass.
                List<SerScene> serScenes = new List<SerScene>();
                while (!pb.isCanceled && serScenes != null)
                {
                    serScenes = RRServiceRout.GetScenesAfterExport(pb);
                    if (serScenes != null)
                    {
                        foreach (SerScene serSene in serScenes)
                        {
                            Vector3d vEye = serSene.m_baseTranslation;

                            Transform_d root_transform = Transform_d.CreateIdentity();
                            // The base translation is converted to viewer coordinates and divided
                            // by the scale from Utils.GetScale.
                            root_transform.Orig = Vector3d.ConvertToViewer(vEye) / Utils.GetScale(); ;

                            // The same scene name gives the same hash id, so a repeated name
                            // reuses the existing local Scene below.
                            String scene_hash_id = Hash.Long(serSene.m_scene_name).ToString();

                           
                            vimexp.Project.Scene m_previus_scene = vimexpProject.m_vib_project.AddScene(scene_hash_id, serSene.m_scene_name, root_transform, vimexpProject.m_vib_project.Scenes[0].node);
                            State oState = new State();
                            oState.objType = ObjectDesc.ObjectType.SE_GEOM_SCENE;

                            oState.isRemoteExport = false;
                            if (!vimexpProject.m_scenes.ContainsKey(m_previus_scene.sceneId))
                            {
                                // A newly created local Scene receives m_SceneDesc before any of
                                // the remote components.
                                vimexpProject.m_current_scene = new Scene(m_previus_scene);
                                vimexpProject.m_current_scene.Add(vimexpProject.m_SceneDesc);
                                vimexpProject.m_scenes.Add(m_previus_scene.sceneId, vimexpProject.m_current_scene);
                            }
                            else
                            {
                                vimexpProject.m_current_scene = vimexpProject.m_scenes[m_previus_scene.sceneId];
                            }
                            // The remote bounding box replaces any earlier one, including on a
                            // reused scene.
                            vimexpProject.m_current_scene.bbox = serSene.bbox;

                            foreach (MeshComponent msh in serSene.m_meshes){
                                vimexpProject.m_current_scene.Add(msh);
                            }

                            foreach (rMaterial rmm in serSene.m_mats)
                            {
                                MaterialDesc m_mat = new MaterialDesc(rmm);
                                vimexpProject.m_current_scene.Add(m_mat);
                            }

                            foreach(rMLinker rml in serSene.m_matlinks)
                            {
                                MaterialLinker m_matlink = new MaterialLinker();
                                m_matlink.Id = rml.Id;
                                m_matlink.data.materials = rml.m_materials;
                                vimexpProject.m_current_scene.Add(m_matlink);
                            }
                            foreach(KeyValuePair<String, uint> pair in serSene.m_rStringStore)
                            {
                                // Only the keys are added; the uint values from the remote store
                                // are not carried over.
                                vimexpProject.m_current_scene.m_StringsStore.AddStringToDict(pair.Key, false);
                            }

                            foreach (rProperty rpp in serSene.m_rprops)
                            {
                                PropComponent m_propcomp = new PropComponent(rpp);
                                vimexpProject.m_current_scene.Add(m_propcomp);
                            }

                            foreach (rMod rmodc in serSene.m_mods)
                            {
                                MeshObjectDesc m_object = new MeshObjectDesc(rmodc);
                                vimexpProject.m_current_scene.Add(m_object);
                            }

                            foreach(rPosition rpp in serSene.m_rpos)
                            {
                                PosComponent m_pos = new PosComponent(rpp);
                                vimexpProject.m_current_scene.Add(m_pos);
                            }

                            // Progress is advanced by the scene's position count, and then
                            // PerformStep reports the merged scene name.
                            pb.Value += serSene.m_rpos.Count;
                            pb.PerformStep(String.Format("remote scene {0} was merged ", serSene.m_scene_name));
                        }
                    }
                }
            }
            catch(Exception exc)
            {
                Log.Write("MergeRemoteScenes exception: " + exc.Message);
            }
        }
    }
}
