/*
 * Links an exported property id to a Tekla model object: each instance gets a fresh random Id and
 * records the object's Tekla GUID as text.
 */
using System;
using Tekla.Structures.Geometry3d;
using List_T = System.Collections.Generic.List<int>;
using TS = Tekla.Structures;
using TSM = Tekla.Structures.Model;
using vimexp;
using vim.Vimexp2;

namespace Evvirel
{
    public class Position_Component : vPos_component
    {
        public Position_Component(vimexp.Guid prop_id, Tekla.Structures.Model.ModelObject mo)
        {
            Id = vimexp.Guid.NewGuid();
            data.prop_id = prop_id;
            data_authoring_tool_id = mo.Identifier.GUID.ToString();
        }
    }
}
