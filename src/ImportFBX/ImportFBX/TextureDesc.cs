/*
 * Resolves a texture path as given, and failing that relative to the FBX file's folder. The Id
 * comes from the hash of the resolved path, or is empty when neither file exists.
 */
using System;
using System.IO;
using FbxWrapper;

namespace ImportFBX {
public class TextureDesc : vim.Vimexp2.SceneTexture {

	public TextureDesc(string _path) {
		path = null;
		if(File.Exists(_path)){
			path = _path;
		}else{
			// A rooted _path makes Path.Combine return _path unchanged.
			_path = Path.Combine(Path.GetDirectoryName(vizFBX_Loader.m_fbx_path), _path);
			if(File.Exists(_path)){
				path = _path;
			}
		}

		if(!string.IsNullOrEmpty(path)){
			Id = vimexp.Utils.IntToGUID(path.GetHashCode());
		}else{
			Id = Guid.Empty;
		}
	}
}
}//end namespace ImportFBX
