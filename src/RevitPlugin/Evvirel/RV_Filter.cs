/*
 * Resolves a marker's selected authoring-tool ids to Revit elements in the host document or its
 * loaded links, then builds view filters in a 3D view that isolate, highlight or make transparent
 * those elements and their categories. Every filter it creates carries an "Evvirel" name prefix,
 * so RemoveEvvirelFilters can clear the filters before new ones are applied; reapplying without
 * clearing reuses names that must be unique. The constructor fills the element list once, and the
 * apply methods read it together with the stored document. The static PFE helpers re-evaluate a
 * filter element's rules by hand for elements from a document other than DocStack.GetCurrent(),
 * matching worksets and system types across documents by name.
 */
namespace Evvirel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;

    using amazon.lib;
    using vim;
    using Color = Autodesk.Revit.DB.Color;

    /// <summary>
    /// Holds the resolved elements and the document whose transactions and filter elements every
    /// apply method uses; build one instance per marker.
    /// </summary>
    class RV_Filter
    {
        /// <summary>
        /// Elements resolved from the marker in the constructor, each from the host or from the
        /// first linked document that contains its id. ApplyIsolate and ApplyFiltersForEachElement
        /// walk this list in order, and that order sets the numbering in filter names and the
        /// red/green colouring.
        /// </summary>
        List<Element> map_elements;
        /// <summary>
        /// Document passed to the constructor; transactions and new ParameterFilterElements are
        /// created here, while collectors read from the view's own document.
        /// </summary>
        Document doc;
        /// <summary>
        /// The marker is resolved at construction, so a later change to the marker is not seen
        /// unless a new instance is created.
        /// </summary>
        public RV_Filter(vim.SMarker marker, Autodesk.Revit.DB.Document _doc)
        {
            doc = _doc;
            map_elements = SelemtedMarkerToElements(marker, doc);
        }


        #region Filters        

        /// <summary>
        /// Returns the given document followed by the documents of its link instances; only link
        /// instances whose document is loaded contribute one.
        /// </summary>
        private static List<Document> GetListLinkedDocuments(Document _doc)
        {
            FilteredElementCollector collection = new FilteredElementCollector(_doc);
            collection.OfCategory(BuiltInCategory.OST_RvtLinks);
            List<Document> docs = new List<Document>();
            // The host goes in first, so an id lookup that walks this list in order prefers a host
            // element over a linked one with the same id.
            docs.Add(_doc);
            foreach (Element e in collection)
            {
                RevitLinkInstance linkInstance = e as RevitLinkInstance;
                if (linkInstance != null)
                {
                    // GetLinkDocument yields null for a link that is not loaded, and such links
                    // are skipped.
                    Document linkedDoc = linkInstance.GetLinkDocument();
                    if (linkedDoc != null)
                    {
                        docs.Add(linkedDoc);
                    }
                }
            }
            return docs;
        }

        /// <summary>
        /// Removes every view filter, and deletes every filter element, whose name starts with
        /// "Evvirel". The add-in marks all its own filters with that prefix. No transaction is
        /// opened when there is nothing to remove.
        /// </summary>
        public void RemoveEvvirelFilters(View3D view)
        {
            try
            {
                List<ElementId> removeFilters = new List<ElementId>();
                List<ElementId> remove_pfe = new List<ElementId>();
                // Collects the filters applied to this view whose element name has the prefix;
                // these are only detached from the view.
                foreach (ElementId id in view.GetFilters())
                {
                    if (view.Document.GetElement(id).Name.StartsWith("Evvirel"))
                    {
                        removeFilters.Add(id);
                    }
                }
                FilteredElementCollector collection = new FilteredElementCollector(view.Document);
                // Scans the whole document, so filter elements with the prefix are deleted even if
                // they were never applied to this view.
                foreach (Element pfe in collection.OfClass(typeof(ParameterFilterElement)).ToElements())
                {
                    if (pfe.Name.StartsWith("Evvirel"))
                    {
                        remove_pfe.Add(pfe.Id);
                    }
                }
                // Both lists empty means nothing carries the prefix, and no transaction is started
                // or committed.
                if (removeFilters.Count > 0 || remove_pfe.Count > 0)
                {
                    using (var trans = new Transaction(doc, "Remove Evvirel Filters"))
                    {                       
                         trans.Start();
                        // Filters are detached from the view before their elements are deleted
                        // within the same transaction.
                        foreach (ElementId id in removeFilters)
                        {
                            view.RemoveFilter(id);
                        }
                        if (remove_pfe.Count > 0)
                        {
                            view.Document.Delete(remove_pfe);
                        }
                        trans.Commit();
                    }
                }
               
            }
            catch (Exception ex)
            {
                // Any failure, including one inside the transaction, is only logged; the using
                // block disposes the transaction without a commit, so none of the removals stay.
                Log.Write("Exception occurred during removing evvirel filters {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Maps each selection's authoring_tool_id to an element. Example: "4521" becomes ElementId
        /// 4521 and is looked up in the host first, then in each loaded link; the first document
        /// that has it supplies the element and the search stops. Ids that are not integers, or
        /// that no document holds, are left out without error.
        /// </summary>
        public static List<Element> SelemtedMarkerToElements(vim.SMarker marker, Autodesk.Revit.DB.Document doc)
        {
            List<Element> elements = new List<Element>();
            try
            {
                List<Document> docs = GetListLinkedDocuments(doc);

                // A null or empty selection list returns an empty element list, and the apply
                // methods then have no elements to loop over.
                if (marker.selections != null && marker.selections.Count > 0)
                {
                    foreach (SMarker.Selection selected_elements in marker.selections)
                    {
                        int elem_id = 0;
                        // TryParse rejects non-numeric or out-of-range ids, and those selections
                        // are skipped rather than raising.
                        if (int.TryParse(selected_elements.authoring_tool_id, out elem_id))
                        {
                            Autodesk.Revit.DB.ElementId id = new Autodesk.Revit.DB.ElementId(elem_id);
                            foreach (Document in_doc in docs)
                            {
                                var element = in_doc.GetElement(id);

                                if (element != null)
                                {
                                    elements.Add(element);
                                    // Stops at the first document holding the id, so one selection
                                    // yields at most one element.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception the elements found before it are still returned.
                Log.Write("Exception occurred in Filters during creating list of elements elements {0}", ex.ToString());
            }
            return elements;
        }

        /// <summary>
        /// Hides everything except the chosen elements. Each element gets a hidden filter on its
        /// own category whose rules match every other element of that category; without rules the
        /// filter is not hidden and the category stays visible. A final hidden
        /// filter then covers every category not used by a chosen element. All of this runs in one
        /// transaction.
        /// </summary>
        public void ApplyIsolate(View3D view)
        {
            try
            {
                // ParameterFilterElement names must be unique in the document, so any Evvirel
                // filters from an earlier run have to be removed first; a name clash throws, the
                // outer catch logs it, and the uncommitted transaction rolls back every filter
                // created here.
                using (var trans = new Transaction(doc, "Apply Isolate filter"))
                {

                    trans.Start();
                    // Starts with every filterable category across host and links; each chosen
                    // element's category is removed from this list so that only categories without
                    // a chosen element reach the final filter.
                    List<ElementId> doc_cats = GetListVisibleCategories(GetListLinkedDocuments(view.Document));
                    int count = 0;
                    Parameter param = null;
                    foreach (Element element in map_elements)
                    {
                        // The running count makes each filter name unique even when several chosen
                        // elements share a category.
                        count++;
                        List<FilterRule> rules = new List<FilterRule>();
                        List<ElementId> categories = new List<ElementId> { element.Category.Id };
                        ParameterFilterElement filter = ParameterFilterElement.Create(doc, string.Format("Evvirel_{0}_Isolate_Filter {1}", element.Category.Name, count), categories);
                        switch (element.Category.Name)
                        {
                            case "Walls":
                                // The wall type's function is stored as its integer enum value, so
                                // the equals rule compares whole numbers.
                                int function = (int)((Wall)element).WallType.Function;
                                // A wall without a length parameter uses 0 as the length to
                                // compare against.
                                double length = element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH) == null
                                    ? 0
                                    : element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble();

                                rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.FUNCTION_PARAM), function));
                                // The not-equals rule with tolerance 0.1 matches walls whose
                                // length differs by more than 0.1 internal length units. Example:
                                // for a chosen wall of length 12.0, a same-function wall of 12.05
                                // is not matched and stays visible, while one of 12.5 is matched
                                // and hidden.
                                rules.Add(ParameterFilterRuleFactory.CreateNotEqualsRule(new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH), length, .1));
                                // The rules are ANDed and so catch only walls of the same function;
                                // walls of another function are caught by a second hidden filter.
                                ParameterFilterElement other_function = ParameterFilterElement.Create(doc, string.Format("Evvirel_{0}_Isolate_Filter {1} Function", element.Category.Name, count), categories);
                                other_function.SetRules(new List<FilterRule> { ParameterFilterRuleFactory.CreateNotEqualsRule(new ElementId(BuiltInParameter.FUNCTION_PARAM), function) });
                                // This filter is hidden as soon as it is created, independent of
                                // the main filter's try block below.
                                view.SetFilterVisibility(other_function.Id, false);
                                break;
                            case "Floors":
                                param = element.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                                // A floor without a thickness parameter leaves the rule list
                                // empty, so its filter is not hidden and all floors stay visible.
                                if (param == null)
                                {
                                    break;
                                }
                                rules.Add(ParameterFilterRuleFactory.CreateNotEqualsRule(new ElementId(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM), param.AsDouble(), .1));
                                break;
                            case "Ducts":
                                // Ducts use the same pattern as floors: hide ducts whose size
                                // differs from the chosen one by more than 0.1, and add no rule
                                // when the parameter is missing.
                                param = element.get_Parameter(BuiltInParameter.RBS_SIZE);
                                if (param == null)
                                {
                                    break;
                                }
                                rules.Add(ParameterFilterRuleFactory.CreateNotEqualsRule(new ElementId(BuiltInParameter.RBS_SIZE), param.AsDouble(), .1));
                                break;
                            case "Duct Insulations":
                                // Insulation is compared by length, again with tolerance 0.1 and
                                // no rule when length is missing.
                                param = element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                                if (param == null)
                                {
                                    break;
                                }
                                rules.Add(ParameterFilterRuleFactory.CreateNotEqualsRule(new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH), param.AsDouble(), .1));
                                break;
                            case "Ceilings":
                                // Ceilings are compared by computed volume with tolerance 0.1.
                                param = element.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
                                if (param == null)
                                {
                                    break;
                                }
                                rules.Add(ParameterFilterRuleFactory.CreateNotEqualsRule(new ElementId(BuiltInParameter.HOST_VOLUME_COMPUTED), param.AsDouble(), .1));
                                break;
                            case "Doors":
                            case "Electrical Fixtures":
                            case "Lighting Devices":
                            case "Lighting Fixtures":
                            case "Pipes":
                            case "Pipe Fittings":
                                // These categories are told apart only by the Mark value; the
                                // final false argument makes the comparison ignore case, so a
                                // chosen mark "D1" does not hide an element marked "d1".
                                param = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                if (param != null)
                                {
                                    rules.Add(ParameterFilterRuleFactory.CreateNotEqualsRule(new ElementId(BuiltInParameter.ALL_MODEL_MARK), param.AsString(), false));
                                }
                                break;
                            // A filter with no rules matches every element of its category, so
                            // it is not hidden and the whole category stays visible.
                            default:
                                break;
                        }
                        try
                        {
                            // The category is taken out of the final filter's list before
                            // SetRules, so it stays out even if setting the rules throws.
                            doc_cats.Remove(element.Category.Id);
                            // An empty rule list is still set, leaving a filter that matches every
                            // element of its category.
                            filter.SetRules(rules);
                            if (rules.Count > 0)
                            {
                                // Hiding only a filter that has rules keeps an empty filter from
                                // hiding the whole category, the chosen element included.
                                view.SetFilterVisibility(filter.Id, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure for one element is logged and the loop moves on; the
                            // filter already created for it stays in the document without being
                            // hidden.
                            Log.Write("Exception occurred in Apply Filter for Element: \"{0}\", exception: {1}", element.Name, ex.ToString());
                        }
                    }
                    // This filter has no rules, so it matches every element of the remaining
                    // categories and hiding it removes them from the view.
                    ParameterFilterElement pel = ParameterFilterElement.Create(this.doc, "Evvirel Isolate all categories", doc_cats);
                    view.SetFilterVisibility(pel.Id, false);
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred in Filters during Apply Isolate {0}", ex.ToString());
            }
        }

        public void ApplyTransparencyFilter(View3D view)
        {
            try
            {
                using (var trans = new Transaction(doc, "Apply Transparency Filter"))
                {
                    trans.Start();
                    // Same category list as ApplyIsolate: every category across host and loaded
                    // links that allows bound parameters and can take subcategories.
                    List<ElementId> doc_cats = GetListVisibleCategories(GetListLinkedDocuments(view.Document));
                    if (doc_cats.Count == 0)
                    {
                        // Used only when the category scan found nothing, for instance when it
                        // failed and logged its exception.
                        doc_cats = new List<ElementId> { new ElementId(BuiltInCategory.OST_Walls),
                                                            new ElementId(BuiltInCategory.OST_Floors),
                                                            new ElementId(BuiltInCategory.OST_Roofs),
                                                            new ElementId(BuiltInCategory.OST_Ceilings)};
                    }
                    // Shading with edges is applied only when the view allows its display style to
                    // change; otherwise the current style stays.
                    if (view.CanModifyDisplayStyle())
                    {
                        view.DisplayStyle = DisplayStyle.ShadingWithEdges;                       
                    }
                    // A filter with no rules matches every element in all the collected
                    // categories, not only walls and roofs. The fixed name means a second call
                    // throws until RemoveEvvirelFilters has deleted the first filter.
                    ParameterFilterElement pel = ParameterFilterElement.Create(this.doc, "Evvirel Transparency for Walls and Roofs", doc_cats);
                    OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                    // Surface transparency is a percentage from 0 to 100, so 10 makes surfaces
                    // slightly see-through.
                    ogs.SetSurfaceTransparency(10);
                    view.SetFilterOverrides(pel.Id, ogs);
                    // The filter is left visible; only its graphic override applies.
                    view.SetFilterVisibility(pel.Id, true);
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred in Filters during Apply transparency {0}", ex.ToString());
            }
        }

        public void ApplyFiltersForEachElement(View3D view)
        {
            try
            {
                // As in ApplyIsolate, filter names must not already exist, so Evvirel filters from
                // an earlier run need removing first; a clash or other failure is logged by the
                // outer catch and nothing is committed.
                using (var trans = new Transaction(doc, "Apply Evvirel Filters"))
                {
                    
                    trans.Start();
                    FilteredElementCollector collect = new FilteredElementCollector(doc);
                    collect.OfClass(typeof(FillPatternElement));
                    // The pattern is picked by its name containing "Solid fill"; if no fill
                    // pattern matches, First throws, the outer catch logs it, and the transaction
                    // is rolled back.
                    ElementId solidFillPattern = collect.Cast<FillPatternElement>().First(x => x.GetFillPattern().Name.Contains("Solid fill")).Id;
                    // Decides between red and green; it only changes when exactly two elements are
                    // chosen.
                    bool first = true;
                    int count = 0;
                    Parameter param = null;
                    foreach (Element element in map_elements)
                    {
                        count++;
                        List<FilterRule> rules = new List<FilterRule>();
                        List<ElementId> categories = new List<ElementId> { element.Category.Id };
                        // Each chosen element gets its own filter in its own category; the count
                        // suffix keeps names unique within one run.
                        ParameterFilterElement filter = ParameterFilterElement.Create(doc, string.Format("Evvirel_{0}_Filter {1}", element.Category.Name, count), Enumerable.ToList(categories));
                        switch (element.Category.Name)
                        {
                            case "Walls":
                                int function = (int)((Wall)element).WallType.Function;
                                double length = element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH) == null
                                    ? 0
                                    : element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble();                                    
                                // Equals rules here are the inverse of ApplyIsolate's: they select
                                // walls of the same function whose length is within 0.1 of the
                                // chosen wall.
                                rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.FUNCTION_PARAM), function));
                                // Example: a chosen wall of length 12.0 matches walls from 11.9 to
                                // 12.1 of the same function, and those walls receive the colour
                                // override.
                                rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH), length, .1));                                
                                break;
                            case "Floors":
                                param = element.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                                if (param == null)
                                {
                                    break;
                                }
                                rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM), param.AsDouble(), .1));
                                break;
                            case "Ducts":                                
                                param = element.get_Parameter(BuiltInParameter.RBS_SIZE);
                                if (param == null)
                                {
                                    break;
                                }
                                rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.RBS_SIZE), param.AsDouble(), .1));
                                break;
                            case "Duct Insulations":
                                param = element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                                if (param == null)
                                {
                                    break;
                                }
                                rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH), param.AsDouble(), .1));
                                break;
                            case "Ceilings":
                                param = element.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
                                if (param == null)
                                {
                                    break;
                                }
                                rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.HOST_VOLUME_COMPUTED), param.AsDouble(), .1));
                                break;
                            case "Duct Fittings":
                                // Duct fittings get up to two rules, Mark and computed area, and
                                // an element must meet every rule in the list to be matched.
                                param = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                if (param != null)
                                {
                                    rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.ALL_MODEL_MARK), param.AsString(), false));
                                }
                                param = element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                                // When the area parameter is missing, a Mark rule already added is
                                // kept, so the filter matches on Mark alone.
                                if (param == null)
                                {
                                    break;
                                }
                                rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.HOST_AREA_COMPUTED), param.AsDouble(), .1));
                                break;
                            case "Doors":
                            case "Electrical Fixtures":
                            case "Lighting Devices":
                            case "Lighting Fixtures":
                            case "Pipes":
                            case "Pipe Fittings":
                                param = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                if (param != null)
                                {
                                    rules.Add(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.ALL_MODEL_MARK), param.AsString(), false));
                                }
                                break;
                            // Other categories leave the rule list empty, and their filter colours
                            // every element in the category.
                            default:
                                break;
                        }
                        try
                        {
                            // Rules are set before the overrides, so a SetRules failure skips the
                            // override for this element.
                            filter.SetRules(rules);
                            OverrideGraphicSettings ogs = new OverrideGraphicSettings(); 
                            // Red marks the first element; green is used only for the second
                            // element of a two-element selection.
                            if (first)
                            {
                                ogs.SetProjectionFillColor(new Color(255, 0, 0));
                                ogs.SetProjectionLineColor(new Color(255, 0, 0));
                            }
                            else
                            {
                                ogs.SetProjectionFillColor(new Color(0, 255, 0));
                                ogs.SetProjectionLineColor(new Color(0, 255, 0));
                            }                            
                            // The solid pattern makes the projection fill colour cover whole
                            // surfaces.
                            ogs.SetProjectionFillPatternId(solidFillPattern);
                            view.SetFilterOverrides(filter.Id, ogs);
                            view.SetFilterVisibility(filter.Id, true);
                            // Example: with two elements the first filter is red and the second
                            // green; with one or three elements `first` never flips and every
                            // filter is red.
                            if (map_elements.Count == 2)
                            {
                                first = !first;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure for one element is logged and the loop continues; the
                            // filter it created stays in the document without overrides.
                            Log.Write("Exception occurred in Apply Filter for Element: \"{0}\", exception: {1}", element.Name, ex.ToString());
                        }
                    }
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred in Apply Filters For EachElement {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Collects, across the given documents, the ids of categories that allow bound parameters
        /// and can take subcategories; categories shared by host and links appear once.
        /// </summary>
        private List<ElementId> GetListVisibleCategories(List<Document> docs)
        {
            HashSet<ElementId> result_categories = new HashSet<ElementId>();
            try
            {
                foreach (Document _doc in docs)
                {
                    CategoryNameMap cats = _doc.Settings.Categories;
                    foreach (Category cat in cats)
                    {
                        // Both conditions must hold; a category failing either one is never added
                        // to a filter by the callers.
                        if (cat.AllowsBoundParameters && cat.CanAddSubcategory)
                        {
                            if (!result_categories.Contains(cat.Id))
                            {
                                result_categories.Add(cat.Id);
                            }                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred in Getting list of categories {0}", ex.ToString());
            }
            // On an exception the categories gathered before it are still returned; the set does
            // not keep the order in which categories were found.
            return result_categories.ToList();
        }


        #endregion
        #region PFE

        /// <summary>
        /// Returns ids of non-type elements in doc that pass the filter element's rules. When doc
        /// has the same path as DocStack.GetCurrent(), the native ElementParameterFilter does the
        /// work; for any other document each rule is evaluated by hand through the Apply helpers,
        /// which can resolve parameters by name and map worksets and system types across documents.
        /// </summary>
        public static List<ElementId> GetFiltredElementIds(Document doc, ElementParameterFilter filter, ParameterFilterElement pe)
        {
            List<ElementId> result = new List<ElementId>();
            try
            {
                ICollection<ElementId> categories = pe.GetCategories();
                // A filter element with categories searches each category in turn and appends its
                // results; one without categories searches every non-type element in the document.
                if (categories.Count > 0)
                {
                    foreach (ElementId cat_id in categories)
                    {
                        FilteredElementCollector collector_of_doc = new FilteredElementCollector(doc).OfCategoryId(cat_id).WhereElementIsNotElementType();
                        // Documents are compared by PathName, not by reference.
                        if (DocStack.GetCurrent().PathName == doc.PathName)
                        {
                            collector_of_doc.WherePasses(filter);
                            result.AddRange(collector_of_doc.ToElementIds());
                        }
                        else
                        {
                            IList<Element> elements_in_doc = collector_of_doc.ToElements();
                            // Each rule narrows the list left by the previous one, so an element
                            // has to pass every string or value rule; rules of any other kind are
                            // not applied in this loop.
                            foreach (FilterRule rule in pe.GetRules())
                            {
                                if (rule is FilterStringRule)
                                {
                                    elements_in_doc = ApplyStringRuleToCollection(elements_in_doc, rule as FilterStringRule, new List<ElementId> { rule.GetRuleParameter() });
                                }
                                else
                                {
                                    if (rule is FilterValueRule)
                                    {
                                        elements_in_doc = ApplyValueRuleToCollection(elements_in_doc, rule as FilterValueRule, new List<ElementId> { rule.GetRuleParameter() });
                                    }
                                }
                            }
                            foreach (Element elem in elements_in_doc)
                            {
                                result.Add(elem.Id);
                            }
                        }

                    }
                }
                else
                {
                    // This branch evaluates only string rules by hand; value rules in a
                    // category-less filter are not applied to non-current documents.
                    FilteredElementCollector collector_all_cat = new FilteredElementCollector(doc).WhereElementIsNotElementType();
                    if (DocStack.GetCurrent().PathName == doc.PathName)
                    {
                        collector_all_cat.WherePasses(filter);
                        result.AddRange(collector_all_cat.ToElementIds());
                    }
                    else
                    {
                        IList<Element> elements_in_doc = collector_all_cat.ToElements();
                        foreach (FilterRule rule in pe.GetRules())
                        {
                            if (rule is FilterStringRule)
                            {
                                elements_in_doc = ApplyStringRuleToCollection(elements_in_doc, rule as FilterStringRule, new List<ElementId> { rule.GetRuleParameter() });
                            }
                        }
                        foreach (Element elem in elements_in_doc)
                        {
                            result.Add(elem.Id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the ids found so far are returned and the exception is logged.
                Log.Write("Exception occurred in GetFiltredElementIds {0}", ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Keeps the elements whose parameter value passes the string rule, compared without regard
        /// to case. Elements that lack the parameter, or whose value stays null after the fallbacks
        /// below, are dropped.
        /// </summary>
        public static IList<Element> ApplyStringRuleToCollection(IList<Element> elements, FilterStringRule str_rule, IList<ElementId> filter_params)
        {
            IList<Element> find_elements = new List<Element>();
            FilterStringRuleEvaluator evaluator = str_rule.GetEvaluator();
            foreach (Element elem in elements)
            {
                Element find_elem = null;
                foreach (ElementId param_id in filter_params)
                {
                    IList<Autodesk.Revit.DB.Parameter> param = new List<Autodesk.Revit.DB.Parameter>();
                    // A parameter id that resolves to an element in the current document is looked
                    // up on elem by that element's name, which also covers elements from linked
                    // documents; an id that resolves to nothing is treated as a built-in
                    // parameter.
                    Element param_el = DocStack.GetCurrent().GetElement(param_id);
                    if (param_el == null)
                    {
                        if (elem.get_Parameter((BuiltInParameter)param_id.IntegerValue) != null)
                        {
                            param.Add(elem.get_Parameter((BuiltInParameter)param_id.IntegerValue));
                        }
                    }
                    else
                    {
                        param = elem.GetParameters(param_el.Name);
                    }
                    if (param != null && param.Count > 0)
                    {
                        find_elem = elem;
                        // Only the first parameter found under the name is used.
                        string param_value = param[0].AsString();
                        // For an ElementId parameter the referenced element's Name is compared,
                        // looked up in the element's own document; if that element does not exist
                        // the value stays null and the element is dropped.
                        if (param_value == null && param[0].StorageType == StorageType.ElementId)
                        {
                            if (elem.Document.GetElement(param[0].AsElementId()) != null)
                            {
                                param_value = elem.Document.GetElement(param[0].AsElementId()).Name;
                            }
                        }
                        else
                        if (param_value == null && param[0].Definition.Name == "Family Name")
                        {
                            // For the family-name parameter the value is read from the element's
                            // type, since the instance value was null.
                            Element type = elem.Document.GetElement(elem.GetTypeId());
                            if (type != null)
                            {
                                Autodesk.Revit.DB.Parameter p = type.get_Parameter((BuiltInParameter)param_id.IntegerValue);
                                if (p != null)
                                {
                                    param_value = p.AsString();
                                }
                            }
                        }
                        else
                        if (param_value == null && param[0].Definition.Name == "Type Name")
                        {
                            // Same fallback for the type-name parameter: read it from the
                            // element's type.
                            Element type = elem.Document.GetElement(elem.GetTypeId());
                            if (type != null)
                            {
                                Autodesk.Revit.DB.Parameter p = type.get_Parameter((BuiltInParameter)param_id.IntegerValue);
                                if (p != null)
                                {
                                    param_value = p.AsString();
                                }
                            }
                        }
                        // One failing parameter rejects the element and stops checking the
                        // remaining parameter ids.
                        if (param_value == null || !evaluator.Evaluate(param_value, str_rule.RuleString, false))
                        {
                            find_elem = null;
                            break;
                        }
                    }
                }
                if (find_elem != null)
                {
                    find_elements.Add(find_elem);
                }
            }

            return find_elements;
        }

        public static IList<Element> ApplyElementParameterFilter(FilteredElementCollector fe_collection, ElementParameterFilter epf)
        {
            return new List<Element>();
        }

        /// <summary>
        /// Collects elements whose integer, double or element-id parameter passes the rule, then
        /// also appends every element for which the rule's own ElementPasses returns true. Within
        /// each branch an element is appended once per parameter id that passes.
        /// </summary>
        public static IList<Element> ApplyValueRuleToCollection(IList<Element> elements, FilterValueRule vl_rule, IList<ElementId> filter_params)
        {
            IList<Element> find_elements = new List<Element>();
            if (vl_rule is FilterIntegerRule)
            {
                FilterIntegerRule int_rule = vl_rule as FilterIntegerRule;
                FilterNumericRuleEvaluator evaluator = int_rule.GetEvaluator();
                foreach (Element elem in elements)
                {
                    IList<Autodesk.Revit.DB.Parameter> param = new List<Autodesk.Revit.DB.Parameter>();
                    foreach (ElementId param_id in filter_params)
                    {
                        Element param_el = DocStack.GetCurrent().GetElement(param_id);

                        if (param_el == null)
                        {
                            if (elem.get_Parameter((BuiltInParameter)param_id.IntegerValue) != null)
                            {
                                param.Add(elem.get_Parameter((BuiltInParameter)param_id.IntegerValue));
                            }
                        }
                        else
                        {
                            param = elem.GetParameters(param_el.Name);
                        }

                        // The integer branch only evaluates parameters stored as integers; other
                        // storage types are skipped without being added.
                        if (param != null && param.Count > 0 && param[0].StorageType == StorageType.Integer)
                        {
                            int param_value = param[0].AsInteger();
                            // Workset ids differ between documents, so a linked element's workset
                            // id is first mapped to the current document's workset of the same
                            // name.
                            if (param[0].Definition.Name == "Workset")
                            {
                                param_value = GetMappedWorkset(elem, param_value);
                            }
                            if (evaluator.Evaluate(param_value, int_rule.RuleValue))
                            {
                                find_elements.Add(elem);
                            }
                        }

                    }
                }
            }
            if (vl_rule is FilterDoubleRule)
            {
                FilterDoubleRule dbl_rule = vl_rule as FilterDoubleRule;
                FilterNumericRuleEvaluator evaluator = dbl_rule.GetEvaluator();
                foreach (Element elem in elements)
                {
                    IList<Autodesk.Revit.DB.Parameter> param = new List<Autodesk.Revit.DB.Parameter>();
                    foreach (ElementId param_id in filter_params)
                    {
                        Element param_el = DocStack.GetCurrent().GetElement(param_id);
                        if (param_el == null)
                        {
                            if (elem.get_Parameter((BuiltInParameter)param_id.IntegerValue) != null)
                            {
                                param.Add(elem.get_Parameter((BuiltInParameter)param_id.IntegerValue));
                            }
                        }
                        else
                        {
                            param = elem.GetParameters(param_el.Name);
                        }

                        if (param != null && param.Count > 0 && param[0].StorageType == StorageType.Double)
                        {
                            double param_value = param[0].AsDouble();

                            // Doubles are compared with a tolerance of 0.0001, so a value of
                            // 2.00005 passes an equals rule for 2.0.
                            if (evaluator.Evaluate(param_value, dbl_rule.RuleValue, 0.0001))
                            {
                                find_elements.Add(elem);
                            }
                        }

                    }
                }
            }
            if (vl_rule is FilterElementIdRule)
            {
                FilterElementIdRule elem_rule = vl_rule as FilterElementIdRule;
                FilterNumericRuleEvaluator evaluator = elem_rule.GetEvaluator();
                foreach (Element elem in elements)
                {
                    IList<Autodesk.Revit.DB.Parameter> param = new List<Autodesk.Revit.DB.Parameter>();
                    foreach (ElementId param_id in filter_params)
                    {
                        Element param_el = DocStack.GetCurrent().GetElement(param_id);
                        if (param_el == null)
                        {
                            if (elem.get_Parameter((BuiltInParameter)param_id.IntegerValue) != null)
                            {
                                param.Add(elem.get_Parameter((BuiltInParameter)param_id.IntegerValue));
                            }
                        }
                        else
                        {
                            param = elem.GetParameters(param_el.Name);
                        }
                        if (param != null && param.Count > 0)
                        {
                            ElementId param_id_value = param[0].AsElementId();
                            // For an element from another document, its system type is matched by
                            // name against the rule's element in the current document, because the
                            // raw ids of the two documents differ.
                            if (param[0].Definition.Name == "System Type" && elem.Document != DocStack.GetCurrent())
                            {
                                Element _elem = elem.Document.GetElement(param_id_value);
                                Element rvt_system_type = DocStack.GetCurrent().GetElement(new ElementId(elem_rule.RuleValue.IntegerValue));
                                if (_elem != null && rvt_system_type != null && _elem.Name == rvt_system_type.Name)
                                {
                                    find_elements.Add(elem);
                                }
                            }
                            else
                                if (evaluator.Evaluate(param_id_value.IntegerValue, elem_rule.RuleValue.IntegerValue))
                            {
                                find_elements.Add(elem);
                            }
                        }

                    }
                }
            }

            /*****DEFAULT FILTER RULE*****/
            foreach (Element el in elements)
            {
                // Runs for every rule type, after the typed branches above, using Revit's own
                // evaluation of the rule on each element.
                if (vl_rule.ElementPasses(el))
                {
                    find_elements.Add(el);
                }
            }
            return find_elements;
        }

        /// <summary>
        /// Maps a workset id from an element's own document to the id of the current document's
        /// user workset with the same name, ignoring case. Elements in the current document,
        /// invalid ids, unknown worksets and names with no match return wId unchanged.
        /// </summary>
        private static int GetMappedWorkset(Element e, int wId)
        {
            if (e.Document != DocStack.GetCurrent())
            {
                WorksetTable rvtWT = e.Document.GetWorksetTable();
                WorksetId linkedWSId = new WorksetId(wId);
                if (WorksetId.InvalidWorksetId != linkedWSId)
                {
                    Workset wLinked = rvtWT.GetWorkset(linkedWSId);
                    if (wLinked != null)
                    {
                        FilteredWorksetCollector fWSCol = new FilteredWorksetCollector(DocStack.GetCurrent());
                        fWSCol.OfKind(WorksetKind.UserWorkset);
                        // Example: a linked workset named "Shell" maps to the current document's
                        // user workset "SHELL"; the first one found with that name is used.
                        Workset w = fWSCol.FirstOrDefault(ws => ws.Name.ToLower() == wLinked.Name.ToLower());
                        if (w != null)
                        {
                            return w.Id.IntegerValue;
                        }
                    }
                }
            }
            return wId;
        }
        #endregion
    }
}
