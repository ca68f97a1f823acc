/*
 * Builds mesh object descriptors for the current scene, each listing component ids (material
 * linkers, a property id or light components) and carrying an Id combined from those ids. The
 * constructors taking a mesh id wrap it in a MeshData with a placeholder MeshComponent and pass it
 * to the main constructor, which also reads the current element's category.
 */
extern alias RevitAPI;
using System;
using System.Collections.Generic;
using vim;
using RevitAPI::Autodesk.Revit.DB;


namespace Evvirel
{
    public class MeshObjectDesc : vim.Vimexp2.vMeshObjDesc
    {
        /// <summary>
        /// Fixed salt, hashed from a constant string, that separates light descriptor Ids from
        /// others built from the same propId.
        /// </summary>
        static readonly vimexp.Guid meshObjectDescLightGuid = vimexp.Utils.LongToGUID(vim.Hash.Long("MeshObjectDescLight"));
        private Transform analytic_transform = null;

        /// <summary>
        /// Applies the analytic transform copied from the mesh data, if there is one, to pos.
        /// </summary>
        internal void UpdateTransformByAnalitic(PositionComponent pos)
        {
            if (analytic_transform != null)
                pos.UpdatedByAnalyticTransform(analytic_transform);
        }

        private MeshObjectDesc()
        {

        }

        public vimexp.Vector3 rpc_scale = new vimexp.Vector3() { x = 1, y = 1, z = 1 };

        /// <summary>
        /// Lists propId first and then each light component, chaining their ids into the Id. The
        /// caller's list is cleared, so each light is consumed by one descriptor. An empty list
        /// gives an Id of Combine(propId, light salt).
        /// </summary>
        public static MeshObjectDesc CreateLightDesc(vimexp.Guid propId, List<Light_Component> m_current_light)
        {
            MeshObjectDesc desc = new MeshObjectDesc();

            desc.data.components.Add(propId);
            vimexp.Guid compIdTemp = vimexp.Utils.Combine(propId, meshObjectDescLightGuid);

            if (m_current_light.Count > 0)
            {				
                foreach (Light_Component comp in m_current_light)
                {
					desc.data.components.Add(comp.Id);
                    compIdTemp = vimexp.Utils.Combine(compIdTemp, comp.Id);
                }
                
                m_current_light.Clear();
            }

            desc.Id = compIdTemp;

            return desc;
        }

        public MeshObjectDesc(vimexp.Guid _meshId, MaterialLinker ml, vimexp.Guid propId)
            : this(new MeshData() { mesh = new MeshComponent() { Id = _meshId }, matLinkers = new List<MaterialLinker>() { ml } }, propId)
        {
        }
        public MeshObjectDesc(vimexp.Guid _meshId, List<MaterialLinker> mls, vimexp.Guid propId, RevitAPI::Autodesk.Revit.DB.Transform analytic_transform = null)
            : this(new MeshData() { mesh = new MeshComponent() { Id = _meshId, analytic_transform = analytic_transform }, matLinkers = mls }, propId)
        {
        }


        public MeshObjectDesc(MeshData meshData, vimexp.Guid propId)
        {
			if (DocStack.CurrentScene.m_current_elementId != null)
	        {
				Element element = DocStack.GetCurrent().GetElement(DocStack.CurrentScene.m_current_elementId);
                if (element != null && element.Category != null)
					data.object_type = Utils.ParseType(element.Category);
	        }
            
            vimexp.Guid compIds = vimexp.Guid.Empty;
            if (meshData != null)
            {
                data.mesh_id = meshData.mesh.Id;
                if (meshData.matLinkers != null)
                {
                    foreach (MaterialLinker ml in meshData.matLinkers)
                    {
                        var matId = ml.Id;
                        // Linkers with an empty id are skipped both in the component list and in
                        // the Id.
                        if (!matId.IsEmpty())
                        {
                            data.components.Add(matId);
                            compIds = vimexp.Utils.Combine(compIds, matId);
                        }
                    }
                }
                analytic_transform = meshData.mesh.analytic_transform;
            }

            // An empty propId is not listed as a component but still goes into the Id combine.
            if (!propId.IsEmpty())
			    data.components.Add(propId);

            base.Id = vimexp.Utils.Combine(meshObjectDescGuid, data.mesh_id, compIds, propId);

        }
    }
}
