using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using vimed;
using Xbim.Ifc;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.ProductExtension;

namespace Evvirel
{
    /// <summary>
    /// The IFC4 model of one scene, as SCModel2x3 is for IFC2x3: a building under the project, storeys from
    /// the scene's levels, assemblies from its groups and one proxy element per object (ObjectFactory4) over
    /// the triangulated face sets of its meshes (MeshFactory), in millimetres.
    /// </summary>
    class SCModel4 : ISCModel<TriangulatedFaceSet>
    {
        private IfcStore model;
        private Dictionary<int, IfcBuildingStorey> m_levels = new Dictionary<int, IfcBuildingStorey>();
        private Stack<IfcRelAggregates> m_groups = new Stack<IfcRelAggregates>();
        private MeshFactory m_meshFactory;
        private ObjectFactory4 m_ObjectFactory;
        public iProps m_iprops { get; set; }
        public IfcBuilding m_building { get; private set; }
        public Dictionary<Guid, TriangulatedFaceSet> m_tfs { get; private set; } = new Dictionary<Guid, TriangulatedFaceSet>();
        public double m_scale { get; private set; }

        public SCModel4(IfcStore _model, SceneInst sceneInst, double unit_scale)
        {
            m_scale = 304.8 * unit_scale;
            model = _model;
            m_iprops = new iProps(_model);
            using (var txn = model.BeginTransaction("Create Building"))
            {
                m_building = model.Instances.New<IfcBuilding>(b =>
                {
                    b.Name = sceneInst.node.display_name;
                    b.LongName = sceneInst.node.SceneName;
                    b.CompositionType = IfcElementCompositionEnum.ELEMENT;
                    b.ObjectPlacement = model.Instances.New<Xbim.Ifc4.GeometricConstraintResource.IfcLocalPlacement>(p =>
                        p.RelativePlacement = Utils.EvvirelTransformT4Placement3D(model, sceneInst.node.transform, m_scale));
                });
                model.Instances.OfType<IfcProject>().FirstOrDefault()?.AddBuilding(m_building);
                txn.Commit();
            }
            m_meshFactory = new MeshFactory(_model, m_scale);
            m_ObjectFactory = new ObjectFactory4(_model, m_building);
        }

        public void Clear()
        {
            m_tfs = null;
            m_building = null;
            m_ObjectFactory = null;
            m_meshFactory = null;
        }

        public void CreateSite(Transform_d trans)
        {
        }

        /// <summary>The element goes into its storey ("LevelId" property) when it has one, else into the building.</summary>
        public void CreateObject(MeshObject obj)
        {
            var element = m_ObjectFactory.Generate4(obj, this, m_scale);
            if (element == null)
                return;
            string levelId = obj.props.descriptions.FirstOrDefault(d => d.key == "LevelId")?.value;
            int id;
            IfcBuildingStorey level;
            IfcSpatialStructureElement structure = int.TryParse(levelId, out id) && m_levels.TryGetValue(id, out level) ? (IfcSpatialStructureElement)level : m_building;
            using (var txn = model.BeginTransaction("Add Element"))
            {
                Contains(structure).RelatedElements.Add(element);
                txn.Commit();
            }
        }

        IfcRelContainedInSpatialStructure Contains(IfcSpatialStructureElement structure)
        {
            return structure.ContainsElements.FirstOrDefault() ?? model.Instances.New<IfcRelContainedInSpatialStructure>(r => r.RelatingStructure = structure);
        }

        /// <summary>An assembly under the open one, or in the building; paired with GroupEnd.</summary>
        public void GroupBigin(ObjectDescripData gr_props)
        {
            using (var txn = model.BeginTransaction("Create Group"))
            {
                var assem = model.Instances.New<IfcElementAssembly>();
                if (gr_props != null) m_iprops.ParseProperties(gr_props, assem);
                if (m_groups.Count > 0)
                    m_groups.Peek().RelatedObjects.Add(assem);
                else
                    Contains(m_building).RelatedElements.Add(assem);
                m_groups.Push(model.Instances.New<IfcRelAggregates>(r => { r.Name = "Object Association"; r.RelatingObject = assem; }));
                txn.Commit();
            }
        }

        public void GroupEnd()
        {
            if (m_groups.Count > 0)
                m_groups.Pop();
        }

        public void AddMeshToModel(MeshData mesh)
        {
            var newMesh = m_meshFactory.CreateTriangulatedFaceSet(mesh);
            if (newMesh != null) m_tfs.Add(mesh.Id, newMesh);
        }

        public void CreateLevels(Dictionary<int, vimexp.Level> levels)
        {
            using (var txn = model.BeginTransaction("Add storeys"))
            {
                var group = model.Instances.New<IfcRelAggregates>(r => { r.Name = "Object Association"; r.RelatingObject = m_building; });
                foreach (var pair in levels)
                {
                    var storey = model.Instances.New<IfcBuildingStorey>(s => { s.Name = pair.Value.name; s.Elevation = pair.Value.elevation * m_scale; });
                    m_levels.Add(pair.Key, storey);
                    group.RelatedObjects.Add(storey);
                }
                txn.Commit();
            }
        }
    }
}
