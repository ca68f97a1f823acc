/*
 * Collects the colour and transparency overrides of a 3D view and, for each exported element,
 * picks the MaterialDesc that should replace its own material. CalculateOverrides must run first.
 * It fills the static maps from the view's category overrides, from its visible filters without
 * rules (stored per category), and from its rule-based filters (stored per matched element, for
 * the host document and each loaded link). TryFindOverrides then reads the current element and
 * category ids from DocStack.CurrentScene, trying element and owning-assembly matches before
 * category matches. All state is static and shared; CalculateOverrides adds to the existing maps
 * without clearing them, except m_assemblies, which it rebuilds.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvirel
{
    public class ColorOverrides
    {
        /// <summary>
        /// Per document, maps each override material to the ids of the elements its rule-based
        /// filter matched.
        /// </summary>
        public static Dictionary<Document, Dictionary<MaterialDesc, ICollection<ElementId>>> MaterialOverrides = new Dictionary<Document, Dictionary<MaterialDesc, ICollection<ElementId>>>();
        /// <summary>
        /// Maps a category id to the material from a category override or a rule-less filter; the
        /// first entry stored for a category is kept.
        /// </summary>
        public static Dictionary<ElementId, MaterialDesc> MatCatOverrides = new Dictionary<ElementId, MaterialDesc>();
        /// <summary>
        /// Category id to a transparency value from filters that set no fill pattern, used later as
        /// a 0–100 value scaled by 0.01.
        /// </summary>
        public static Dictionary<ElementId, double> m_transparency_override = new Dictionary<ElementId, double>();
        /// <summary>
        /// Maps each assembly instance id to its member ids, so that an element can inherit a
        /// filter match made on its assembly.
        /// </summary>
        public static Dictionary<ElementId, ICollection<ElementId>> m_assemblies = new Dictionary<ElementId, ICollection<ElementId>>();
        
        static View3D m_view = null;

        /// <summary>
        /// Records a material only when the filter matches at least one element, the settings carry
        /// either a fill pattern with a valid colour or a valid projection line colour, and the
        /// resulting material has colour or transparency.
        /// </summary>
        private static void GetOverridesForDocument(ElementParameterFilter filter, Document doc, OverrideGraphicSettings gs, ParameterFilterElement pe)
        {
            Dictionary<MaterialDesc, ICollection<ElementId>> materialOverrides;
            // The per-document map is created the first time that document is seen.
            if (!MaterialOverrides.TryGetValue(doc, out materialOverrides))
            {
                materialOverrides = new Dictionary<MaterialDesc, ICollection<ElementId>>();
                MaterialOverrides.Add(doc, materialOverrides);
            }

            ICollection<ElementId> elementIds = RV_Filter.GetFiltredElementIds(doc, filter, pe);                

            if (elementIds.Count > 0)
            {
                if ((gs.ProjectionFillPatternId.IntegerValue != -1 && gs.ProjectionFillColor.IsValid) || gs.ProjectionLineColor.IsValid)
                {
                    MaterialDesc objMaterialDesc = new MaterialDesc(gs, pe.Name);
                    if (objMaterialDesc.hasSurfaceColor || objMaterialDesc.hasTransparency)
                    {
                        materialOverrides.Add(objMaterialDesc, elementIds);
                    }
                }
            }           
        }

        /// <summary>
        /// Returns without changing anything if the id is not a View3D; otherwise it fills the maps
        /// in the order category overrides, rule-less filters, then rule-based filters.
        /// </summary>
        public static void CalculateOverrides(ElementId viewId)
        {
            m_view = DocStack.GetCurrent().GetElement(viewId) as View3D;

            if (m_view == null) return;

            CreateAssembliesList();

            // Links whose document is not loaded return null and are skipped, so only available
            // documents are filtered.
            FilteredElementCollector links = new FilteredElementCollector(DocStack.GetCurrent());
            links.OfCategory(BuiltInCategory.OST_RvtLinks);

            List<Document> docs = new List<Document>();

            docs.Add(DocStack.GetCurrent());
            foreach (Element element in links)
            {
                RevitLinkInstance linkInstance = element as RevitLinkInstance;
                {
                    if (linkInstance != null)
                    {
                        Document linkDoc = linkInstance.GetLinkDocument();

                        if (linkDoc != null)
                            docs.Add(linkDoc);
                    }
                }
            }          

            // Every BuiltInCategory value is tried; get_Item can return null or throw for
            // categories absent from the document, and the empty catch lets the loop go on.
            Array values = System.Enum.GetValues(typeof(BuiltInCategory));

            Categories docCategories = DocStack.GetCurrent().Settings.Categories;
            foreach (BuiltInCategory bic in values)
            {
                try
                {
                    Category cat = docCategories.get_Item(bic);
                    if (cat != null)
                    {
                        OverrideGraphicSettings gs = m_view.GetCategoryOverrides(cat.Id);
                        if (gs != null)
                        {
                            // A fill pattern id of -1 means no pattern; a category override is
                            // kept when it has a pattern or any transparency.
                            if (gs.ProjectionFillPatternId.IntegerValue > -1 || gs.Transparency > 0)
                            {
                                if (!MatCatOverrides.ContainsKey(cat.Id))
                                {
                                    MaterialDesc m = new MaterialDesc(gs, cat.Name);
                                    MatCatOverrides.Add(cat.Id, m);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }

            // Only visible filters are collected, keyed by name, and they are processed in name
            // order. Because MatCatOverrides keeps the first entry, a category override wins over
            // any filter, and among filters the name that sorts first wins.
            Dictionary<string, ElementId> filters = new Dictionary<string, ElementId>();
            foreach (ElementId id in m_view.GetFilters())
            {
                if (m_view.GetFilterVisibility(id))
                {
                    ParameterFilterElement pfe = DocStack.GetCurrent().GetElement(id) as ParameterFilterElement;
                    
                    if (pfe != null)
                    {
                        filters.Add(pfe.Name, id);
                    }
                }
            }

            foreach (var item in filters.OrderBy(key => key.Key))
            {
                OverrideGraphicSettings gs = m_view.GetFilterOverrides(item.Value);
                ParameterFilterElement pe = DocStack.GetCurrent().GetElement(item.Value) as ParameterFilterElement;
                if (pe != null)
                {
                    ICollection<ElementId> categories = pe.GetCategories();

                    if (categories.Count > 0)
                    {
                        foreach (ElementId cat in categories)
                        {
                            // Only rule-less filters with a fill pattern become category-level
                            // materials; filters with rules are handled per element below.
                            if (!MatCatOverrides.ContainsKey(cat) && gs.ProjectionFillPatternId.IntegerValue > -1 && pe.GetRuleParameters().Count == 0)
                            {
                                MaterialDesc m = new MaterialDesc(gs, pe.Name);
                                if (m.hasSurfaceColor || m.hasTransparency)
                                {
                                    MatCatOverrides.Add(cat, m);
                                }
                            }
                            else if (!m_transparency_override.ContainsKey(cat) && gs.ProjectionFillPatternId.IntegerValue == -1)
                            {
                                //---if there's no color but there's a transparency value, store this to use in TryFindOverrides()
                                if (gs.Transparency > 0)
                                {
                                    m_transparency_override.Add(cat, gs.Transparency);
                                }
                            }
                        }
                    }

                    // Rule-based filters are applied to each collected document; any exception
                    // from building or applying the filter is ignored.
                    foreach (ElementId ruleElement in pe.GetRuleParameters())
                    {
                        try
                        {   
                            ElementParameterFilter filterByValue = new ElementParameterFilter(pe.GetRules());

                            pe.GetRules();                                                  

                            foreach (Document doc in docs)
                            {
                                GetOverridesForDocument(filterByValue, doc, gs, pe);                                
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Priority order: a single filter match with a category transparency merged in, then a
        /// single filter match, then several matches merged into one, then the category material.
        /// Returns null when nothing applies.
        /// </summary>
        public static MaterialDesc TryFindOverrides(Document doc)
        {   
            MaterialDesc objMaterialDesc = null;

            //---save the current element id and try to find his parent assembly id

            List<ElementId> ids = new List<ElementId>();
            ids.Add(DocStack.CurrentScene.m_current_elementId);

            //---check if the current element is a member of assembly
            bool BelongsToAssembly = false;
            // Only the first assembly found to contain the element is added to the ids searched.
            foreach (var a in m_assemblies)
            {
                foreach (ElementId id in a.Value)
                {
                    if (id == DocStack.CurrentScene.m_current_elementId)
                    {
                        ids.Add(a.Key);
                        BelongsToAssembly = true;
                        break;
                    }
                }

                if (BelongsToAssembly)
                {
                    break;
                }
            }

            //---try to find filter override by material for current element            
            Dictionary<MaterialDesc, ICollection<ElementId>> matOverride;
            List<MaterialDesc> matOverridesToCurrentElement = new List<MaterialDesc>();
                        
            // Collects every rule-based override whose matched ids include the element or its
            // assembly.
            if (MaterialOverrides.TryGetValue(doc, out matOverride) && matOverride.Count != 0)
            {
                foreach (var mo in matOverride)
                {
                    foreach (ElementId e in mo.Value)
                    {
                        foreach (ElementId id in ids)
                        {
                            if (id == e)
                            {
                                matOverridesToCurrentElement.Add(mo.Key);
                            }
                        }
                    }
                }
            }

            //---if the filter overrides transparency only, we have to try to find override in category overrides
            double transparency = 0;
            // A transparency-only filter on the category is merged into the single matched
            // material. The merge is made on a new MaterialDesc that keeps its colour; its id is
            // then computed from the merged data.
            if (m_transparency_override.TryGetValue(DocStack.CurrentScene.m_current_categoryId, out transparency) &&  matOverridesToCurrentElement.Count == 1)
            {
                objMaterialDesc = new MaterialDesc(new List<MaterialDesc> { matOverridesToCurrentElement[0] });
                objMaterialDesc.data.diffuse_color = matOverridesToCurrentElement[0].data.diffuse_color;

                // The 0–100 value is scaled to 0–1; 40 becomes 0.4.
                objMaterialDesc.data.transparency = 0.01f * (float)transparency;
                    
                objMaterialDesc.Id = default(vimexp.Guid);
                objMaterialDesc.CalculateId();

                return objMaterialDesc;

            }
            else if (matOverridesToCurrentElement.Count == 1)
            {
                // A single match is returned as the same shared instance that is stored in
                // MaterialOverrides.
                return matOverridesToCurrentElement[0];
            }
            else if (matOverridesToCurrentElement.Count > 1)
            {
                // Several matches are combined by the list constructor of MaterialDesc.
                return new MaterialDesc(matOverridesToCurrentElement);
            }            

            //---filters can overriding only for one category, so try to find override for code category
            if (MatCatOverrides.TryGetValue(DocStack.CurrentScene.m_current_categoryId, out objMaterialDesc))
            {
                // transparency still holds the value read by the TryGetValue above, or 0 if the
                // category had none. This writes into the shared MatCatOverrides entry, so later
                // elements of the category also get it.
                if (transparency > 0)
                {
                    objMaterialDesc.data.transparency = 0.01f * (float)transparency;
                    objMaterialDesc.CalculateId();
                }

                return objMaterialDesc;
            }

            // No override applies, so the element keeps its own material.
            return null;
        }

        /// <summary>
        /// Rebuilds the assembly map from the current document only; assemblies inside linked
        /// documents are not included.
        /// </summary>
        private static void CreateAssembliesList()
        {
            List<AssemblyInstance> assembliesInDoc = new List<AssemblyInstance>(
                        new FilteredElementCollector(DocStack.GetCurrent()).
                        OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>());

            m_assemblies = new Dictionary<ElementId, ICollection<ElementId>>();

            foreach (AssemblyInstance assemb in assembliesInDoc)
            {
                if (!m_assemblies.ContainsKey(assemb.Id))
                {
                    m_assemblies.Add(assemb.Id, assemb.GetMemberIds());
                }
            }
        }
    }


}
