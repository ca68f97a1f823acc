using System;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;

using vim;
using vimexp;
using SurfaceDef = vimexp.SurfaceDef;

using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

using amazon;

namespace Evvirel
{
    /// <summary>
    /// Exports one point cloud as a chain of mesh parts that refer to its source file by part
    /// index.
    /// </summary>
    class RPointCloud
    {
        private PointCloudEx m_pc;
        private PointCloudDefEx m_def;
        private Point3d m_center;
        private ulong m_numPoints;

        private MaterialDesc m_mat;
        private MaterialLinker mat_linker;

        bool isSupportedType;
        /// <summary>
        /// Fields are set only when point cloud export is on and the file extension is supported.
        /// CreateMesh repeats the same check.
        /// </summary>
        public RPointCloud( PointCloudEx pce, PointCloudDefEx entdef )
        {
            isSupportedType = ralveto.Utils.PointCloud.IsPointCloudExt( pce.ActiveFileName );
            if ( vimexpProject.m_current_scene.m_ExportArg.export_params.point_cloud && isSupportedType)
            {
                m_pc = pce;
                m_def = entdef;
                // Centre of the native extents, used later as the origin of every part.
                m_center = new Point3d(
                    ( m_pc.NativeExtents.MaxPoint.X + m_pc.NativeExtents.MinPoint.X ) * 0.5,
                    ( m_pc.NativeExtents.MaxPoint.Y + m_pc.NativeExtents.MinPoint.Y ) * 0.5,
                    ( m_pc.NativeExtents.MaxPoint.Z + m_pc.NativeExtents.MinPoint.Z ) * 0.5 );
                m_numPoints = (ulong)m_def.totalPointsCount;

                m_mat = new MaterialDesc();
                vimexpProject.m_current_scene.Add( m_mat );

                mat_linker = new MaterialLinker();
                mat_linker.data.materials.Add( m_mat.Id );
                vimexpProject.m_current_scene.Add( mat_linker );
            }
        }

        public void CreateMesh()
        {
            try
            {
                if ( vimexpProject.m_current_scene.m_ExportArg.export_params.point_cloud && isSupportedType )
                {
                    if ( m_numPoints == 0 )
                        return;

                    const ulong MAX_POINTS_COUNT = 64000;
                    ulong numPoints = 0;
                    int index = 0;

                    // Converts Z-up to Y-up as (x, z, -y).
                    vimexp.Vector3d pointOrigin = new vimexp.Vector3d( m_center.X, m_center.Z, -m_center.Y );

                    PropComponent pobj = new PropComponent( m_pc.ActiveFileName, null );
                    vimexpProject.m_current_scene.Add( pobj );

                    double deg = m_pc.Rotation;
                    Vector3d zAxis = Vector3d.ZAxis;
                    Matrix3d rotation = Matrix3d.Rotation( deg, zAxis, new Point3d() );
                    // The product applies the rotation about world Z through the origin first, then
                    // the displacement to the insertion point.
                    Matrix3d placement = Matrix3d.Displacement( m_pc.Location.GetAsVector() ) * rotation;
                    Component_position postransform = new Component_position( placement, null );
                    vimexpProject.m_current_scene.Add( postransform );

                    // The origin is scaled by the cloud scale after the axis swap.
                    pointOrigin = new vimexp.Vector3d()
                    {
                        x = pointOrigin.x * m_pc.Scale,
                        y = pointOrigin.y * m_pc.Scale,
                        z = pointOrigin.z * m_pc.Scale,
                    };

                    // One part per 64000 points, rounded up: 150000 points give parts 0, 1 and 2.
                    while ( numPoints < m_numPoints )
                    {
                        Component_Mesh mesh = createPointMesh( m_pc.ActiveFileName, index, MeshDesc.PointCloudSource.Recap );

                        PropComponent pobj_part = new PropComponent( "Object" + index, "Point Clouds", pobj );
                        vimexpProject.m_current_scene.Add( pobj_part );
                        Component_position v1 = new Component_position( pointOrigin, 1d, postransform );
                        v1.data_prop_id = pobj_part.Id;
                        v1.data_authoring_tool_id = pobj_part.authoring_tool_id;

                        MeshObjectDesc m1 = new MeshObjectDesc( mesh.Id, mat_linker.Id, pobj_part.Id );
                        v1.data_model_id = m1.Id;

                        vimexpProject.m_current_scene.Add( mesh );
                        vimexpProject.m_current_scene.Add( m1 );
                        vimexpProject.m_current_scene.Add( v1 );

                        vimexpProject.m_current_scene.AddBBoxPoint( mesh, v1 );

                        numPoints += MAX_POINTS_COUNT;
                        ++index;
                    }
                    // Holds this cloud's count and replaces any earlier value.
                    vimexpProject.m_current_scene.stats.points = m_numPoints;
                }
            }
            catch ( System.Exception ex )
            {
                // Exceptions are logged and swallowed; parts already added stay in the scene.
                amazon.lib.Log.Write( "Exception occured: {0}", ex.ToString() );
            }
        }

        /// <summary>
        /// Geometry is a fixed three points with one face. The cloud data is identified by
        /// sourceFile, partIndex and pointCloudSource, which are set before CalculateGuid.
        /// </summary>
        private Component_Mesh createPointMesh( string file_path, int part_index, MeshDesc.PointCloudSource src )
        {
            Component_Mesh mesh = new Component_Mesh();
            mesh.data.topology = MeshDesc.TopologyType.Points;

            SurfaceDef surface = new SurfaceDef();
            surface.first_face = mesh.Indexes.Count / 3;
            mesh.Indexes.Add( 0 );
            mesh.Indexes.Add( 1 );
            mesh.Indexes.Add( 2 );

            mesh.AddPoint( 0, 0, 1, true );
            mesh.AddPoint( 0, 0, 2, true );
            mesh.AddPoint( 0, 0, 3, true );
            
            surface.face_count = 1;
            mesh.data.surfaces.Add( surface );
            mesh.data.sourceFile = file_path;
            mesh.data.partIndex = part_index;
            mesh.data.pointCloudSource = src;
            mesh.CalculateGuid( 0 );
            return mesh;
        }
    }
}
