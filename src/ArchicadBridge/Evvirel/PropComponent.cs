/*
 * Builds property components either from a single name or from key/value string pairs. Each
 * property is added through the scene's shared string store, and the Id is computed once all
 * properties are in.
 */
using System;
using vimexp;
using vim;
using vim.Vimexp2;

namespace Evvirel
{
    class PropComponent : vProp_Component
    {
        /// <summary>
        /// Filled from an "Id" key by the array constructor; otherwise it stays empty.
        /// </summary>
        public string authoring_tool_id = string.Empty;
        public string ifc_globalId;
        /// <summary>
        /// Neither constructor sets this.
        /// </summary>
        public bool isFound;

        public PropComponent(string name)
        {
            // Null or empty names are stored as "unnamed".
            if (string.IsNullOrEmpty(name) == true)
            {
                name = "unnamed";
            }
            this.AddProperty(vimexpProject.m_current_scene.m_StringsStore, vim.Constants.Name, name);
            this.CalculateGuid();
        }

        public PropComponent(Array array)
        {
            // Entries come as key then value; an odd trailing key is ignored, so 5 entries give 2
            // properties.
            for (int i = 0; i < array.Length / 2; ++i)
            {
                // A key like "<mm>Width" splits into "", "mm" and "Width", giving unit "mm" and
                // name "Width". A key without brackets splits into one part, keeps the whole key
                // as its name and gets a null unit.
                string[] split_k = ((string)array.GetValue(i * 2)).Split(new char[]{'<','>'});

                string val_unit = split_k.Length == 3 ? split_k[1] : null;
                string id_Name = split_k.Length == 3 ? split_k[2] : (string)array.GetValue(i * 2);
                string val = (string)array.GetValue(i * 2 + 1);

                // A later "Id" or "GlobalId" key overwrites an earlier one.
                this.authoring_tool_id = id_Name == "Id" ? (string)array.GetValue(i * 2 + 1) : this.authoring_tool_id;

                this.ifc_globalId = id_Name == "GlobalId" ? (string)array.GetValue(i * 2 + 1) : this.ifc_globalId;

                this.AddProperty(vimexpProject.m_current_scene.m_StringsStore, id_Name, val, val_unit);
            }

            this.CalculateGuid();
        }
    }

}
