/*
 * Reads and writes a Revit view's phase and phase filter, and exports the document's list of
 * phases. GetCurrentPhaseName and GetPhaseFilterView turn a view into a phase name and a
 * PhaseFilterEnum, which SetUpPhaseSelectInMarker stores in a marker. SetPhaseForView takes such a
 * selection and applies it back to a view through GetPhaseId and SetPhaseFilter. Filters are
 * matched by lower-cased substrings of their names, and each enum value uses the same keyword in
 * both directions. Most methods swallow exceptions and fall back to empty, null or default values.
 */
using System;
using System.Linq;

using Autodesk.Revit.DB;

namespace Evvirel
{
    public class Phases
    {
        /// <summary>
        /// Reads the view's VIEW_PHASE element id and returns the name of the phase element it
        /// refers to.
        /// </summary>
        public static string GetCurrentPhaseName(Autodesk.Revit.DB.View vplan)
        {
            // The result stays empty when the view is null, its document is invalid, the phase id
            // is invalid, the phase element is missing, or an exception is caught.
            string result = "";
            try
            {
                if (vplan != null && vplan.Document!=null && vplan.Document.IsValidObject)
                {
                    Parameter param = vplan.get_Parameter(BuiltInParameter.VIEW_PHASE);

                    if (param != null)
                    {
                        ElementId id = param.AsElementId();
                        if (id != ElementId.InvalidElementId)
                        {
                            Element phaseElem = vplan.Document.GetElement(id);
                            if (phaseElem != null)
                                result = phaseElem.Name;
                        }
                    }
                    else
                    {
                        // A view without the phase parameter reports this fixed name instead of an
                        // empty string.
                        result = "New Construction";
                    }


                }
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.Write("GetCurrentPhaseName exception: {0}", ex.ToString());
            }
            return result;
        }

        public static void SetUpPhaseSelectInMarker(View3D view, Document doc, vim.SMarker marker)
        {
            //add in phase selection
            try
            {
                if (view != null)
                {
                    string phaseName = GetCurrentPhaseName(view);
                    // This replaces any earlier selection. When view is null or a call throws, the
                    // marker is left as it was.
                    marker.phase_select = new vim.SMarker.PhaseSelect
                    {
                        activeName = phaseName,
                        filter = (int) GetPhaseFilterView(view)
                    };
                }
            }
            catch (Exception ex)
            {
            }
        }

        public static void SetPhaseForView(View view, Document doc, vim.SMarker.PhaseSelect phase_select)
        {
            try
            {
                if (phase_select != null)
                {
                    // A null id means no phase has that exact name. The view's phase then stays as
                    // it is, but the filter below is still applied.
                    ElementId cpPhaseId = GetPhaseId(phase_select.activeName, doc);
                    if (cpPhaseId != null)
                    {
                        var param = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
                        if (param != null)
                        {
                            param.Set(cpPhaseId);
                        }
                    }

                    // The filter is written only when its parameter is writable; the phase and the
                    // filter are set independently of each other.
                    if (!view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).IsReadOnly)
                    {
                        SetPhaseFilter(doc, (PhaseFilterEnum) phase_select.filter, view);
                    }
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("SetPhaseForView", ex);
            }
        }

        public static Autodesk.Revit.DB.ElementId GetPhaseId(string phaseName, Autodesk.Revit.DB.Document doc)
        {
            Autodesk.Revit.DB.ElementId result = null;
            try
            {
                var phaseFilteredElementCollector =
                    new Autodesk.Revit.DB.FilteredElementCollector(doc);
                phaseFilteredElementCollector.OfClass(typeof(Phase));

                // The name match is exact and case-sensitive, and the first match in collector
                // order wins. With no match, First throws, the catch swallows the exception, and
                // null is returned.
                result = phaseFilteredElementCollector.Cast<Phase>().Where(phase=> phase.Name.Equals(phaseName)).First().Id;



            }
            catch (System.Exception ex)
            {
            }
            return result;
        }

        public static void SetPhaseFilter(Document doc, PhaseFilterEnum pn, View view)
        {
            var collector = new FilteredElementCollector(doc);
            var filters = collector.OfClass(typeof(PhaseFilter)).Cast<PhaseFilter>().ToList();

            // None clears the view's filter instead of searching for one.
            if (pn == PhaseFilterEnum.None)
            {
                view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(ElementId.InvalidElementId);
                return;
            }

            // Takes the first filter, in collector order, whose lower-cased name contains the
            // keyword for pn; if none matches, the view's filter is left unchanged. Example: pn
            // All matches a filter named "Show All".
            foreach (var filter in filters)
            {
                switch (pn)
                {
                    case PhaseFilterEnum.All:
                        if (filter.Name.ToLower().Contains("show all"))
                        {
                            view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(filter.Id);
                            return;
                        }
                        break;
                    case PhaseFilterEnum.Complete:
                        if (filter.Name.ToLower().Contains("complete"))
                        {
                            view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(filter.Id);
                            return;
                        }
                        break;
                    case PhaseFilterEnum.DemolishedAndNew:
                        if (filter.Name.ToLower().Contains("demo + new"))
                        {
                            view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(filter.Id);
                            return;
                        }
                        break;
                    case PhaseFilterEnum.New:
                        // The key for New here is "show new", the same key GetPhaseFilterView maps
                        // to New.
                        if (filter.Name.ToLower().Contains("show new"))
                        {
                            view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(filter.Id);
                            return;
                        }
                        break;
                    case PhaseFilterEnum.Previous:
                        if (filter.Name.ToLower().Contains("previous + phase"))
                        {
                            view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(filter.Id);
                            return;
                        }
                        break;
                    case PhaseFilterEnum.PreviousAndDemolished:
                        if (filter.Name.ToLower().Contains("previous + demo"))
                        {
                            view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(filter.Id);
                            return;
                        }
                        break;
                    case PhaseFilterEnum.PreviousAndNew:
                        if (filter.Name.ToLower().Contains("previous + new"))
                        {
                            view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(filter.Id);
                            return;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        public static PhaseFilterEnum GetPhaseFilterView(View view)
        {
            // Complete is also the result for a null view, an invalid document, a name that
            // matches no keyword, or a caught exception.
            var val = PhaseFilterEnum.Complete;
            try
            {
                if (view != null && view.Document != null && view.Document.IsValidObject)
                {
                    var param = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
                    ElementId value;
                    // A missing parameter and an invalid id both mean that no filter is applied.
                    if (param == null || (value = param.AsElementId())==ElementId.InvalidElementId)
                    {
                        val = PhaseFilterEnum.None;
                    }
                    else
                    {
                        // The keywords are tested in this fixed order, so a name containing
                        // several of them maps to the earliest. Example: "show previous + demo"
                        // fails the first three tests and returns PreviousAndDemolished.
                        string value1 = view.Document.GetElement(value).Name.ToLower();
                        if (value1.Contains("complete"))
                        {
                            return PhaseFilterEnum.Complete;
                        }
                        if (value1.Contains("demo + new"))
                        {
                            return PhaseFilterEnum.DemolishedAndNew;
                        }
                        if (value1.Contains("show all"))
                        {
                            return PhaseFilterEnum.All;
                        }
                        if (value1.Contains("previous + demo"))
                        {
                            return PhaseFilterEnum.PreviousAndDemolished;
                        }
                        if (value1.Contains("previous + new"))
                        {
                            return PhaseFilterEnum.PreviousAndNew;
                        }
                        if (value1.Contains("previous + phase"))
                        {
                            return PhaseFilterEnum.Previous;
                        }
                        if (value1.Contains("show new"))
                        {
                            return PhaseFilterEnum.New;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return val;
        }

        public static void ExportPhases()
        {
            // Uses the document that DocStack reports as current. Each phase becomes one entry
            // with its integer element id and name, in PhaseArray order, and the whole list is
            // added to the current scene as one component.
            PhaseArray phases = DocStack.GetCurrent().Phases;
            var list = new vim.Vimexp2.vPhases();
            foreach (Phase phase in phases)
            {
                list.m_phases.Add(new vimexp.PhaseDesc
                {
                    id = phase.Id.IntegerValue,
                    name = phase.Name
                });
            }
            DocStack.CurrentScene.Add(list);
        }
    }
}
