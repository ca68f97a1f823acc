/*
 * Builds property components from a component occurrence, a solid body or a document: key, value
 * and optional group strings stored through the current scene's string store. Occurrence and body
 * properties are linked into a parent hierarchy the same way as positions, and each constructor
 * calls CalculateGuid only after all properties are added. Attributes and property sets are read
 * inside catch blocks, so a failure is logged and drops the remaining entries without stopping
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Animation;
using amazon.lib;
using Inventor;
using vim;
using vim.Vimexp2;
using vimexp;
using Attribute = Inventor.Attribute;
using PropertySet = Inventor.PropertySet;

namespace Evvirel
{
    class Property : vProp_Component
    {
        public Property(ComponentOccurrence co, Property parent = null)
        {
            SetParent(parent);
            AddProperty(Constants.Name, co.Name);
            // Drops the leading character of the type enum name and splits camel case; for
            // example, kPartDocumentObject becomes "Part Document Object".
            string componentType = co.Type.ToString().Substring(1);
            componentType = System.Text.RegularExpressions.Regex.Replace(componentType, "([a-z])([A-Z])", "$1 $2");
            AddProperty(Constants.CategoryName, componentType);
            Document document = co.Definition.Document;
            // The definition document's property sets are added without a parent_doc, so their
            // groups keep the plain set names.
            if (document != null) AddProperySets(document.PropertySets);
            
            AddAttributes(co.AttributeSets);

            CalculateGuid();
        }

        public Property(SurfaceBody sbody, Property parent = null)
        {
            SetParent(parent);
            AddProperty("GeometryType", sbody.Name);
            AddAttributes(sbody.AttributeSets);

            CalculateGuid();
        }

        /// <summary>
        /// Only string, integer and double attributes are kept, all under the "Attributes" group;
        /// other value types are skipped.
        /// </summary>
        private void AddAttributes(AttributeSets attributes)
        {
            string group = "Attributes";
            try
            {
                foreach (AttributeSet set in attributes)
                foreach (Attribute att in set)
                {
                    switch (att.ValueType)
                    {
                        case ValueTypeEnum.kStringType:
                            AddProperty(att.Name, att.Value as string, group);
                            break;
                        case ValueTypeEnum.kIntegerType:
                            AddProperty(att.Name, ((Int32) att.Value).ToString(), group);
                            break;
                        case ValueTypeEnum.kDoubleType:
                            AddProperty(att.Name, ((double) (att.Value)).ToString(), group);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("During getting of attributes exception ocurred: {0}" , e.ToString());
            }
        }
        private void AddProperySets(PropertySets psets, string parent_doc = null)
        {
            try
            {
                foreach (PropertySet prop_set in psets)
                {
                    // The group is the set's display name, prefixed when parent_doc is given, as
                    // in "Root Document: Summary".
                    string group = parent_doc == null ? prop_set.DisplayName : string.Format("{0}: {1}", parent_doc , prop_set.DisplayName);                    
                    foreach (Inventor.Property _property in prop_set)
                    {
                        // Null values convert to an empty string and, like empty values, are not
                        // stored.
                        string val = Convert.ToString(_property.Value);
                        if (!string.IsNullOrEmpty(val))
                        AddProperty(_property.DisplayName, val, group);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("During creating Property for document exception ocurred: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Document properties have no parent, and their set groups use the "Root Document" prefix.
        /// </summary>
        public Property(Document doc)
        {
            string group = "Document";
            AddProperty("Document name", doc.DisplayName, group);
            AddProperty("File name", doc.FullFileName, group);
            AddProperySets(doc.PropertySets, "Root Document");

            CalculateGuid();
        }

        public bool AddProperty(string s_key, string s_value, string s_group=null)
        {
            return base.AddProperty( VimexpProject.m_current_scene.m_StringsStore, s_key, s_value, s_group);
        }
        public void SetParent(Property parent)
        {
            if (Parent == parent) return;

            Parent = parent;
            if (parent != null)
            {
                if(parent.Childs == null)
                    parent.Childs = new List<vProp_Component>();
                
                parent.Childs.Add(this);
            }
        }
    }
}
