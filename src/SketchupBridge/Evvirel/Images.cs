/*
 * Builds a two-sided textured quad for a placed image and adds its parts to the current scene: a
 * material whose texture is the image file, a named prop, a material linker, the mesh, a mesh
 * object and a position. The transform is pushed only long enough to capture the position. The
 * position is added last, after its model id and the mesh offset are set.
 */
using System;
using System.Drawing;

using vimexp;

namespace Evvirel
{
    class Images
    {
        public static void CreateImage(string filename, object obj_img, object obj_transform)
        {
            Array img = obj_img as Array;
            // A missing filename or non-array data makes the call do nothing, before anything is
            // added to the scene.
            if (String.IsNullOrEmpty(filename) || img == null)
                return;

            MaterialDesc material = new MaterialDesc(filename);
            vimexpProject.m_current_scene.Add(material);

            // Component
            PropComponent co = new PropComponent("Image-" + filename);
            vimexpProject.m_current_scene.Add(co);

            Position_Component position = TransformStack.PushTransform(obj_transform);
            position.data_prop_id = co.Id;

            // Material link
            MaterialLinker mo = new MaterialLinker();
            mo.data.materials.Add(material.Id);
            mo.CalculateGuid();
            vimexpProject.m_current_scene.Add(mo);
            TransformStack.PopTransform();
            Mesh mesh = new Mesh(img);
            vimexpProject.m_current_scene.Add(mesh, mo.Id);
            ObjectDesc.ObjectType currObjectType = mesh.GetTypeOfMesh();
            MeshObjectDesc component_mesh = new MeshObjectDesc(mesh.Id, mo.Id, co.Id, currObjectType);
            vimexpProject.m_current_scene.Add(component_mesh);
            position.data_model_id = component_mesh.Id;

            // Write component into stream
            vimexpProject.m_current_scene.AddBBoxPoint(mesh, position);
            // The bounding-box point is recorded before the offset is applied, so only the
            // position added next includes mesh.vOffset.
            position.UpdateByOffset(mesh.vOffset);
            vimexpProject.m_current_scene.Add(position);
        }
    }
}
