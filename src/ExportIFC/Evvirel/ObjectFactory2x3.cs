/*
 * Turns one MeshObject of an IFC2x3 scene into an IfcBuildingElementProxy. The proxy's body maps
 * the object's tessellated meshes through a transform built from the object's loc matrix.
 * Generate2x3 first gathers the object's face sets from the scene. In a single transaction on the
 * IfcStore it then builds the placement, transform, representation map and shape, attaches
 * properties through the scene's m_iprops, and commits. Generate4 returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xbim.Ifc;
using Xbim.Ifc2x3.ProductExtension;
using Xbim.Ifc2x3.GeometryResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc2x3.MeasureResource;
using vimed;
using vim;

namespace Evvirel
{
    class ObjectFactory2x3 : IObjectFactory
    {
        private IfcStore model { get; set; }
        private IfcBuilding building { get; set; }

        public ObjectFactory2x3(IfcStore _model, IfcBuilding _building)
        {
            model = _model;
            building = _building;
        }

        public Xbim.Ifc4.SharedBldgElements.IfcBuildingElementProxy Generate4(MeshObject obj, ISCModel<TriangulatedFaceSet> scene, double scale)
        {
            return null;
        }

        public Xbim.Ifc2x3.ProductExtension.IfcBuildingElementProxy Generate2x3(MeshObject obj, ISCModel<TriangulatedFaceSet2x3> scene, double scale)
        {
            Xbim.Ifc2x3.ProductExtension.IfcBuildingElementProxy element = null;
            try
            {
                // Ids missing from scene.m_tfs are skipped without error, and an id listed twice
                // adds the same face set twice.
                List<TriangulatedFaceSet2x3> tfsList = new List<TriangulatedFaceSet2x3>();
                TriangulatedFaceSet2x3 tfs = null;
                foreach (vimexp.Guid meshId in obj.meshesId)
                    if (scene.m_tfs.TryGetValue(meshId.ToGuid(), out tfs))
                        tfsList.Add(tfs);
                // If no face set is found, no transaction is opened and null is returned.
                if (tfsList.Count > 0)
                {
                    using (var txn = model.BeginTransaction("Create Element"))
                    {
                        element = model.Instances.New<Xbim.Ifc2x3.ProductExtension.IfcBuildingElementProxy>();
                        element.Name = "P1";

                        var placement = model.Instances.New<Xbim.Ifc2x3.GeometricConstraintResource.IfcLocalPlacement>();
                        element.ObjectPlacement = placement;

                        var plac3d = model.Instances.New<Xbim.Ifc2x3.GeometryResource.IfcAxis2Placement3D>();
                        // The placement is relative to the scene's building, not the one given to
                        // the constructor, and the cast needs scene to be an SCModel2x3.
                        placement.PlacementRelTo = ((SCModel2x3)scene).m_building.ObjectPlacement;
                        placement.RelativePlacement = plac3d;

                        plac3d.Location = model.Instances.New<Xbim.Ifc2x3.GeometryResource.IfcCartesianPoint>(p => p.SetXYZ(0, 0, 0));

                        // Takes the first context already in the model, or null if there is none;
                        // both shape representations below use it.
                        var context = model.Instances.OfType<Xbim.Ifc2x3.RepresentationResource.IfcGeometricRepresentationContext>().FirstOrDefault();
                        var productShape = model.Instances.New<Xbim.Ifc2x3.RepresentationResource.IfcProductDefinitionShape>();

                        var mappedItem = model.Instances.New<Xbim.Ifc2x3.GeometryResource.IfcMappedItem>();

                        var nonUnifTransform = model.Instances.New<Xbim.Ifc2x3.GeometryResource.IfcCartesianTransformationOperator3DnonUniform>();
                        nonUnifTransform.Axis1 = model.Instances.New<Xbim.Ifc2x3.GeometryResource.IfcDirection>();
                        nonUnifTransform.Axis2 = model.Instances.New<Xbim.Ifc2x3.GeometryResource.IfcDirection>();
                        nonUnifTransform.Axis3 = model.Instances.New<Xbim.Ifc2x3.GeometryResource.IfcDirection>();
                        // Each axis is a column of loc remapped as (a, b, c) -> (a, -c, b): Axis1
                        // comes from column 1, Axis3 from column 2, and Axis2 from column 3 with
                        // all three signs then flipped. For example, a column 2 of (0, 1, 0) gives
                        // Axis3 = (0, 0, 1).
                        nonUnifTransform.Axis1.SetXYZ(obj.loc._11, -obj.loc._31, obj.loc._21);
                        nonUnifTransform.Axis2.SetXYZ(-obj.loc._13, obj.loc._33, -obj.loc._23);
                        nonUnifTransform.Axis3.SetXYZ(obj.loc._12, -obj.loc._32, obj.loc._22);
                        {
                            // Each scale is the length of the column its axis came from, so a
                            // column of (0, 3, 4) gives 5; the scale argument is not applied to
                            // these.
                            vimexp.Vector3d vec = new vimexp.Vector3d(); vec.set(obj.loc._11, obj.loc._31, obj.loc._21);
                            nonUnifTransform.Scale = Math.Sqrt(vec.LenghtSquared);
                            vec.set(obj.loc._13, obj.loc._33, obj.loc._23);
                            nonUnifTransform.Scale2 = Math.Sqrt(vec.LenghtSquared);
                            vec.set(obj.loc._12, obj.loc._32, obj.loc._22);
                            nonUnifTransform.Scale3 = Math.Sqrt(vec.LenghtSquared);
                        }
                        // Only the translation row is multiplied by scale, and it is remapped like
                        // the axes: _41 = 1000, _42 = 2000, _43 = 3000 with scale 0.001 gives (1,
                        // -3, 2).
                        nonUnifTransform.LocalOrigin = model.Instances.New<Xbim.Ifc2x3.GeometryResource.IfcCartesianPoint>(p => p.SetXYZ(obj.loc._41 * scale, -obj.loc._43 * scale, obj.loc._42 * scale));

                        mappedItem.MappingTarget = nonUnifTransform;

                        var mappedRep = model.Instances.New<Xbim.Ifc2x3.GeometryResource.IfcRepresentationMap>();
                        mappedRep.MappingOrigin = plac3d;

                        var shape = model.Instances.New<Xbim.Ifc2x3.RepresentationResource.IfcShapeRepresentation>();
                        shape.ContextOfItems = context;
                        shape.RepresentationType = "MappedRepresentation";
                        shape.RepresentationIdentifier = "Body";
                        shape.Items.Add(mappedItem);

                        var mapContainer = model.Instances.New<Xbim.Ifc2x3.RepresentationResource.IfcShapeRepresentation>();
                        mapContainer.ContextOfItems = context;
                        mapContainer.RepresentationType = "Tessellation";
                        mapContainer.RepresentationIdentifier = "Body";
                        // Every found face set's m_brep becomes an item of this one tessellation
                        // representation, so all meshes of the object share the single mapped
                        // transform.
                        foreach(TriangulatedFaceSet2x3 tfsitem in tfsList)
                            mapContainer.Items.Add(tfsitem.m_brep);
                        mappedRep.MappedRepresentation = mapContainer;

                        mappedItem.MappingSource = mappedRep; 

                        productShape.Representations.Add(shape);
                        element.Representation = productShape;

                        scene.m_iprops.ParseProperties(obj.props, element);

                        txn.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors reach the caller unchanged, whereas the IFC4 factory returns null
                // instead.
                throw;
            }

            return element;
        }
    }
}
