/*
 * Builds an IFC2x3 building model from scene data with the xbim toolkit. SCModel2x3 creates the
 * building under the store's project when it is constructed; callers then add storeys, meshes,
 * nested assemblies and elements, each stored in the same IfcStore. Elements are placed into the
 * storey named by their "LevelId" description or, failing that, into the building. GroupBigin and
 * GroupEnd keep a stack of aggregation relations so that assemblies nest. iProps turns a
 * description list into property sets linked to an element, using either IFC2x3 or IFC4 entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xbim.Ifc2x3.GeometricModelResource;
using Xbim.Ifc2x3.GeometryResource;
using Xbim.Ifc2x3.Interfaces;
using Xbim.Ifc2x3.Kernel;
using Xbim.Ifc2x3.MeasureResource;
using Xbim.Ifc2x3.ProductExtension;
using vimed;
using vim;
using Xbim.Ifc2x3.PropertyResource;
using Xbim.Ifc;
using vimexp;

using MeshObject = vimed.MeshObject;
using Guid = System.Guid;
namespace Evvirel
{
    /// <summary>
    /// Writes property sets into one store; neither overload opens a transaction, so both rely on
    /// one the caller already has open.
    /// </summary>
    class iProps
    {
        private IfcStore model;

        public iProps(IfcStore _model)
        {
            model = _model;
        }
        public void ParseProperties(ObjectDescripData props, IfcBuildingElementProxy element)
        {
            // Maps each group name to its property set; the ungrouped set is stored under an
            // internal key.
            Dictionary<string, Xbim.Ifc2x3.Kernel.IfcPropertySet> psets = new Dictionary<string, Xbim.Ifc2x3.Kernel.IfcPropertySet>();
            // The ungrouped set is made even when no entry uses it. It keeps the default name
            // "IfcPropertySet" unless a "Name" entry renames it.
            var pset_nogrp = model.Instances.New<Xbim.Ifc2x3.Kernel.IfcPropertySet>(ps =>
            {
                ps.Name = "IfcPropertySet";
                ps.Description = "Property Set";
            });
            // Properties without a group collect in this set; the key "_nogroup_" is internal and
            // is never used as a set name.
            psets.Add("_nogroup_", pset_nogrp);
            foreach (var entry in props.descriptions)
            {
                // A "Name" entry renames the element and its ungrouped set instead of becoming a
                // property, e.g. "Wall" gives the set "_Wall".
                if (entry.key == "Name")
                {
                    element.Name = entry.value;
                    pset_nogrp.Name = "_" + entry.value;
                    continue;
                }
                // Only a null group counts as ungrouped; an empty group name is not null, so it
                // gets its own set named "".
                if (entry.group == null)
                {
                    var prop_nogrp = model.Instances.New<IfcPropertySingleValue>(psv =>
                         {
                             psv.Name = entry.key;
                             psv.NominalValue = new IfcLabel(entry.value);
                         });
                    pset_nogrp.HasProperties.Add(prop_nogrp);
                    continue;
                }
                Xbim.Ifc2x3.Kernel.IfcPropertySet cur_pset = null;
                // The property is made before the set lookup, so it exists whichever branch adds
                // it.
                IfcPropertySingleValue prop = model.Instances.New<IfcPropertySingleValue>(psv =>
                {
                    psv.Name = entry.key;
                    psv.NominalValue = new IfcLabel(entry.value);
                });
                // One property set per distinct group name; later entries with the same group join
                // the set made for the first.
                if (psets.TryGetValue(entry.group, out cur_pset))
                {
                    cur_pset.HasProperties.Add(prop);
                }
                else
                {
                    cur_pset = model.Instances.New<Xbim.Ifc2x3.Kernel.IfcPropertySet>(ps =>
                    {
                        ps.Name = entry.group;
                    });
                    cur_pset.HasProperties.Add(prop);
                    psets.Add(entry.group, cur_pset);
                }
            }
            // Every set, including an empty ungrouped one, gets its own relation to the element.
            foreach (var pair in psets)
            {
                // Each relation ties the element to one set, so entries in groups "A" and "B" plus
                // the ungrouped set give three relations.
                var relDefsByProp = model.Instances.New<Xbim.Ifc2x3.Kernel.IfcRelDefinesByProperties>(
                    rdbp => 
                    {
                        rdbp.Name = "Property Association";
                        rdbp.RelatedObjects.Add(element);
                        rdbp.RelatingPropertyDefinition = pair.Value;
                    });
            }
        }
        /// <summary>
        /// Same rules as the IFC2x3 overload, built with IFC4 entities.
        /// </summary>
        public void ParseProperties(ObjectDescripData props, Xbim.Ifc4.Kernel.IfcObjectDefinition element)
        {
            // Group name to IFC4 property set, keyed the same way as the IFC2x3 overload.
            Dictionary<string, Xbim.Ifc4.Kernel.IfcPropertySet> psets = new Dictionary<string, Xbim.Ifc4.Kernel.IfcPropertySet>();
            var pset_nogrp = model.Instances.New<Xbim.Ifc4.Kernel.IfcPropertySet>(ps =>
            {
                ps.Name = "IfcPropertySet";
                ps.Description = "Property Set";
            });
            psets.Add("_nogroup_", pset_nogrp);
            foreach (var entry in props.descriptions)
            {
                if (entry.key == "Name")
                {
                    element.Name = entry.value;
                    pset_nogrp.Name = "_" + entry.value;
                    continue;
                }
                if (entry.group == null)
                {
                    var prop_nogrp = model.Instances.New<Xbim.Ifc4.PropertyResource.IfcPropertySingleValue>(psv =>
                    {
                        psv.Name = entry.key;
                        psv.NominalValue = new Xbim.Ifc4.MeasureResource.IfcLabel(entry.value);
                    });
                    pset_nogrp.HasProperties.Add(prop_nogrp);
                    continue;
                }
                Xbim.Ifc4.Kernel.IfcPropertySet cur_pset = null;
                Xbim.Ifc4.PropertyResource.IfcPropertySingleValue prop = model.Instances.New<Xbim.Ifc4.PropertyResource.IfcPropertySingleValue>(psv =>
                {
                    psv.Name = entry.key;
                    psv.NominalValue = new Xbim.Ifc4.MeasureResource.IfcLabel(entry.value);
                });
                if (psets.TryGetValue(entry.group, out cur_pset))
                {
                    cur_pset.HasProperties.Add(prop);
                }
                else
                {
                    cur_pset = model.Instances.New<Xbim.Ifc4.Kernel.IfcPropertySet>(ps =>
                    {
                        ps.Name = entry.group;
                    });
                    cur_pset.HasProperties.Add(prop);
                    psets.Add(entry.group, cur_pset);
                }
            }
            foreach (var pair in psets)
            {
                var relDefsByProp = model.Instances.New<Xbim.Ifc4.Kernel.IfcRelDefinesByProperties>(
                    rdbp =>
                    {
                        rdbp.Name = "Property Association";
                        rdbp.RelatedObjects.Add(element);
                        rdbp.RelatingPropertyDefinition = pair.Value;
                    });
            }
        }
    }
    /// <summary>
    /// Holds the building, storeys, assembly stack and meshes built so far, and scales every length
    /// it writes by m_scale.
    /// </summary>
    class SCModel2x3 : ISCModel<TriangulatedFaceSet2x3>
    {
        private Xbim.Ifc.IfcStore model;
        /// <summary>
        /// Storeys keyed by the level ids given to CreateLevels; GetLevel looks elements up here.
        /// </summary>
        private Dictionary<int, Xbim.Ifc2x3.ProductExtension.IfcBuildingStorey> m_levels;
        public iProps m_iprops { get; set; }
        public IfcBuilding m_building { get; private set; }
        private MeshFactory2x3 m_meshFactory { get; set; }
        private ObjectFactory2x3 m_ObjectFactory { get; set; }
        /// <summary>
        /// Aggregation relations of the open assemblies; the top is the innermost open group.
        /// </summary>
        private Stack<IfcRelAggregates> m_groups { get; set; }
        /// <summary>
        /// Face sets made from meshes, keyed by mesh id.
        /// </summary>
        public Dictionary<Guid, TriangulatedFaceSet2x3> m_tfs { get; private set; }

        public string Name { get; private set; }
        public double m_scale { get; private set; }
        // Create a model for IFC2x3 schema

        public SCModel2x3(IfcStore _model, SceneInst sceneInst, double unit_scale
        )
        {
            // Scene lengths are scaled to millimetres: 304.8 mm per foot times the unit scale, so
            // a unit scale of 1 gives 304.8.
            m_scale = 304.8 * unit_scale;
            // The property helper writes into the same store as this model.
            m_iprops = new iProps(_model);
            model = _model;
            Name = sceneInst.node.source_name;
            m_tfs = new Dictionary<Guid, TriangulatedFaceSet2x3>();
            m_levels = new Dictionary<int, IfcBuildingStorey>();
            m_groups = new Stack<IfcRelAggregates>();
            // The building is created before the factories because the object factory takes it as
            // its parent.
            m_building = CreateBuilding(model, sceneInst, m_scale);
            m_meshFactory = new MeshFactory2x3(_model, m_scale);
            m_ObjectFactory = new ObjectFactory2x3(_model, m_building);
        }

        /// <summary>
        /// Drops the building, factories and mesh map. CreateObject, AddMeshToModel and
        /// CreateLevels dereference these, so this must come after all other calls; storeys and the
        /// group stack are kept.
        /// </summary>
        public void Clear()
        {
            m_tfs = null;
            m_building = null;
            m_ObjectFactory = null;
            m_meshFactory = null;
        }

        public void CreateSite(Transform_d trans)
        {
            var site = model.Instances.New<IfcSite>();
            var project = model.FederatedInstances.OfType<IIfcProject>().FirstOrDefault();
        }
        public void CreateObject(MeshObject obj)
        {
            // The factory receives this model and the scale. A null result means nothing is added
            // and no transaction is opened.
            var element = m_ObjectFactory.Generate2x3(obj, this, m_scale);
            if (element != null)
            {
                // An element goes into its storey when it has one, else straight into the
                // building; the first containment relation found is reused, and one is made only
                // when none exists.
                var level = GetLevel(obj);
                // The transaction covers only the containment change, not the element creation
                // done by the factory.
                using (var txn = model.BeginTransaction("Add Element"))
                {
                    if (level != null)
                    {
                        var contains = level.ContainsElements.FirstOrDefault();
                        if (contains == null)
                        {
                            contains = level.Model.Instances.New<IfcRelContainedInSpatialStructure>(r => r.RelatingStructure = level);
                        }
                        contains.RelatedElements.Add(element);
                    }
                    else
                    {
                        var contains = m_building.ContainsElements.FirstOrDefault();
                        if (contains == null)
                        {
                            contains = m_building.Model.Instances.New<IfcRelContainedInSpatialStructure>(r => r.RelatingStructure = m_building);
                        }
                        contains.RelatedElements.Add(element);
                    }
                    txn.Commit();
                }
            }
        }
        /// <summary>
        /// Opens and commits its own transaction, so it must not be called while another
        /// transaction is open on the store.
        /// </summary>
        private IfcBuilding CreateBuilding(IfcStore model, SceneInst sceneInst, double scale
        // Begin a transaction

        )
        {
            using (var txn = model.BeginTransaction("Create Building"))
            {
                // Create the building
                var building = model.Instances.New<IfcBuilding>();
                // The building takes its name from the node's display name and its long name from
                // the scene name.
                building.Name = sceneInst.node.display_name;
                building.LongName = sceneInst.node.SceneName;
                building.CompositionType = IfcElementCompositionEnum.ELEMENT;
                var l_placement = model.Instances.New<Xbim.Ifc2x3.GeometricConstraintResource.IfcLocalPlacement>();
                building.ObjectPlacement = l_placement;
                // The placement comes from the node transform, with lengths multiplied by the same
                // scale as the rest of the model.
                l_placement.RelativePlacement = Utils.EvvirelTransformT2x3Placement3D(model, sceneInst.node.transform,scale);
                // Finding project and adding building to it
                var project = model.Instances.OfType<IfcProject>().FirstOrDefault();
                if (project != null)
                {
                    project.AddBuilding(building);
                }
                txn.Commit();
                return building;
            }
        }
        /// <summary>
        /// Opens a nested assembly: the first level goes into the building, deeper ones join the
        /// aggregation on top of the stack; each call must be paired with GroupEnd.
        /// </summary>
        public void GroupBigin(ObjectDescripData gr_props) // Объединение
        {
            using (var txn = model.BeginTransaction("Create Group"))
            {
                var assem = model.Instances.New<IfcElementAssembly>();
                // Properties are skipped when no description is given, leaving the assembly
                // unnamed.
                if (gr_props != null) ApplyGroupProperties(gr_props, assem);
                // This relation is filled only by assemblies from nested GroupBigin calls.
                // Elements from CreateObject are not added to it; they go to a storey or the
                // building.
                var group = model.Instances.New<IfcRelAggregates>(
                        rdbp =>
                        {
                            rdbp.Name = "Object Association";
                            rdbp.RelatingObject = assem;
                        });
                // With an open group, the new assembly becomes a part of that group's assembly
                // rather than a building element.
                if (m_groups.Count > 0)
                {
                    m_groups.Peek().RelatedObjects.Add(assem);
                }
                else
                {
                    var contains = m_building.ContainsElements.FirstOrDefault();
                    if (contains == null)
                    {
                        contains = m_building.Model.Instances.New<IfcRelContainedInSpatialStructure>(
                            r => r.RelatingStructure = m_building);
                    }
                    contains.RelatedElements.Add(assem);
                }
                // The push comes after linking, so Peek above still returned the parent and not
                // this group.
                m_groups.Push(group);
                txn.Commit();
            }
        }
        /// <summary>
        /// Gives the same sets as ParseProperties: an ungrouped set, one set per distinct group,
        /// and one relation per set.
        /// </summary>
        private void ApplyGroupProperties(ObjectDescripData props, IfcElementAssembly element)
        {
            var psets = new Dictionary<string, Xbim.Ifc2x3.Kernel.IfcPropertySet>();
            var pset_nogrp = model.Instances.New<Xbim.Ifc2x3.Kernel.IfcPropertySet>(ps =>
            {
                ps.Name = "IfcPropertySet";
                ps.Description = "Property Set";
            });
            psets.Add("_nogroup_", pset_nogrp);
            foreach (var entry in props.descriptions)
            {
                if (entry.key == "Name")
                {
                    element.Name = entry.value;
                    pset_nogrp.Name = "_" + entry.value;
                    continue;
                }
                // The set starts as the ungrouped one; when the group is not found, TryGetValue
                // sets it to null, and the new set replaces it.
                Xbim.Ifc2x3.Kernel.IfcPropertySet cur_pset = pset_nogrp;
                if (entry.group != null && !psets.TryGetValue(entry.group, out cur_pset))
                {
                    // The group name is copied into a local that the initializer captures.
                    var grp_name = entry.group;
                    cur_pset = model.Instances.New<Xbim.Ifc2x3.Kernel.IfcPropertySet>(ps => { ps.Name = grp_name; });
                    psets.Add(entry.group, cur_pset);
                }
                cur_pset.HasProperties.Add(model.Instances.New<IfcPropertySingleValue>(psv =>
                {
                    psv.Name = entry.key;
                    psv.NominalValue = new IfcLabel(entry.value);
                }));
            }
            foreach (var pset in psets.Values)
            {
                model.Instances.New<Xbim.Ifc2x3.Kernel.IfcRelDefinesByProperties>(rdbp =>
                {
                    rdbp.Name = "Property Association";
                    rdbp.RelatedObjects.Add(element);
                    rdbp.RelatingPropertyDefinition = pset;
                });
            }
        }
        /// <summary>
        /// An extra GroupEnd with no open group is ignored.
        /// </summary>
        public void GroupEnd()
        {
            // Popping closes the innermost group, so later GroupBigin calls attach to its parent.
            if (m_groups.Count > 0)
            {
                m_groups.Pop();
            }
        }

        public void AddMeshToModel(MeshData mesh)
        {
            // A null result means the factory built no face set for this mesh.
            var newMesh = m_meshFactory.CreateTriangulatedFaceSet(mesh);
            // A mesh id already present throws from Dictionary.Add; meshes the factory returns as
            // null are not stored.
            if (newMesh != null) m_tfs.Add(mesh.Id, newMesh);
        }

        public void CreateLevels(Dictionary<int, Level> levels)
        {
            using (var txn = model.BeginTransaction("Add storeys"))
            {
                // One aggregation relation holds every storey under the building; it is created
                // even when the dictionary is empty.
                var group = model.Instances.New<IfcRelAggregates>(
                        rdbp =>
                        {
                            rdbp.Name = "Object Association";
                            rdbp.RelatingObject = m_building;
                        });
                foreach (var pair in levels)
                {
                    var storey = model.Instances.New<IfcBuildingStorey>();
                    storey.Name = pair.Value.name;
                    // Elevation is scaled like other lengths, so 10 with a unit scale of 1 gives
                    // 3048.
                    storey.Elevation = pair.Value.elevation * m_scale;
                    // The level keys must match the numbers stored in the objects' "LevelId"
                    // property; a duplicate key throws here.
                    m_levels.Add(pair.Key, storey);
                    group.RelatedObjects.Add(storey);
                }
                txn.Commit();
            }
        }
        /// <summary>
        /// Returns null when there is no "LevelId", it is not a number, or no storey has that id; a
        /// parse error is logged, not thrown.
        /// </summary>
        private IfcBuildingStorey GetLevel(MeshObject obj)
        {
            IfcBuildingStorey level = null;
            try
            {
                string strid = null;
                int id = -1;
                // Only the first "LevelId" entry counts; any later ones are ignored.
                foreach (var item in obj.props.descriptions)
                {
                    if (item.key == "LevelId")
                    {
                        strid = item.value; break;
                    }
                }
                // A missing or empty id maps to -1, which is expected to match no storey.
                id = string.IsNullOrEmpty(strid) ? -1 : int.Parse(strid);
                if(m_levels.TryGetValue(id,out level))
                {
                    return level;
                }
            }
            catch (Exception e)
            {
                // The whole exception, stack trace included, goes to the log, and the method then
                // returns null.
                Utils.WriteToLog(string.Format("On GetLevel Exception occured: {0}", e.ToString()));
            }
            return level;
        }
    }
}
