/*
 * Mirrors the IFC2x3 factory for IFC4 scenes. Generate4 builds an IFC4 IfcBuildingElementProxy
 * from one MeshObject with the same placement, axis remapping and scales, and uses each face set's
 * m_tMesh as a tessellation item. Unlike the IFC2x3 version, it turns any failure into a null
 * result. Generate2x3 returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xbim.Ifc;
using vimed;
using vim;

namespace Evvirel
{
    class ObjectFactory4 : IObjectFactory
    {
        private IfcStore model { get; set; }
        private Xbim.Ifc4.ProductExtension.IfcBuilding building { get; set; }

        public ObjectFactory4(IfcStore _model, Xbim.Ifc4.ProductExtension.IfcBuilding _building)
        {
            model = _model;
            building = _building;
        }

        public Xbim.Ifc2x3.ProductExtension.IfcBuildingElementProxy Generate2x3(MeshObject obj, ISCModel<TriangulatedFaceSet2x3> scene, double scale)
        {
            return null;
        }

        public Xbim.Ifc4.SharedBldgElements.IfcBuildingElementProxy Generate4(MeshObject obj, ISCModel<TriangulatedFaceSet> scene, double scale)
        {
            Xbim.Ifc4.SharedBldgElements.IfcBuildingElementProxy element = null;
            try
            {
                // Only face sets present in scene.m_tfs are used; if none match, the method
                // returns null before any transaction is opened.
                List<TriangulatedFaceSet> tfsList = new List<TriangulatedFaceSet>();
                TriangulatedFaceSet tfs = null;
                foreach (vimexp.Guid meshId in obj.meshesId)
                    if (scene.m_tfs.TryGetValue(meshId.ToGuid(), out tfs))
                        tfsList.Add(tfs);
                if (tfsList.Count > 0)
                {
                    using (var txn = model.BeginTransaction("Create Element"))
                    {
                        element = model.Instances.New<Xbim.Ifc4.SharedBldgElements.IfcBuildingElementProxy>();
                        element.Name = "P1";

                        var placement = model.Instances.New<Xbim.Ifc4.GeometricConstraintResource.IfcLocalPlacement>();
                        element.ObjectPlacement = placement;

                        var plac3d = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcAxis2Placement3D>();
                        // Requires scene to be an SCModel4; the element is anchored to that
                        // scene's m_building placement, not to the building field.
                        placement.PlacementRelTo = ((SCModel4)scene).m_building.ObjectPlacement;
                        placement.RelativePlacement = plac3d;

                        plac3d.Location = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcCartesianPoint>(p => p.SetXYZ(0, 0, 0));

                        // Takes the first IFC4 geometric representation context in the model, or
                        // null if the model holds none.
                        var context = model.Instances.OfType<Xbim.Ifc4.RepresentationResource.IfcGeometricRepresentationContext>().FirstOrDefault();
                        var productShape = model.Instances.New<Xbim.Ifc4.RepresentationResource.IfcProductDefinitionShape>();

                        var mappedItem = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcMappedItem>();

                        var nonUnifTransform = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcCartesianTransformationOperator3DnonUniform>();
                        nonUnifTransform.Axis1 = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcDirection>();
                        nonUnifTransform.Axis2 = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcDirection>();
                        nonUnifTransform.Axis3 = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcDirection>();
                        // Columns of loc are remapped as (a, b, c) -> (a, -c, b). Column 1 gives
                        // Axis1, column 2 gives Axis3, and column 3 gives Axis2 negated, so a
                        // column 3 of (0, 0, 1) yields Axis2 = (0, 1, 0).
                        nonUnifTransform.Axis1.SetXYZ(obj.loc._11, -obj.loc._31, obj.loc._21);
                        nonUnifTransform.Axis2.SetXYZ(-obj.loc._13, obj.loc._33, -obj.loc._23);
                        nonUnifTransform.Axis3.SetXYZ(obj.loc._12, -obj.loc._32, obj.loc._22);
                        {
                            // Scale, Scale2 and Scale3 are the lengths of columns 1, 3 and 2,
                            // matching the axes above; for example, a column of (2, 0, 0) gives 2.
                            vimexp.Vector3d vec = new vimexp.Vector3d(); vec.set(obj.loc._11, obj.loc._31, obj.loc._21);
                            nonUnifTransform.Scale = Math.Sqrt(vec.LenghtSquared);
                            vec.set(obj.loc._13, obj.loc._33, obj.loc._23);
                            nonUnifTransform.Scale2 = Math.Sqrt(vec.LenghtSquared);
                            vec.set(obj.loc._12, obj.loc._32, obj.loc._22);
                            nonUnifTransform.Scale3 = Math.Sqrt(vec.LenghtSquared);
                        }
                        // The translation row is scaled and remapped: _41 = 5, _42 = 0, _43 = 2
                        // with scale 2 gives (10, -4, 0).
                        nonUnifTransform.LocalOrigin = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcCartesianPoint>(p => p.SetXYZ(obj.loc._41 * scale, -obj.loc._43 * scale, obj.loc._42 * scale));

                        mappedItem.MappingTarget = nonUnifTransform;

                        var mappedRep = model.Instances.New<Xbim.Ifc4.GeometryResource.IfcRepresentationMap>();
                        // This is the same axis placement the element uses as its relative
                        // placement, so the map origin is also (0, 0, 0).
                        mappedRep.MappingOrigin = plac3d;

                        var shape = model.Instances.New<Xbim.Ifc4.RepresentationResource.IfcShapeRepresentation>();
                        shape.ContextOfItems = context;
                        shape.RepresentationType = "MappedRepresentation";
                        shape.RepresentationIdentifier = "Body";
                        shape.Items.Add(mappedItem);

                        var mapContainer = model.Instances.New<Xbim.Ifc4.RepresentationResource.IfcShapeRepresentation>();
                        mapContainer.ContextOfItems = context;
                        mapContainer.RepresentationType = "Tessellation";
                        mapContainer.RepresentationIdentifier = "Body";
                        // All found meshes become items of one tessellation representation and
                        // move together with the single mapped item.
                        foreach (TriangulatedFaceSet tfsitem in tfsList)
                            mapContainer.Items.Add(tfsitem.m_tMesh);
                        mappedRep.MappedRepresentation = mapContainer;

                        mappedItem.MappingSource = mappedRep;

                        productShape.Representations.Add(shape);
                        element.Representation = productShape;

                        // Properties are attached before Commit, inside the same transaction as
                        // the geometry.
                        scene.m_iprops.ParseProperties(obj.props, element);

                        txn.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception discards the element and returns null, so to the caller a failed
                // element looks the same as an object with no meshes.
                element = null;
            }

            return element;
        }
    }
}
