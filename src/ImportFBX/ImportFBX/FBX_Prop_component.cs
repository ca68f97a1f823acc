/*
 * Makes a property component holding a node's name plus its category and family names when
 * present. All strings go into the string store of the loader's global scene, so that scene must
 * exist first. The guid is computed after every property has been added.
 */
using FbxWrapper;

using amazon;
using amazon.lib;

using vbr = ralveto.Utils;

namespace ImportFBX {
public class FBX_Prop_component : vim.Vimexp2.vProp_Component {

	/// <summary>
	/// FBX_Prop_component constructor
	/// </summary>
	/// <param name="name">Name of Node</param>
	public FBX_Prop_component(string name) {
		AddProperty(vim.Constants.Name, name, null);
		CalculateGuid();
	}

	public FBX_Prop_component(SceneNode node) {
		AddProperty(vim.Constants.Name, node.Name, null);
		if(!string.IsNullOrEmpty(node.CategoryName))
			AddProperty(vim.Constants.CategoryName, node.CategoryName, null);
		if(!string.IsNullOrEmpty(node.FamilyName))
			AddProperty(vim.Constants.FamilyName, node.FamilyName, null);
		CalculateGuid();
	}

	/// <summary>
	/// Every property is stored through the string store of vizFBX_Loader.m_scene.
	/// </summary>
	void AddProperty(string s_name, string s_value, string s_group) {
		base.AddProperty(vizFBX_Loader.m_scene.m_StringsStore, s_name, s_value, s_group);
	}
}
}//end namespace ImportFBX
