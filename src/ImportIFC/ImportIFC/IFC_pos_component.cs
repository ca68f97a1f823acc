/*
 * Creates a position component with a fresh random Id, the given property id, zero position,
 * identity rotation and unit scale. It can then hook itself under a parent position so the
 * parent's Childs list holds it. Callers fill in model and tool ids afterwards.
 */
using vimexp;
using vim.Vimexp2;

namespace ImportIFC
{
	public class IFC_pos_component : vPos_component
	{
		#region //Constants & Statics

		public static readonly object balanceLock = new object();
		public bool isValid = true;

		#endregion

		#region //Construction

		public IFC_pos_component(IFC_pos_component parent, Guid prop_id)
		{
			Id = Guid.NewGuid();
			data.prop_id = prop_id;

			data.position = new Vector3d {x = 0, y = 0, z = 0};
			data.rotationD = new Matrix3x3d {m00 = 1, m01 = 0, m02 = 0, m10 = 0, m11 = 1, m12 = 0, m20 = 0, m21 = 0, m22 = 1};
			data.scale = Vector3.ONE;

			if (data.rotationD.m00 == 0 && data.rotationD.m01 == 0 && data.rotationD.m02 == 0
			    && data.rotationD.m10 == 0 && data.rotationD.m11 == 0 && data.rotationD.m12 == 0
			    && data.rotationD.m20 == 0 && data.rotationD.m21 == 0 && data.rotationD.m22 == 0)
			{
				data.rotationD = Matrix3x3d.CreateIdentity();
			}

			SetParent(parent);
		}

		#endregion

		#region //Public methods

		/// <summary>
		/// Sets Parent and appends this component to the parent's Childs, creating that list if
		/// needed. A null parent only sets Parent. Passing the current parent again does nothing,
		/// so no duplicate entry is added.
		/// </summary>
		public void SetParent(IFC_pos_component parent)
		{
			if (Parent == parent)
				return;

			Parent = parent;
			if (parent != null)
			{
				if (parent.Childs == null)
					parent.Childs = new System.Collections.Generic.List<vPos_component>();
				parent.Childs.Add(this);
			}
		}

		#endregion
	}
}
