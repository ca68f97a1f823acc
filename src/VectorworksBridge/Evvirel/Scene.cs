/*
 * Wraps the base scene for export. The constructor records when export started, traces that time
 * together with the project file name, and takes the scene name from the file-name part of the
 * scene id; the SceneName override returns that name.
 */
using System;
using System.Collections.Generic;
using vimexp;
using vim.Vimexp2;
using vim;
using System.Windows.Forms;
using DorviLin;
using System.Diagnostics;
using amazon.lib;

namespace Evvirel
{
    internal class Scene : vimexp.Scene
    {
        DateTime m_StartedExportTime;
        public string m_scene_name = string.Empty;
        /// <summary>
        /// Lookup tables from integer keys to guids, both starting empty.
        /// </summary>
        public Dictionary<int, vimexp.Guid> m_textures = new Dictionary<int, vimexp.Guid>();
        public Dictionary<int, vimexp.Guid> m_materials = new Dictionary<int, vimexp.Guid>();
        public vimexp.Guid m_matLink = (vimexp.Guid)System.Guid.Empty;
        public vimexp.Guid m_prop = (vimexp.Guid)System.Guid.Empty;
        /// <summary>
        /// A fixed culture, so the traced start time reads the same whatever the machine's regional
        /// settings are.
        /// </summary>
        private System.Globalization.CultureInfo m_culture = new System.Globalization.CultureInfo("en-US");
        public Scene(vimexp.Project.Scene sc)
            : base(sc, false)
        {
            this.m_meshes = new HashSet<vimexp.Guid>();
            this.m_StartedExportTime = DateTime.Now;
            System.Diagnostics.Trace.WriteLine(string.Format("Scene export started {0} \nScene name = {1}", this.m_StartedExportTime.ToString("F", this.m_culture), System.IO.Path.GetFileNameWithoutExtension(sc.VimexpPath)));
            // With no scene id, m_scene_name stays empty.
            if (String.IsNullOrEmpty(sc.sceneId))
                return;
            this.m_scene_name = System.IO.Path.GetFileName(sc.sceneId);
        }

        /// <summary>
        /// Overrides the base step with an empty body, so nothing runs here for this scene type.
        /// </summary>
        protected override void CreateMeshes()
        {
        }

        protected override string SceneName
        {
            get { return this.m_scene_name; }
        }
    }
}
