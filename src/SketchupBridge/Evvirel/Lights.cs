/*
 * Adds a light to the current scene, keyed by the host's guid string. The first call for a guid
 * parses the position, creates a directional Light_Component, records it in m_lc and wraps it in a
 * Light-typed mesh object. Later calls with the same guid add a prop and the current position,
 * pointed at the stored light's model id, so one light can be placed many times.
 */
using System;
using vimexp;
using vim.Vimexp2;
using Guid = vimexp.Guid;
using Vector3 = vimexp.Vector3;

namespace Evvirel
{
    class Lights
    {
        public static void AddLights(object obj_light, string s_guid)
        {
            PropComponent prop = new PropComponent(s_guid);
            vimexpProject.m_current_scene.Add(prop);

            Light_Component light = null;
            Position_Component light_pos = TransformStack.PeekPosition();
            vimexpProject.m_current_scene.Add(light_pos);

            MeshObjectDesc mesh = null;
            if (vimexpProject.m_current_scene.m_lc.TryGetValue(s_guid, out light))
            {
                vimexpProject.m_current_scene.AddBBoxPoint(null, light_pos);
                light_pos.data_model_id = light.m_mod;
                return;
            }

            Array v2 = obj_light as Array;
            if (v2 == null)
                return;
            // Input is Z-up and is turned Y-up: (x, y, z) becomes (x, z, -y), so (1, 2, 3) is
            // stored as (1, 3, -2).
            Light_Component new_light = new Light_Component(new Vector3
            {
                x = (float)(double)v2.GetValue(0),
                y = (float)(double)v2.GetValue(2),
                z = -(float)(double)v2.GetValue(1)
            }, s_guid, prop.Id);
            vimexpProject.m_current_scene.Add(new_light);
            vimexpProject.m_current_scene.m_lc.Add(s_guid, new_light);

            mesh = new MeshObjectDesc(Guid.Empty, new_light.Id, prop.Id, ObjectDesc.ObjectType.Light);
            vimexpProject.m_current_scene.Add(mesh);
            new_light.m_mod = mesh.Id;

            light_pos = new Position_Component(null, prop.Id); //set more correct pos before serializing in AddBBoxPoint
            light_pos.data_model_id = mesh.Id;
            vimexpProject.m_current_scene.Add(light_pos);
            vimexpProject.m_current_scene.AddBBoxPoint(null, light_pos);
        }
    }

    class Light_Component : vLight_Component
    {
        public Vector3d m_vpos;
        public Guid m_mod = Guid.Empty;

        public Light_Component(Vector3 l_pos, string s_guid, Guid propId)
        {
            // The Id is a hash of the guid string, so equal guid strings give equal light Ids.
            base.Id = Utils.IntToGUID((uint)s_guid.GetHashCode());

            data.prop_id = propId;

            data.color = new Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
            data.light_type = vimexp.Component.LightType.Directional;
            data.light_source_pos = new Vector3d { x = l_pos.x, y = l_pos.y, z = l_pos.z };
        }
    }
}
