/*
 * Scene subclass built from a project scene, with false passed to the base constructor, and
 * holding the given SceneDesc as its descriptor.
 */
using System;
using System.Collections.Generic;


using List_T = System.Collections.Generic.List<int>;
using TS = Tekla.Structures;
using TSM = Tekla.Structures.Model;
using vimexp;
using vim.Vimexp2;

namespace Evvirel
{
    class Scene : vimexp.Scene
    {
        protected vim.Vimexp2.Saver m_saver = null;
        private HashSet<vimexp.Guid> m_meshes = new HashSet<vimexp.Guid>();

        public Scene(vimexp.Project.Scene sc, SceneDesc scene_desc) : base(sc, false)
        {
            SceneDesc = scene_desc;
        }
    }
}
