/*
 * Builds a placement component with a fresh id. It is either an identity placement at the origin
 * with unit scale, or one read from a JSON matrix whose first three entries are axes and whose
 * fourth is the position, with Y and Z exchanged on the way in.
 */
using System;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    public class Position_Component : vPos_component
    {
        public Position_Component()
        {
            base.Id = vimexp.Guid.NewGuid();
            this.data.position = new Vector3d();
            this.data.rotationD = Matrix3x3d.CreateIdentity();
            this.data.scale = Vector3.ONE;
        }

        public Position_Component(LitJson.JsonData jmat, string authoring_tool_id)
        {
            base.Id = vimexp.Guid.NewGuid();
            this.data.authoring_tool_id = authoring_tool_id;
            Vector3d axisX = new Vector3d() { x = jmat[0]["X"].AsDouble(), y = jmat[0]["Y"].AsDouble(), z = jmat[0]["Z"].AsDouble() };
            Vector3d axisY = new Vector3d() { x = jmat[1]["X"].AsDouble(), y = jmat[1]["Y"].AsDouble(), z = jmat[1]["Z"].AsDouble() };
            Vector3d axisZ = new Vector3d() { x = jmat[2]["X"].AsDouble(), y = jmat[2]["Y"].AsDouble(), z = jmat[2]["Z"].AsDouble() };
            // Y and Z are swapped, so a JSON position of (1, 2, 3) is stored as (1, 3, 2).
            this.data.position = new Vector3d() { x = jmat[3]["X"].AsDouble(), y = jmat[3]["Z"].AsDouble(), z = jmat[3]["Y"].AsDouble() };
            this.data.rotationD = Matrix3x3d.CreateIdentity();
            // The rows come from the X, Z and Y axes in that order, each with its Y and Z
            // components swapped and one or two signs flipped. Identity input axes still give the
            // identity matrix; for example, row 2 becomes (-0, -0, 1).
            this.data.rotationD.m00 = axisX.x;
            this.data.rotationD.m01 = axisX.z;
            this.data.rotationD.m02 = -axisX.y;
            this.data.rotationD.m10 = axisZ.x;
            this.data.rotationD.m11 = axisZ.z;
            this.data.rotationD.m12 = -axisZ.y;
            this.data.rotationD.m20 = -axisY.x;
            this.data.rotationD.m21 = -axisY.z;
            this.data.rotationD.m22 = axisY.y;
            this.data.scale = Vector3.ONE;
        }
    }
}
