/*
 * Property components store name and value strings through the scene's string store and form a
 * tree via Parent and Childs. The public constructor makes a named item, optionally in a category,
 * under a parent. The internal constructor makes a root describing the source document. Both
 * compute the guid only after all properties are added.
 */
using amazon.lib;
using System.Collections.Generic;
using System.IO;
using vim;
using vim.Vimexp2;

namespace MellaLor
{
    class Propetry : vProp_Component
    {
        public Propetry(string name, Scene scene, string catName = "ObJ export", Propetry _parent = null)
            : base()
        {
            SetParent(_parent);
            if (!string.IsNullOrEmpty(catName))
            {
                AddProperty(Constants.CategoryName, catName, null, scene);
            }
            AddProperty(Constants.Name, name, null, scene);
            CalculateGuid();
        }
        public void SetParent(Propetry parent)
        {
            // Returning early for the same parent keeps this node from being added twice to that
            // parent's Childs list.
            if (Parent == parent) // no need to set parent
            {
                return;
            }
            Parent = parent;
            if (parent != null)
            {
                if (parent.Childs == null)
                {
                    parent.Childs = new List<vProp_Component>();
                }
                parent.Childs.Add(this);
            }
        }

        internal Propetry(Scene scene, string docPathName, string pointCloudSource = null)
        {
            string docName = Path.GetFileNameWithoutExtension(docPathName);
            // Name and Document both get the file name without its extension: scan.rcp gives scan.
            AddProperty("Name", docName, null, scene);
            AddProperty("Document", docName, null, scene);
            if(!string.IsNullOrEmpty(pointCloudSource))
            {
                AddProperty("PointCloudSource", pointCloudSource, null, scene);
            }
            string gr = "Project Information";
            // A failure adding the source path is ignored; the guid is still computed.
            try
            {
                AddProperty("Project source path", docPathName, gr, scene);
            }
            catch (System.Exception)
            {
            }
            CalculateGuid();
        }

        void AddProperty(string s_name, string s_value, string s_group, Scene scene)
        {
            base.AddProperty(scene.m_StringsStore, s_name, s_value, s_group);
        }
    }
}
