/*
 * Holds per-export lookup tables: caller indexes map to texture and material Ids, and hashes map
 * to meshes. Each new entry is written through the current scene's saver. The Add overloads keep
 * the first object for an index or hash and ignore repeats, so each entry is stored and written
 * once. The scene name is the file name of the scene id.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using vim;
using System.Collections.Generic;

namespace Evvirel
{
    class Scene : vimexp.Scene
    {
        /// <summary>
        /// Fixed culture, so the start-time trace line has the same format on every machine.
        /// </summary>
        private CultureInfo m_culture = new CultureInfo("en-US");
        private DateTime m_StartedExportTime;

        public string m_scene_name = string.Empty;

        /// <summary>
        /// Starts empty and is not changed in this class.
        /// </summary>
        public vimexp.Guid m_matLink = vimexp.Guid.Empty;
        public vimexp.Guid m_prop = vimexp.Guid.Empty;

        /// <summary>
        /// Created in CreateMeshes rather than in the constructor.
        /// </summary>
        public Dictionary<long, Mesh> m_meshes;
        public Dictionary<int, vimexp.Guid> m_textures;
        public Dictionary<int, vimexp.Guid> m_materials;

        internal Position_Component m_curren_pos = null;

        protected override int MeshesCount
        {
            get { return m_meshes.Count; }
        }

        protected override string SceneName
        {
            get { return m_scene_name; }
        }

        public Scene(vimexp.Project.Scene sc)
            : base(sc, false)
        {
            m_textures = new Dictionary<int, vimexp.Guid>();
            m_materials = new Dictionary<int, vimexp.Guid>();
            m_StartedExportTime = DateTime.Now;

            Trace.WriteLine(string.Format("Scene export started {0} \nScene name = {1}", m_StartedExportTime.ToString("F", m_culture), (Path.GetFileNameWithoutExtension(sc.VimexpPath))));

            // With no scene id, the name stays empty.
            if (string.IsNullOrEmpty(sc.sceneId) == false)
            {
                m_scene_name = Path.GetFileName(sc.sceneId);
            }
        }

        protected override void CreateMeshes()
        {
            m_meshes = new Dictionary<long, Mesh>();
        }

        public void Add(TextureDesc tex, int index)
        {
            // The first index wins; a repeated index is neither stored nor written, even if the
            // texture differs.
            if (m_textures.ContainsKey(index) == false)
            {
                m_textures.Add(index, tex.Id);

                // Writes through vimexpProject.m_current_scene rather than through this instance.
                vimexpProject.m_current_scene.m_saver.WriteSceneObjectInMainThread(tex);
            }
        }

        public void Add(MaterialDesc mat, int index)
        {
            if (m_materials.ContainsKey(index) == false)
            {
                m_materials.Add(index, mat.Id);

                vimexpProject.m_current_scene.m_saver.WriteSceneObjectInMainThread(mat);
            }
        }

        public void Add(Mesh mesh, long hash)
        {
            // Keyed by the caller's hash; a repeated hash drops the new mesh without writing it.
            if (m_meshes.ContainsKey(hash) == false)
            {
                
                m_meshes.Add(hash, mesh);

                vimexpProject.m_current_scene.m_saver.WriteSceneObjectInMainThread(mesh);
            }
        }

    }
}
