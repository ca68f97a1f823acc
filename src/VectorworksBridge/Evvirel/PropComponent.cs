/*
 * Creates property components whose properties go into the current scene's string store, computing
 * the guid only after every property has been added.
 */
using System;
using System.Collections.Generic;
using vimexp;
using vim.Vimexp2;

namespace Evvirel
{
    internal class PropComponent : vProp_Component
    {
        public PropComponent()
        {
            this.AddProperty(vimexpProject.m_current_scene.m_StringsStore, "name", "test");
            this.CalculateGuid();
        }

        public PropComponent(System.Collections.Generic.Dictionary<string, string> props)
        {
            if (props != null)
                foreach (var item in props)
                {
                    // A key "Cat>Name" gives category Cat and name Name. A key with no '>' gets a
                    // null category. With two or more '>', as in "A>B>C", the category is null and
                    // the name is A.
                    var names = item.Key.Split('>');
                    string category = (names.Length == 2 ? names[0] : null);
                    string name = (names.Length == 2 ? names[1] : names[0]);
                    this.AddProperty(vimexpProject.m_current_scene.m_StringsStore, name, item.Value, category);
                }
            this.CalculateGuid();
        }
    }
}
