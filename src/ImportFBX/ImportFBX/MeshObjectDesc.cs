/*
 * Describes a scene object as a mesh id plus component ids, adding the linker and property ids
 * only when they are not empty.
 */
using System;
using System.Linq;
using System.Text;

using FbxWrapper;

using vbr = ralveto.Utils;

namespace ImportFBX {
public class MeshObjectDesc : vim.Vimexp2.vMeshObjDesc {



	public MeshObjectDesc(	vimexp.Guid _meshId,
							vimexp.Guid matLinkerId,
							vimexp.Guid propId)
	{
		data.mesh_id = _meshId;
		if(matLinkerId != vimexp.Guid.Empty)
			data.components.Add(matLinkerId);
		if(propId != vimexp.Guid.Empty)
			data.components.Add(propId);
		CalculateId();
	}

	/// <summary>
	/// Hashes the component ids, in order, followed by the mesh id. The hash goes into the first 4
	/// bytes, lowest byte first, and the remaining 12 bytes stay zero. The same ids in a different
	/// order give a different Id.
	/// </summary>
	void CalculateId() {
		var str = new StringBuilder();
		foreach(var cmpId in data.components) {
			str.Append(cmpId);
		}
		str.Append(data.mesh_id);
		var hs = str.ToString().GetHashCode();
		var bfg = new byte[16];
		for(var i = 0; i < 4; ++i) {
			bfg[i] = (byte)hs;
			hs >>= 8;
		}
		Id = new vimexp.Guid(bfg);
	}

}
}
