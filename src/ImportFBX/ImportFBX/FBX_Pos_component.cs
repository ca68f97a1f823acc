/*
 * Builds position components from FBX node transforms and links them into a parent/child tree. The
 * translation and the transposed 3x3 block of the node's local or geometry matrix become the
 * position and rotation, with scale left at one. CalculateTransform derives a root transform from
 * export origin settings.
 */
using System;
using System.Collections.Generic;
using FbxWrapper;

using amazon;
using amazon.lib;

namespace ImportFBX {
public class FBX_Pos_component : vim.Vimexp2.vPos_component {

	public FBX_Pos_component(vimexp.Guid propId, FBX_Pos_component parent) {
		data.prop_id = propId;
		data.position = new vimexp.Vector3d();
		data.rotationD = vimexp.Matrix3x3d.CreateIdentity();
		data.scale = vimexp.Vector3.ONE;

		SetParent(parent);
	}
	public FBX_Pos_component(vimexp.Guid propId, SceneNode node, FBX_Pos_component parent, bool isGeometryTransform) {
		data.prop_id = propId;

		var m = isGeometryTransform ? node.GeometryTransform3D : node.Transform3D;
		data.position = new vimexp.Vector3d {x = m.m30,y = m.m31,z = m.m32};
		// Stored transposed: source column k becomes row k here.
		data.rotationD = new vimexp.Matrix3x3d {
			m00 = m.m00, m01 = m.m10, m02 = m.m20,
			m10 = m.m01, m11 = m.m11, m12 = m.m21,
			m20 = m.m02, m21 = m.m12, m22 = m.m22
		};
		// Any scale in the FBX matrix stays inside the rotation block.
		data.scale = data.scale = vimexp.Vector3.ONE;

		SetParent(parent);
	}

	/// <summary>
	/// Does nothing when the parent is unchanged; otherwise the child list on the new parent is
	/// created if needed and this component is added to it.
	/// </summary>
	public void SetParent(FBX_Pos_component parent) {
		if(this.Parent == parent) return;

		Parent = parent;

		if(parent != null) {
			if(parent.Childs == null) {
				parent.Childs = new List<vim.Vimexp2.vPos_component>();
			}
			parent.Childs.Add(this);
		}
	}


	/// <summary>
	/// Rotates about Y by the negated origin angle in radians and remaps the origin divided by
	/// scale as (-x, z, -y). For example, origin (10,20,30) with scale 2 gives (-5,15,-10).
	/// </summary>
	public static vim.Transform_d CalculateTransform(vim.ExportParams args,	double scale) {
		var o_angle_rad = -args.origin_angle * Math.PI / 180.0;
		var o_pos = args.origin_position;

		var res = vim.Transform_d.CreateIdentity();
		res.BasisX = new vim.Vector3d { x = Math.Cos(o_angle_rad),  y = 0,  z = -Math.Sin(o_angle_rad) };
		res.BasisY = new vim.Vector3d { x = 0,    y = 1,    z = 0 };
		res.BasisZ = new vim.Vector3d { x = Math.Sin(o_angle_rad),  y = 0,  z = Math.Cos(o_angle_rad) };

		res.Orig = new vim.Vector3d { x = -o_pos.x / scale,  y = o_pos.z / scale, z = -o_pos.y / scale };

		return res;
	}
}
}//end ImportFBX
