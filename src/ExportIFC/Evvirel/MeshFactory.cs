/*
 * Builds IFC4 triangulated face sets from exported mesh data inside an IfcStore. MeshFactory wraps
 * each build in its own transaction: it constructs a TriangulatedFaceSet, which adds an empty
 * IfcTriangulatedFaceSet to the store, then calls Generate. Generate fills in coordinates, then
 * 1-based triangle indices, then at most one surface style. Coordinates are scaled and their axes
 * remapped as (x, −z, y).
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using Xbim.Ifc4.GeometricModelResource;
using vimexp;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using vimed;
using Xbim.Ifc;
using Xbim.Ifc2x3.GeometricModelResource;
using Xbim.Ifc2x3.TopologyResource;

namespace Evvirel
{
    internal class MeshFactory
    {
        IfcStore model { get; set; }
        double scale { get; set; }

        public MeshFactory(IfcStore _model, double _scale)
        {
            model = _model;
            scale = _scale;
        }

        /// <summary>
        /// Returns null if starting the transaction, creating the set or Generate throws; the
        /// transaction is then disposed uncommitted.
        /// </summary>
        public TriangulatedFaceSet CreateTriangulatedFaceSet(MeshData mesh)
        {
            TriangulatedFaceSet tMesh = null;

            try
            {
                using (var txn = model.BeginTransaction("Create TriangulatedFaceSet"))
                {
                    // The constructor already creates an entity in the store, so it has to run
                    // inside the open transaction, before Generate.
                    tMesh = new TriangulatedFaceSet(model, scale);
                    tMesh.Generate(mesh);

                    txn.Commit();
                }
            }
            catch(Exception e)
            {
                Log.Write("CreateTriangulatedFaceSet Exception {0}", e.Message);
                tMesh = null;
            }

            return tMesh;
        }
    }

    internal class TriangulatedFaceSet
    {
        IfcStore model;
        /// <summary>
        /// m_mats collects the shading style made for this mesh; it has at most one entry because
        /// AddMaterials stops after the first material.
        /// </summary>
        public IfcTriangulatedFaceSet m_tMesh;
        public List<IIfcSurfaceStyleShading> m_mats;
        double scale;

        public TriangulatedFaceSet(IfcStore _model, double _scale)
        {
            model = _model;
            m_tMesh = _model.Instances.New<IfcTriangulatedFaceSet>();
            m_mats = new List<IIfcSurfaceStyleShading>();
            scale = _scale;
        }

        public void Generate(MeshData mesh)
        {
            // Closed is set first; all three steps then write into the same m_tMesh.
            m_tMesh.Closed = true;
            AddPositions(mesh);
            AddIndexes(mesh);
            AddMaterials(mesh);
        }

        void AddPositions(MeshData mesh)
        {
            var lst3d = model.Instances.New<IfcCartesianPointList3D>();

            // Integer division ignores a trailing partial triple. Source (x, y, z) becomes (x·s,
            // −z·s, y·s): with scale 0.001, (1000, 2000, 3000) gives (1, −3, 2).
            for (int i = 0; i < mesh.pMesh.Positions.Length / 3; i++)
            {
                var lst = lst3d.CoordList.GetAt(i);
                lst.Add((IfcLengthMeasure)(mesh.pMesh.Positions.ElementAt(i * 3) * scale));
                lst.Add((IfcLengthMeasure)(-mesh.pMesh.Positions.ElementAt(i * 3 + 2) * scale));
                lst.Add((IfcLengthMeasure)(mesh.pMesh.Positions.ElementAt(i * 3 + 1) * scale));
            }

            m_tMesh.Coordinates = lst3d;
        }

        void AddIndexes(MeshData mesh)
        {
            for (int i = 0; i < mesh.pMesh.Faces.Length; i++)
            {
                var lst = m_tMesh.CoordIndex.GetAt(i);
                var ut = mesh.pMesh.Faces[i];
                // IFC coordinate indices are 1-based, so source index 0 is written as 1. Only the
                // first three indexes of each face are used.
                lst.Add((IfcPositiveInteger)(ut.Indexes[0] + 1));
                lst.Add((IfcPositiveInteger)(ut.Indexes[1] + 1));
                lst.Add((IfcPositiveInteger)(ut.Indexes[2] + 1));
            }
        }

        /// <summary>
        /// The break means only the first material becomes a style chain (colour, shading, surface
        /// style, assignment, and a styled item bound to m_tMesh). An empty list leaves the mesh
        /// unstyled and m_mats empty.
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
                    // The material's transparency is copied unchanged, like the three colour
                    // components above.
                    m.Transparency = (Double)md.transparency;
                });

                var surStyle = model.Instances.New<IfcSurfaceStyle>();
                surStyle.Name = md.name;
                surStyle.Styles.Add(shStyle);

                var assMat = model.Instances.New<IfcPresentationStyleAssignment>();
                assMat.Styles.Add(surStyle);

                var styleItem = model.Instances.New<IfcStyledItem>();
                styleItem.Item = m_tMesh;
                styleItem.Styles.Add(assMat);

                m_mats.Add(shStyle);
                break;
            }
        }
    }
}
