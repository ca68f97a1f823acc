/*
 * Thin subclass of vMaterialLinker; Mesh fills its material list, computes its Id and adds it to
 * the scene.
 */
using vim.Vimexp2;

namespace Evvirel
{
    class MaterialLinker : vMaterialLinker
    {
        public MaterialLinker()
        {
        }
    }
}
