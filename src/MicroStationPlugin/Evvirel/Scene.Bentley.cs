using System.Collections.Generic;

namespace Evvirel
{
    /// <summary>028's Scene as the MicroStation plug-in opens it: by the scene's id (the design file's name).</summary>
    partial class Scene
    {
        public string m_sceneId;

        public Scene(vimexp.Project.Scene sc, SceneDesc sd, string sceneId) : base(sc, false)
        {
            m_sceneDesc = sd;
            m_mats = new Dictionary<int, vimexp.Guid>();
            m_sceneId = sceneId;
        }
    }
}
