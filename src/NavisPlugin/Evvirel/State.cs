/*
 * Carries per-node export context: scene type, node type, flags for properties already seen on
 * parents, names and a cached category. setCategory maps a category name to an object type and a
 * room flag, recomputing only when the name changes; as a struct, each copy keeps its own cache.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using amazon.lib;
using vim.Vimexp2;
using vimexp;
using vimexpProject = Evvirel.vimexpProject;

namespace Evvirel
{
    public struct State
    {
        internal SceneType st;
        internal NodeType nodeType;
        private ExistPropsFlags existProps;
        internal string familyName;
        internal string levelName;
        internal string authoringToolId;
        internal bool isRemoteExport;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _categoryName;
        private bool df;
        internal PropComponent parentProps;

        /// <summary>
        /// True when any bit of f is already recorded.
        /// </summary>
        internal bool ExistParentProp(ExistPropsFlags f) { return !((this.existProps & f) == 0); }
        internal bool IsPointCloudType { get { return (SceneType.RECAP == this.st) || (SceneType.FARO == this.st); } }
        internal void AddExistParentProp(ExistPropsFlags f) { this.existProps |= f; }

        internal string categoryName { get { return this._categoryName; } }
        internal bool isRoom { get { return df; } private set { df = value; } }

        internal ObjectDesc.ObjectType objType;
        internal List<IComponent> deferredComps;

        internal Scene current_scene;
        internal int depth;

        internal ObjectDesc.ObjectType setCategory(string cat_name)
        {
            // An unchanged name returns the cached type; a null name yields Ceiling without
            // touching nodeType or isRoom.
            if (this._categoryName == cat_name) return this.objType;
            this._categoryName = cat_name;

            if (this._categoryName == null)
            {
                return this.objType = ObjectDesc.ObjectType.Ceiling;
            }
            string upperCat_name = cat_name.ToUpper();

            this.objType = ObjectDesc.ObjectType.Ceiling;

            // Tries each value from unknown to Windows in numeric order; the first whose
            // upper-cased name occurs in the category wins, otherwise Ceiling stays.
            for (var e = ObjectDesc.ObjectType.unknown; e <= ObjectDesc.ObjectType.Windows; e++)
            {
                if (upperCat_name.IndexOf(e.ToString().ToUpper()) > -1)
                {
                    this.objType = e;
                    break;
                }
            }

            this.nodeType = NodeType.Element;
            // A room needs an exact case-insensitive match with ROOMS or Räume, not a substring.
            this.isRoom = (0 == string.Compare(upperCat_name, "ROOMS", StringComparison.OrdinalIgnoreCase)) ||
                (0 == string.Compare(upperCat_name, "Räume", StringComparison.OrdinalIgnoreCase));

            return this.objType;
        }
    }
}
