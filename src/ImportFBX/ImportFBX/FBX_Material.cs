/*
 * Turns an FBX material wrapper into an exported scene material. A diffuse texture whose file
 * resolves to a non-empty Id sets the diffuse map and a white diffuse colour; otherwise the FBX
 * diffuse colour is used, and a texture that could not be found is logged. A bump texture that
 * resolves sets the bump map, its amount and the normal-map or height-map type. Each resolved
 * texture is added to the scene, and CalculateId runs only after every field is set.
 */
using System;
using FbxWrapper;

namespace ImportFBX {
public class FBX_Material : vim.Vimexp2.SceneMaterial {

	public FBX_Material(MaterialWrap fmat, FBX_Scene scene) {
		data.name = fmat.Name;
		data.diffuse_color = new vimexp.Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
		// Set only when a texture file is found; an unresolved texture path falls through to the
		// plain colour below.
		bool diffuseResolved = false;

		if (!string.IsNullOrEmpty(fmat.DiffuseTexture)) {
			var trez = new TextureDesc(fmat.DiffuseTexture);
			if(trez.Id != Guid.Empty) {
				data.diffuse_map_id = trez.Id;
				data.scale = new vimexp.Vector2 { x = (float)fmat.Scale.X, y = (float)fmat.Scale.Y };
				scene.Add(trez);

				data.diffuse_color = new vimexp.Vector3 { x = 1f, y = 1f, z = 1f }; // texture alredy wich color
				diffuseResolved = true;
			}
		}
		if(!diffuseResolved){
			if(!string.IsNullOrEmpty(fmat.DiffuseTexture))
				amazon.lib.Log.WriteOnce(5, "Can't find diffuse texture file: '{0}'", fmat.DiffuseTexture);
			data.diffuse_color = new vimexp.Vector3 {
								x = (float)fmat.Diffuse.X,
								y = (float)fmat.Diffuse.Y,
								z = (float)fmat.Diffuse.Z };
		}

		if (!string.IsNullOrEmpty(fmat.BumpTexture)) {
			var trez = new TextureDesc(fmat.BumpTexture);
			if(trez.Id != Guid.Empty) {
				data.bump_map_id = trez.Id;
				data.bumpamount = (float)fmat.BumpAmount;
				// Writes the same fmat.Scale value as the diffuse branch, so having both textures
				// changes nothing.
				data.scale = new vimexp.Vector2 { x = (float)fmat.Scale.X, y = (float)fmat.Scale.Y };
				scene.Add(trez);

				data.normalmap_type = fmat.isNormalMap ? vimexp.MaterialDesc.NormalMapType.NMT_NORMALMAP : vimexp.MaterialDesc.NormalMapType.NMT_HEIGHTMAP;
			}
		}


		data.transparency = (float)fmat.Transparent;
		CalculateId();
	}

	/// <summary>
	/// Used as the grey fallback material when a mesh has no materials of its own.
	/// </summary>
	public FBX_Material() {//default Material
		data.name = "Default material";
		data.diffuse_color = new vimexp.Vector3 { x = 0.7f, y = 0.7f, z = 0.7f };
		CalculateId();
	}
}
}//end namespace ImportFBX
