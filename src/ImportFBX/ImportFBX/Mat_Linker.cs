/*
 * Empty subclass that gives the base material linker a type here; meshes fill its material list.
 */
namespace ImportFBX
{
   public class Mat_Linker : vim.Vimexp2.vMaterialLinker {
	}
}
