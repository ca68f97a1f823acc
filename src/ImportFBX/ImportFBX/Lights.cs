/*
 * Adds a light as an object whose mesh and material linker ids are empty, so its only components
 * are the property and the light.
 */
using System;
using System.Windows;
using FbxWrapper;

namespace ImportFBX {
internal class Lights {
	public static void AddLight(FBX_Scene scene, SceneNode node, FBX_Prop_component prop, FBX_Pos_component pos) {
		var lc = new Light_Component(node.Light, prop.Id);
		scene.Add(lc);

		var mo = new MeshObjectDesc(vimexp.Guid.Empty, vimexp.Guid.Empty, prop.Id);
		mo.data.components.Add(lc.Id);
		scene.Add(mo);

		// Adds the light's position to the scene bounds, then points the position component at the
		// new object.
		scene.AddBBoxPoint(null, pos);
		pos.data_model_id = mo.Id;
	}
}
}//end namespace ImportFBX
