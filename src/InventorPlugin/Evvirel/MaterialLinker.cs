/*
 * Concrete vMaterialLinker for this add-in; it adds no members of its own.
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
