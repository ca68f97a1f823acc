/*
 * Extends the export scene with a map from integer keys to material GUIDs, which starts empty, and
 * keeps the scene descriptor passed in.
 */
using System.Collections.Generic;
using vim;
using vimexp;

namespace Evvirel
{
    partial class Scene : vimexp.Scene
    {
        public Dictionary<int, vimexp.Guid> m_mats;

        public Scene(vimexp.Project.Scene sc, SceneDesc sd, ExportArgs exp_args) : base(sc, false){
            m_sceneDesc = sd;
            m_mats = new Dictionary<int, vimexp.Guid>();
        }

        public bool HasMeshes(){
            return true;
        }
	}
}
