/*
 * Connects a list filter model to its data accessor. User intents raised by the model become
 * accessor changes; then the model re-reads selection or mode and OnFilterChanged is raised with
 * the model. Header clicks are passed on as OnFilterHeaderClicked without touching the data.
 */
using System;
using System.Collections.Generic;

namespace issue.filter
{
	public class ListFilterController<SPECIFIC_DATA> : IFilterController {
		IListFilter<SPECIFIC_DATA> filterModel;
		IListFilterDataAccessor dataAccessor;

		public bool IsAvailable { get { return filterModel.IsAvailable; } }
		public IFilterHeader FilterHeader { get { return filterModel.FilterHeader; } }

		public event Action<IFilter> OnFilterChanged;
		public event Action<IFilter> OnFilterHeaderClicked;

		public ListFilterController(IListFilter<SPECIFIC_DATA> model, IListFilterDataAccessor accessor)
		{
			filterModel = model;
			dataAccessor = accessor;

			filterModel.OnUserToggledSingleElement += HandleUserToggledSingleElement;
			filterModel.OnUserToggledMultipleElements += HandleUserToggledMultipleElements;
			filterModel.OnUserChangedFilterMode += HandleUserChangedFilterMode;
			filterModel.OnUserRequestedClear += HandleUserRequestedClear;
			filterModel.OnUserClickedHeader += HandleUserClickedHeader;
		}

		public virtual void ApplyPreset(IFilteringPreset preset)
		{
			var rules = preset.GetRules();
			// Resets first so a filter missing from the preset ends up cleared, then applies the
			// rule keyed by this model's rule type, if any.
			dataAccessor.Reset();
			IFilteringRule rule;
			if(rules.TryGetValue(filterModel.RuleType, out rule)) {
				dataAccessor.ApplyRule(rule);
			}
			filterModel.RefreshSelection();
			filterModel.RefreshMode();
		}

		void HandleUserToggledSingleElement(string id)
		{
			dataAccessor.Toggle(id);
			filterModel.RefreshSelection();
			DispatchFilterChanged();
		}

		void HandleUserToggledMultipleElements(IEnumerable<string> ids, bool state)
		{
			// Ids go into a HashSet, which also drops duplicates, before one MultiToggle call.
			var idHash = new HashSet<string>(ids);
			dataAccessor.MultiToggle(idHash, state);
			filterModel.RefreshSelection();
			DispatchFilterChanged();
		}

		void HandleUserRequestedClear()
		{
			dataAccessor.Clear();
			filterModel.RefreshSelection();
			DispatchFilterChanged();
		}

		void HandleUserChangedFilterMode(IssueFilterMode mode)
		{
			dataAccessor.SetFilterMode(mode);
			// Reads the mode back from the provider and updates the tumbler if a view is shown.
			filterModel.RefreshMode();
			DispatchFilterChanged();
		}

		void HandleUserClickedHeader()
		{
			if(OnFilterHeaderClicked != null) {
				OnFilterHeaderClicked(filterModel);
			}
		}

		protected void DispatchFilterChanged()
		{
			if(OnFilterChanged != null) {
				OnFilterChanged(filterModel);
			}
		}
	}
}
