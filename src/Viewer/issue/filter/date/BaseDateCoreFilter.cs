/*
 * Filters markers by one date that each subclass extracts, checked against an optional from/to
 * rule. The rule lives in SelectedRule; as an IFilteringRule it travels as a single JSON string in
 * the id set, written by GetCurrentRule and read back by TryParseRule, both through RuleConverter.
 * MatchFilter passes the extracted date and the rule's bounds to DateCoreFilterLogic, and a null
 * rule lets every marker through.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using issue.filter.date.serialization;

namespace issue.filter.date
{
	/// <summary>
	/// Base date filter logic.
	/// </summary>
    public abstract class BaseDateCoreFilter : IRuleBasedCoreFilter, IDateFilterDataAccessor, IDateFilterDataProvider
	{
		public IDateFilterRule SelectedRule { get; private set; }

        DateCoreFilterLogic logic = new DateCoreFilterLogic();

        protected abstract DateTime? GetDateTime(Marker marker);
        
		#region IRuleBasedCoreFilter implementation

		public void ApplyRule(IFilteringRule rule)
		{
			// An empty id set and an id that fails to parse both leave SelectedRule null, which
			// means no filtering.
			if (rule == null || !rule.ids.Any())
			    SelectedRule = null;
            else
                SelectedRule = TryParseRule(rule);

			Refresh();
		}

		public void ApplyRule(IDateFilterRule rule)
		{
			SelectedRule = rule;

			Refresh();
		}

		public IFilteringRule GetCurrentRule()
		{
			if (SelectedRule == null)
				return null;

			var result = new HashSet<string>();

			var converter = new RuleConverter();
			var json = JsonConvert.SerializeObject(SelectedRule, converter);
			result.Add(json);

			// MatchFilter never reads this mode; only the JSON id matters when the rule is applied
			// back.
			return new FilteringRule(result, IssueFilterMode.OR);
		}

		public bool IsCurrentOriginalRule(IFilteringRule rule)
		{
			if (SelectedRule == null)
			{
				return rule == null || !rule.ids.Any();
			}

			var other = TryParseRule(rule);
			return SelectedRule.IsSame(other);
		}
        #endregion

        public bool IsOriginalIdsAny()
        {
            return SelectedRule != null;
        }

        public void Refresh ()
        {}

        public bool Reset ()
        {
            if (SelectedRule == null)
                return false;

            SelectedRule = null;
            return true;
        }
        
        public bool Clear()
        {
            return Reset ();
        }

        /// <summary>
        /// Reports every id as existing and none as missing; the ids are not parsed here.
        /// </summary>
        public void TestConvertIds(HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>(ids);
            missings = new HashSet<string>();
        }

        public bool MatchFilter(Marker marker)
        {
            if (SelectedRule == null)
                return true;

            return logic.MatchFilter(GetDateTime(marker), SelectedRule.FromDate?.Value, SelectedRule.ToDate?.Value);
        }

        private IDateFilterRule TryParseRule(IFilteringRule rule)
		{
            // Only the first id the set yields is read, and GetCurrentRule writes exactly one.
            // Deserialization errors return null instead of throwing.
            var json = rule?.ids?.FirstOrDefault();
			if (string.IsNullOrEmpty(json))
				return null;

			var converter = new RuleConverter();   
		
            try
            {
                return JsonConvert.DeserializeObject<IDateFilterRule>(json, converter);
            }
            catch (Exception)
            {
                return null;
            }
		}
    }
}
