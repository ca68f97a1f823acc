/*
 * Builds a mesh-object descriptor that records a mesh id plus an optional material-linker id and
 * property id as components, then derives its own Id from those ids.
 */
using System;
using System.Text;
using vim.Vimexp2;
using vimexp;
using Guid = vimexp.Guid;

namespace ImportIFC
{
	public class IFC_MeshObjectDesc : vMeshObjDesc
	{
		#region //Constants & Statics

		public static readonly object balanceLock = new object();

		#endregion

		#region //Construction

		public IFC_MeshObjectDesc(Guid _meshId, Guid matLinkerId, Guid propId)
		{
			data.mesh_id = _meshId;

			if (matLinkerId != Guid.Empty)
			{
				data.components.Add(matLinkerId);
			}

			if (propId != Guid.Empty)
			{
				data.components.Add(propId);
			}

			CalculateId();
		}

		#endregion

		#region //Public methods

		private void CalculateId()
		{
			var sb = new StringBuilder();
			foreach (Guid v in data.components)
			{
				sb.Append(v);
			}
			sb.Append(data.mesh_id);
			// The Id hashes the component ids in insertion order followed by the mesh id. Equal
			// inputs give an equal Id. An id equal to Guid.Empty is never added, so it does not
			// affect the hash.
			int hash = sb.ToString().GetHashCode();

			Id = new Guid((ulong) hash, (ulong) 0);
		}

		#endregion
	}
}
