/*
 * Turns Revit transforms and location points into position components for the exported scene. Each
 * constructor links the new component to a parent position and fills the inherited data with
 * position, rotation and unit scale. Revit's (X, Y, Z) is written as (X, Z, -Y), both in the
 * translation and in the basis vectors. The Transform constructor also keeps its transform, so
 * UpdatedByAnalyticTransform can rebuild the placement from it later.
 */
using System.Collections.Generic;
using vim;
using vim.Vimexp2;
using vimexp;
using Vector3d = vimexp.Vector3d;
using Vector3 = vimexp.Vector3;
using Autodesk.Revit.DB;
using static ralveto.Utils;
using Autodesk.Revit.DB.Structure;



namespace Evvirel
{
    public class MeshData
    {
        public MeshComponent mesh;
        public List<MaterialLinker> matLinkers;
        internal PropComponent props;
    }

    public class PositionComponent : vPos_component
    {        
        /// <summary>
        /// Only the Transform constructor sets this field. UpdatedByAnalyticTransform multiplies by
        /// it, so it must be called on instances built that way.
        /// </summary>
        public Transform trans;
        public MeshData meshData = new MeshData();

        public PositionComponent(Transform t, PositionComponent parent, string info)
        {
            trans = t;
            SetParent(parent);
            // Axis swap example: a Revit origin of (1, 2, 3) is stored as (1, 3, -2).
            data.position = new Vector3d
            {
                x = t.Origin.X,
                y = t.Origin.Z,
                z = -t.Origin.Y,
            };
            // The columns come from BasisX, BasisZ and -BasisY, and each column's components are
            // reordered the same way as the position, so rotation and translation share one frame.
            data.rotationD = new Matrix3x3d
            {
                m00 = t.BasisX.X,
                m01 = t.BasisZ.X,
                m02 = -t.BasisY.X,
                m10 = t.BasisX.Z,
                m11 = t.BasisZ.Z,
                m12 = -t.BasisY.Z,
                m20 = -t.BasisX.Y,
                m21 = -t.BasisZ.Y,
                m22 = t.BasisY.Y,
            };
            data.scale = Vector3.ONE;
        }

        /// <summary>
        /// A version of pposition for beam/columns using analytic transform
        /// </summary>
        /// <param name="t"></param>
        public void UpdatedByAnalyticTransform(Transform t)
        {
            // Combines the stored transform with the analytic one before converting it. Scale and
            // the stored trans field are left unchanged.
            t = trans * t;
                       
            data.position = new Vector3d
            {
                x = t.Origin.X,
                y = t.Origin.Z,
                z = -t.Origin.Y,
            };
            data.rotationD = new Matrix3x3d
            {
                m00 = t.BasisX.X,
                m01 = t.BasisZ.X,
                m02 = -t.BasisY.X,
                m10 = t.BasisX.Z,
                m11 = t.BasisZ.Z,
                m12 = -t.BasisY.Z,
                m20 = -t.BasisX.Y,
                m21 = -t.BasisZ.Y,
                m22 = t.BasisY.Y,
            };
        }

        public PositionComponent(LocationPoint location, PositionComponent parent)
        {
            SetParent(parent);
            data.position = new Vector3d
            {
                x = location.Point.X,
                y = location.Point.Z,
                z = -location.Point.Y,
            };
            data.rotationD = Matrix3x3d.CreateIdentity();

            data.scale = Vector3.ONE;
        }
    }
}
