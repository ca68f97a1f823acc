/*
 * Thin subclass of vMaterialLinker whose constructor only calls the base constructor.
 */
extern alias RevitAPI;
using RevitAPI::Autodesk.Revit.DB;
using vim;

namespace Evvirel
{
    public class MaterialLinker : vim.Vimexp2.vMaterialLinker
    {
        public MaterialLinker() : base() { }
    }
}
