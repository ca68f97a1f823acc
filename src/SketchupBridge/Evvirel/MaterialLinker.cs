/*
 * Thin subclass of vMaterialLinker with only a base-calling constructor.
 */
using vim;
using vim.Vimexp2;

namespace Evvirel
{
    class MaterialLinker : vMaterialLinker
    {
        public MaterialLinker()
            : base()
        {
        }
    }
}
