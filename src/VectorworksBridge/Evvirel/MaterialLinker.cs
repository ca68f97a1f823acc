/*
 * Material linker with no behaviour of its own; Mesh fills its materials list.
 */
using vimexp;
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
