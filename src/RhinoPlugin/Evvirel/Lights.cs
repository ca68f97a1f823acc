/*
 * Adds a Rhino light to the vimexp scene as four linked entries: a property component for its
 * geometry, a light component, a mesh object description that refers to both by Id, and a position
 * component tied to that mesh object.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using vimexp;
using vim;

namespace Evvirel
{
    class Lights
    {
        public static void ExportLightObject(LightObject lobj)
        {
            var prop = new PropComponent(lobj.LightGeometry);
            vimexpProject.m_scene.Add(prop);

            var lContr = new Light_Component(lobj);
            vimexpProject.m_scene.Add(lContr);

            MeshObjectDesc mobj = new MeshObjectDesc(vimexp.Guid.Empty, vimexp.Guid.Empty, prop.Id);
            mobj.data.components.Add(lContr.Id);
            vimexpProject.m_scene.Add(mobj);

            var pos = new PosComponent(lobj.LightGeometry.Location, null, lobj.Id.ToString());
            pos.data_model_id = mobj.Id;
            vimexpProject.m_scene.Add(pos);
        }
    }
}
