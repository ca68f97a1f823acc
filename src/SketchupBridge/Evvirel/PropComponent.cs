/*
 * Creates a named prop whose Name and CategoryName both hold the given name, or "unnamed" for null
 * or empty. The name is stored in the current scene's string store, and CalculateGuid runs after
 * both properties are added.
 */
using vim.Vimexp2;
using vim;

namespace Evvirel
{
	class PropComponent : vProp_Component
	{
        public PropComponent(string name): base()
        {
            if (string.IsNullOrEmpty(name))
            {
                name = "unnamed";
            }

            base.AddProperty(vimexpProject.m_current_scene.m_StringsStore, Constants.Name, name, null);
            base.AddProperty(vimexpProject.m_current_scene.m_StringsStore, Constants.CategoryName, name, null);
            base.CalculateGuid();
        }
    }
}
