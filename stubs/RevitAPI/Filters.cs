// Stand-in for the Revit host's element queries and view filters (Autodesk.Revit.DB): FilteredElementCollector
// walks the in-memory model; parameter rules compare element parameter values. Written from the plug-in's
// calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element e);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly ElementId category;
        public ElementCategoryFilter(BuiltInCategory category) { this.category = new ElementId(category); }
        public ElementCategoryFilter(ElementId category) { this.category = category; }
        public override bool PassesFilter(Element e) => e.Category != null && e.Category.Id == category;
    }

    public class ElementParameterFilter : ElementFilter
    {
        readonly IList<FilterRule> rules;
        public ElementParameterFilter(IList<FilterRule> rules) { this.rules = rules; }
        public ElementParameterFilter(FilterRule rule) { rules = new List<FilterRule> { rule }; }
        public override bool PassesFilter(Element e) => rules.All(r => r.ElementPasses(e));
    }

    /// <summary>A query over the elements of a document (or of one view), narrowed step by step.</summary>
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        /// <summary>
        /// Holds every element of the document until a filter narrows it. Revit throws when a
        /// collector with no filter applied is iterated or read, but this stub returns the whole
        /// document.
        /// </summary>
        IEnumerable<Element> items;

        public FilteredElementCollector(Document doc)
        {
            items = doc.AllElements;
        }

        /// <summary>The elements visible in a view: model elements not hidden in it, and the view's own elements.</summary>
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            var view = doc.GetElement(viewId) as View;
            items = doc.AllElements.Where(e => !(e is ElementType) && !(e is View) && e.Category != null
                && (!e.ViewSpecific || e.OwnerViewId == viewId)
                && (view == null || !view.HiddenElements.Contains(e.Id.IntegerValue))
                && (e.WorksetId == null || doc.WorksetTable.GetWorkset(e.WorksetId)?.IsOpen != false));
        }

        public FilteredElementCollector(Document doc, ICollection<ElementId> ids)
        {
            var set = new HashSet<ElementId>(ids);
            items = doc.AllElements.Where(e => set.Contains(e.Id));
        }

        FilteredElementCollector Narrow(Func<Element, bool> f) { items = items.Where(f).ToList(); return this; }

        public FilteredElementCollector OfCategory(BuiltInCategory category) => Narrow(e => e.Category != null && e.Category.Id.IntegerValue == (int)category);
        public FilteredElementCollector OfCategoryId(ElementId category) => Narrow(e => e.Category != null && e.Category.Id == category);
        public FilteredElementCollector OfClass(Type type) => Narrow(e => type.IsInstanceOfType(e));
        public FilteredElementCollector WhereElementIsNotElementType() => Narrow(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsElementType() => Narrow(e => e is ElementType);
        public FilteredElementCollector WhereElementIsViewIndependent() => Narrow(e => !e.ViewSpecific);
        public FilteredElementCollector OwnedByView(ElementId viewId) => Narrow(e => e.OwnerViewId == viewId);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Narrow(filter.PassesFilter);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) => Narrow(e => !ids.Contains(e.Id));

        public IList<Element> ToElements() => items.ToList();
        public ICollection<ElementId> ToElementIds() => items.Select(e => e.Id).ToList();
        public Element FirstElement() => items.FirstOrDefault();
        public ElementId FirstElementId() => items.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => items.Count();

        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        /// <summary>
        /// Does nothing in this stub. In Revit, Dispose releases the collector's native object.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class FilterRule
    {
        internal ElementId parameter;
        internal Parameter Find(Element e) => e.Parameters.FirstOrDefault(p => p.Id == parameter);
        public ElementId GetRuleParameter() => parameter;
        public abstract bool ElementPasses(Element e);
    }

    public class FilterInverseRule : FilterRule
    {
        readonly FilterRule inner;
        public FilterInverseRule(FilterRule inner) { this.inner = inner; parameter = inner.parameter; }
        public FilterRule GetInnerRule() => inner;
        public override bool ElementPasses(Element e) => !inner.ElementPasses(e);
    }

    public abstract class FilterValueRule : FilterRule { }

    public abstract class FilterRuleEvaluator { }

    public class FilterStringRuleEvaluator : FilterRuleEvaluator
    {
        readonly bool equals;
        internal FilterStringRuleEvaluator(bool equals) { this.equals = equals; }
        public bool Evaluate(string lhs, string rhs, bool caseSensitive) =>
            string.Equals(lhs, rhs, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) == equals;
    }

    public class FilterNumericRuleEvaluator : FilterRuleEvaluator
    {
        readonly bool equals;
        internal FilterNumericRuleEvaluator(bool equals) { this.equals = equals; }
        public bool Evaluate(int lhs, int rhs) => (lhs == rhs) == equals;
        public bool Evaluate(double lhs, double rhs, double epsilon) => (Math.Abs(lhs - rhs) <= epsilon) == equals;
    }

    public class FilterStringRule : FilterRule
    {
        readonly FilterStringRuleEvaluator evaluator;
        readonly bool caseSensitive;
        internal FilterStringRule(ElementId p, FilterStringRuleEvaluator ev, string value, bool caseSensitive) { parameter = p; evaluator = ev; RuleString = value; this.caseSensitive = caseSensitive; }
        public string RuleString { get; }
        public FilterStringRuleEvaluator GetEvaluator() => evaluator;
        public override bool ElementPasses(Element e) { var p = Find(e); return p != null && evaluator.Evaluate(p.AsString(), RuleString, caseSensitive); }
    }

    public class FilterIntegerRule : FilterValueRule
    {
        readonly FilterNumericRuleEvaluator evaluator;
        internal FilterIntegerRule(ElementId p, FilterNumericRuleEvaluator ev, int value) { parameter = p; evaluator = ev; RuleValue = value; }
        public int RuleValue { get; }
        public FilterNumericRuleEvaluator GetEvaluator() => evaluator;
        public override bool ElementPasses(Element e) { var p = Find(e); return p != null && evaluator.Evaluate(p.AsInteger(), RuleValue); }
    }

    public class FilterDoubleRule : FilterValueRule
    {
        readonly FilterNumericRuleEvaluator evaluator;
        readonly double epsilon;
        internal FilterDoubleRule(ElementId p, FilterNumericRuleEvaluator ev, double value, double epsilon) { parameter = p; evaluator = ev; RuleValue = value; this.epsilon = epsilon; }
        public double RuleValue { get; }
        public double Epsilon => epsilon;
        public FilterNumericRuleEvaluator GetEvaluator() => evaluator;
        public override bool ElementPasses(Element e) { var p = Find(e); return p != null && evaluator.Evaluate(p.AsDouble(), RuleValue, epsilon); }
    }

    public class FilterElementIdRule : FilterValueRule
    {
        readonly FilterNumericRuleEvaluator evaluator;
        internal FilterElementIdRule(ElementId p, FilterNumericRuleEvaluator ev, ElementId value) { parameter = p; evaluator = ev; RuleValue = value; }
        public ElementId RuleValue { get; }
        public FilterNumericRuleEvaluator GetEvaluator() => evaluator;
        public override bool ElementPasses(Element e) { var p = Find(e); return p != null && evaluator.Evaluate(p.AsElementId().IntegerValue, RuleValue.IntegerValue); }
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId p, string value, bool caseSensitive) => new FilterStringRule(p, new FilterStringRuleEvaluator(true), value, caseSensitive);
        public static FilterRule CreateEqualsRule(ElementId p, int value) => new FilterIntegerRule(p, new FilterNumericRuleEvaluator(true), value);
        public static FilterRule CreateEqualsRule(ElementId p, double value, double epsilon) => new FilterDoubleRule(p, new FilterNumericRuleEvaluator(true), value, epsilon);
        public static FilterRule CreateEqualsRule(ElementId p, ElementId value) => new FilterElementIdRule(p, new FilterNumericRuleEvaluator(true), value);
        public static FilterRule CreateNotEqualsRule(ElementId p, string value, bool caseSensitive) => new FilterStringRule(p, new FilterStringRuleEvaluator(false), value, caseSensitive);
        public static FilterRule CreateNotEqualsRule(ElementId p, int value) => new FilterIntegerRule(p, new FilterNumericRuleEvaluator(false), value);
        public static FilterRule CreateNotEqualsRule(ElementId p, double value, double epsilon) => new FilterDoubleRule(p, new FilterNumericRuleEvaluator(false), value, epsilon);
        public static FilterRule CreateNotEqualsRule(ElementId p, ElementId value) => new FilterElementIdRule(p, new FilterNumericRuleEvaluator(false), value);
    }

    /// <summary>A view filter: categories and parameter rules (made inside a transaction).</summary>
    public class ParameterFilterElement : Element
    {
        ICollection<ElementId> categories = new List<ElementId>();
        IList<FilterRule> rules = new List<FilterRule>();

        public static ParameterFilterElement Create(Document doc, string name, ICollection<ElementId> categories)
        {
            if (!doc.transactionOpen)
                throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
            // Unlike Revit, where Create throws ArgumentException for a name that another filter
            // already uses, this stub accepts any name, duplicates included.
            return doc.Add(new ParameterFilterElement { Name = name, categories = new List<ElementId>(categories) });
        }

        public static ParameterFilterElement Create(Document doc, string name, ICollection<ElementId> categories, IList<FilterRule> rules)
        {
            var f = Create(doc, name, categories);
            f.SetRules(rules);
            return f;
        }

        public ICollection<ElementId> GetCategories() => new List<ElementId>(categories);
        public void SetCategories(ICollection<ElementId> c) => categories = new List<ElementId>(c);
        public IList<FilterRule> GetRules() => new List<FilterRule>(rules);
        public void SetRules(IList<FilterRule> r) => rules = new List<FilterRule>(r);
        public IList<ElementId> GetRuleParameters() => rules.Select(r => r.parameter).Distinct().ToList();
    }
}
