/*
 * Exports an AutoCAD point cloud as placeholder point meshes that refer to the source file by part
 * index. When point-cloud export is enabled and the file type is supported, the constructor
 * captures the entity, its definition, the extents center and the point count, and registers a
 * default material and linker in the current scene. CreateMesh repeats that check, adds a root
 * prop and a position carrying the cloud's rotation and location, then adds one mesh, prop,
 * position and mesh object for each part of 64,000 points. Each mesh holds only three dummy
 * points; sourceFile and partIndex identify the real data.
 */
using System;
using vimexp;
using vim;

using amazon.lib;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    class RPointCloud
    {
        private PointCloudEx m_pc;
        private PointCloudDefEx m_def;
        private Point3d m_center;
        private UInt64 m_numPoints;
        private MaterialDesc m_mat;
        MaterialLinker mat_linker;
        /// <summary>
        /// Computed even when export is off; in that case the other fields stay unset, which is why
        /// CreateMesh checks both flags again.
        /// </summary>
        private bool isSupportedType;

        public RPointCloud(PointCloudEx pce, PointCloudDefEx entdef)
        {
            isSupportedType = ralveto.Utils.PointCloud.IsPointCloudExt(pce.ActiveFileName);

            if (vimexpProject.m_current_scene.m_ExportArg.export_params.point_cloud && isSupportedType)
            {
                m_pc = pce;
                m_def = entdef;
                // Midpoint of the native extents on each axis, e.g. X from -2 to 6 gives 2.
                m_center = new Point3d((m_pc.NativeExtents.MaxPoint.X + m_pc.NativeExtents.MinPoint.X) * 0.5,
                                       (m_pc.NativeExtents.MaxPoint.Y + m_pc.NativeExtents.MinPoint.Y) * 0.5,
                                       (m_pc.NativeExtents.MaxPoint.Z + m_pc.NativeExtents.MinPoint.Z) * 0.5);
                m_numPoints = (UInt64)m_def.totalPointsCount;

                m_mat = new MaterialDesc();
                vimexpProject.m_current_scene.Add(m_mat);
                mat_linker = new MaterialLinker();
                // The linker lists the material's Id, so the material has to be created first and
                // keep that Id afterwards.
                mat_linker.data.materials.Add(m_mat.Id);
                vimexpProject.m_current_scene.Add(mat_linker);
            }
        }

        public void CreateMesh()
        {
            try
            {
                if (vimexpProject.m_current_scene.m_ExportArg.export_params.point_cloud && isSupportedType)
                {
                    // An empty cloud adds nothing to the scene, not even the root prop.
                    if (m_numPoints == 0)
                    {
                        return;
                    }

                    UInt64 num_points_prepared = 0;
                    int part_index = 0;

                    // Converts from AutoCAD's Z-up frame as (x, y, z) to (x, z, -y), e.g. center
                    // (1, 2, 3) becomes (1, 3, -2).
                    vimexp.Vector3d mesh_center = new vimexp.Vector3d(m_center.X, m_center.Z, -m_center.Y);
                    Component_position root_component_position;

                    // root prop component
                    PropComponent root_component_prop = new PropComponent(m_pc.ActiveFileName);
                    vimexpProject.m_current_scene.Add(root_component_prop);

                    // root component transform
                    double ang = m_pc.Rotation;
                    Autodesk.AutoCAD.Geometry.Vector3d dir = Autodesk.AutoCAD.Geometry.Vector3d.ZAxis;
                    Point3d p = new Point3d();
                    Matrix3d matrix = Matrix3d.Rotation(ang, dir, p);
                    // Rotation about Z through the origin comes first, then the displacement, so
                    // the cloud turns in place and is then moved to its Location.
                    matrix = Matrix3d.Displacement(m_pc.Location.GetAsVector()) * matrix;

                    root_component_position = new Component_position(matrix, null);

                    vimexpProject.m_current_scene.Add(root_component_position);

                    // Only the center is scaled here, e.g. scale 2 turns (1, 3, -2) into (2, 6,
                    // -4); the root transform carries no scale.
                    mesh_center = new vimexp.Vector3d
                    {
                        x = mesh_center.x * m_pc.Scale,
                        y = mesh_center.y * m_pc.Scale,
                        z = mesh_center.z * m_pc.Scale
                    };

                    // One part per started block of 64,000 points: 150,000 points give parts 0, 1
                    // and 2, and the loop stops when the counter reaches 192,000.
                    while (num_points_prepared < m_numPoints)
                    {
                        // create point cloud mesh
                        Component_Mesh mesh_component = createPointMesh(m_pc.ActiveFileName, part_index, vimexp.MeshDesc.PointCloudSource.REVIT);

                        PropComponent prop_component = new PropComponent("Object" + part_index, "Point Clouds", root_component_prop);
                        vimexpProject.m_current_scene.Add(prop_component);
                        
                        // create component related to the point cloud mesh
                        Component_position position_component = new Component_position(mesh_center, 1.0d, root_component_position);
                        // The position links to its prop and, after the mesh object is built, to
                        // that object's Id.
                        position_component.data_prop_id = prop_component.Id;
                        position_component.data_authoring_tool_id = prop_component.authoring_tool_id;

                        // The mesh object binds the mesh, the shared material linker and the prop.
                        MeshObjectDesc mo = new vimexp.MeshObjectDesc(mesh_component.Id, mat_linker.Id, prop_component.Id);
                        position_component.data_model_id = mo.Id;

                        // add mesh to scene
                        vimexpProject.m_current_scene.Add(mesh_component);
                        // add bind mesh&component
                        vimexpProject.m_current_scene.Add(mo);
                        vimexpProject.m_current_scene.Add(position_component);
                        // change component boundboxes
                        vimexpProject.m_current_scene.AddBBoxPoint(mesh_component, position_component);

                        num_points_prepared += 64000;
                        part_index++;
                    }

                    // The scene total is assigned rather than added to.
                    vimexpProject.m_current_scene.stats.points = m_numPoints;
                }
            }
            catch(System.Exception ex)
            {
                // The exception is logged and not rethrown; parts already added stay in the scene.
                Log.Write("Exception occured: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Builds a POINTS mesh with one face of three dummy points so it has a valid surface.
        /// first_face is the index count divided by 3, which is 0 on a new mesh. The file path and
        /// part index tell where the real points come from.
        /// </summary>
        private Component_Mesh createPointMesh(string file_path, int part_index, vimexp.MeshDesc.PointCloudSource src)
        {
            Component_Mesh mesh_component = new Component_Mesh();
            mesh_component.data.topology = MeshDesc.TopologyType.POINTS;

            SurfaceDef sdef = new SurfaceDef();

            // settings indices count
            sdef.first_face = mesh_component.Indexes.Count / 3;
            mesh_component.Indexes.Add(0);
            mesh_component.Indexes.Add(1);
            mesh_component.Indexes.Add(2);

            // dummy coords
            mesh_component.AddPoint(0d, 0d, 1d, isDummy: true);
            mesh_component.AddPoint(0d, 0d, 2d, isDummy: true);
            mesh_component.AddPoint(0d, 0d, 3d, isDummy: true);

            sdef.face_count = 1;
            mesh_component.data.surfaces.Add(sdef);

            // real data
            mesh_component.data.sourceFile = file_path;
            mesh_component.data.partIndex = part_index;
            mesh_component.data.pointCloudSource = src;
            mesh_component.CalculateGuid(0);
            return mesh_component;
        }
    }
}
