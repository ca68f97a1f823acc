/*
 * Builds IFC2x3 geometry for a mesh as a faceted boundary representation, since IFC2x3 has no
 * triangulated face set entity. MeshFactory2x3 runs each build in a transaction. Generate turns
 * every triangle into an IfcFace holding a three-point poly loop inside one closed shell.
 * AddMaterials then attaches a colour style from the first material. Axes are remapped as in the
 * IFC4 path, so (x, y, z) becomes (x, −z, y), times scale.
 */
using amazon.lib;
using System;
using System.Collections.Generic;

using Xbim.Ifc2x3.Interfaces;
using vimexp;
using vimed;
using Xbim.Ifc;
using Xbim.Ifc2x3.GeometricModelResource;
using Xbim.Ifc2x3.TopologyResource;
using Xbim.Ifc2x3.ProductExtension;
using Xbim.Ifc2x3.PresentationAppearanceResource;
using Xbim.Ifc2x3.PresentationResource;
using Xbim.Ifc2x3.MeasureResource;
using Xbim.Ifc2x3.GeometryResource;

namespace Evvirel
{
    internal class MeshFactory2x3
    {
        IfcStore model { get; set; }
        double scale { get; set; }

        public MeshFactory2x3(IfcStore _model, double _scale)
        {
            model = _model;
            scale = _scale;
        }

        /// <summary>
        /// tMesh is not reset in the catch. If construction succeeded and a later step threw, the
        /// object is returned after its transaction was disposed without Commit; null comes back
        /// only when the constructor itself failed. Most geometry errors never reach here, because
        /// Generate catches them.
        /// </summary>
        public TriangulatedFaceSet2x3 CreateTriangulatedFaceSet(MeshData mesh)
        {
            TriangulatedFaceSet2x3 tMesh = null;

            try
            {
                using (var txn = model.BeginTransaction("Create TriangulatedFaceSet"))
                {
                    tMesh = new TriangulatedFaceSet2x3(model, scale);
                    tMesh.Generate(mesh);

                    txn.Commit();
                }
            }
            catch (Exception e)
            {
                Log.Write("CreateTriangulatedFaceSet Exception {0}", e.Message);
            }

            return tMesh;
        }
    }

    internal class TriangulatedFaceSet2x3
    {
        IfcStore model;
        /// <summary>
        /// Stays null until Generate creates it.
        /// </summary>
        public IfcFacetedBrep m_brep;
        public List<IIfcSurfaceStyleShading> m_mats;
        double scale;

        /// <summary>
        /// Unlike the IFC4 class, no entity is created here; every IFC instance is made in
        /// Generate.
        /// </summary>
        public TriangulatedFaceSet2x3(IfcStore _model, double _scale)
        {
            model = _model;
            scale = _scale;
            m_mats = new List<IIfcSurfaceStyleShading>();
        }

        public void Generate(MeshData mesh)
        {
            // Failures while building the shell are logged and swallowed. AddMaterials still runs
            // afterwards, so a partial shell is styled all the same.
            try
            {

                m_brep = model.Instances.New<IfcFacetedBrep>();
                var closedShell = model.Instances.New<IfcClosedShell>();
                m_brep.Outer = closedShell;
                var cfsFaces = closedShell.CfsFaces;

                var triangles = mesh.pMesh.Faces;
                // Each triangle gets three new IfcCartesianPoint instances, so a vertex shared by
                // several triangles is written once per triangle. Index k reads Positions[3k],
                // [3k+1] and [3k+2]: index 2 reads elements 6, 7 and 8.
                foreach (UTriangle triangle in triangles)
                {
                    var ifcFace = model.Instances.New<IfcFace>();
                    var ifcBound = model.Instances.New<IfcFaceBound>();
                    ifcFace.Bounds.Add(ifcBound);
                    var polyLoop = model.Instances.New<IfcPolyLoop>();
                    ifcBound.Bound = polyLoop;
                    var p1 = model.Instances.New<IfcCartesianPoint>(p =>
                    {
                        // Source y becomes Z and negated source z becomes Y, both multiplied by
                        // scale, matching the IFC4 coordinate list.
                        p.SetXYZ(mesh.pMesh.Positions[triangle.Indexes[0] * 3] * scale,
                                -mesh.pMesh.Positions[triangle.Indexes[0] * 3 + 2] * scale,
                                mesh.pMesh.Positions[triangle.Indexes[0] * 3 + 1] * scale);
                    });
                    var p2 = model.Instances.New<IfcCartesianPoint>(p =>
                    {
                        p.SetXYZ(mesh.pMesh.Positions[triangle.Indexes[1] * 3] * scale,
                                -mesh.pMesh.Positions[triangle.Indexes[1] * 3 + 2] * scale,
                                mesh.pMesh.Positions[triangle.Indexes[1] * 3 + 1] * scale);
                    });
                    var p3 = model.Instances.New<IfcCartesianPoint>(p =>
                    {
                        p.SetXYZ(mesh.pMesh.Positions[triangle.Indexes[2] * 3] * scale,
                                -mesh.pMesh.Positions[triangle.Indexes[2] * 3 + 2] * scale,
                                mesh.pMesh.Positions[triangle.Indexes[2] * 3 + 1] * scale);
                    });
                    // Points are added in the source triangle's order, which sets the face's
                    // winding.
                    polyLoop.Polygon.Add(p1);
                    polyLoop.Polygon.Add(p2);
                    polyLoop.Polygon.Add(p3);
                    cfsFaces.Add(ifcFace);
                }
            }
            catch (Exception e)
            {
                Utils.WriteToLog($"OnBrepCreated exception: {e.ToString()}");
            }
            AddMaterials(mesh);
        }

        /// <summary>
        /// Only the first material is used. Unlike the IFC4 version, it sets no style name and no
        /// transparency, only the diffuse colour.
        /// </summary>
        void AddMaterials(MeshData mesh)
        {
            foreach (var md in mesh.materials)
            {
                var rgb = model.Instances.New<IfcColourRgb>(c =>
                {
                    c.Red = (Double)md.diffuse_color.x;
                    c.Green = (Double)md.diffuse_color.y;
                    c.Blue = (Double)md.diffuse_color.z;
                });

                var shStyle = model.Instances.New<IfcSurfaceStyleShading>(m =>
                {
                    m.SurfaceColour = rgb;
                });

                var surStyle = model.Instances.New<IfcSurfaceStyle>();
                surStyle.Styles.Add(shStyle);

                var assMat = model.Instances.New<IfcPresentationStyleAssignment>();
                assMat.Styles.Add(surStyle);

                var styleItem = model.Instances.New<IfcStyledItem>();
                styleItem.Item = m_brep;
                styleItem.Styles.Add(assMat);

                m_mats.Add(shStyle);
                break;
            }
        }
    }
}
