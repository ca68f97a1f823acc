/*
 * Generic model behind a list-style issue filter. It keeps one element per provider data item and
 * mirrors the provider's selection and filter mode. It does not change that data itself; it raises
 * events for user intents instead. Init must run first, since it stores the provider and prefabs
 * that RefreshFromData and CreateElement use. SetView rebuilds the elements, hands them to a view
 * and wires view events, and ClearView undoes this. A controller handles the click, mode, header
 * and clear events by updating the data and then calling RefreshSelection or RefreshMode back.
 */
using System;
using Tumbler = ui6.Tumbler;
using System.Collections.Generic;
using System.Linq;
using aux;

namespace issue.filter
{
	public abstract class BaseListFilter<ELEMENT, SPECIFIC_DATA, VIEW> : IListFilter<SPECIFIC_DATA>
		where ELEMENT : BaseFilterElement<SPECIFIC_DATA, VIEW>, new() where VIEW : BaseElementView<SPECIFIC_DATA>
	{
		#region IListFilter< SPECIFIC_DATA > implementation
		readonly IssueFilterSet availableFilterSet;
		protected List<ELEMENT>	elements;
		protected ListFilterView view;
		FilterHeader filterHeader;
		IListFilterDataProvider<SPECIFIC_DATA> dataProvider;
		FilterElementPrefabs elementPrefabs;
		ELEMENT lastClickedElement;
		string lastFilterInput;
		IssueFilterMode currentFilterMode;
		ITumblerValueAccessor<IssueFilterMode> filterModeControl;

		public IssueFilterRuleType RuleType { get; private set; }
		public event Action<string> OnUserToggledSingleElement;
		public event Action<IEnumerable<string>, bool> OnUserToggledMultipleElements;
		public event Action OnUserClickedHeader;
		public event Action<IssueFilterMode> OnUserChangedFilterMode;
		public event Action OnUserRequestedClear;

		public virtual bool IsAvailable { get { return true; } }
		public bool IsShown { get { return view != null; } }
		public IFilterHeader FilterHeader { get { return filterHeader; } }

		protected BaseListFilter(IssueFilterRuleType ruleType, IssueFilterSet filterSet)
		{
			RuleType = ruleType;
			availableFilterSet = filterSet;
			lastFilterInput = string.Empty;
			filterHeader = new FilterHeader();
			elements = new List<ELEMENT>();
		}

		public void Init(IListFilterDataProvider<SPECIFIC_DATA> provider, FilterElementPrefabs prefabs)
		{
			elementPrefabs = prefabs;
			dataProvider = provider;
			filterHeader.SetViewPrefab(prefabs.filterHeaderPrefab);
			filterHeader.OnSelectClicked += HandleFilterHeaderSelectClicked;
			filterHeader.OnClearClicked += HandleClearClicked;
			// Goes through the setter, so OnUserChangedFilterMode fires if the provider's mode
			// differs from the default; FilterFactory attaches the controller only after Init.
			CurrentFilterMode = provider.filterMode;
			RefreshLocale();
		}
		public virtual void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
		{
			eventDispatcher.OnLanguageChanged += RefreshLocale;
		}
		#endregion

		#region Elements
		ELEMENT CreateElement(ListFilterData<SPECIFIC_DATA> data)
		{
			var element = new ELEMENT();
			element.Init(elementPrefabs);
			element.RefreshFromData(data);
			elements.Add(element);
			// A plain click only asks listeners to toggle this id; the element's shown state
			// changes when RefreshSelection is called back.
			element.Clicked += () =>
			{
				if(OnUserToggledSingleElement != null) {
					OnUserToggledSingleElement(element.Data.id);
					lastClickedElement = element;
					LogUsageStat();
				}
			};
			element.ShiftClicked += () =>
			{
				List<ELEMENT> changedElements;
				bool state;
				// ShiftToggle returns the elements between the anchor and this one that changed
				// and the state they take; listeners receive their ids.
				UIHelper.ShiftToggle(elements, lastClickedElement, element, out changedElements, out state);
				if(changedElements.Any() && OnUserToggledMultipleElements != null) {
					OnUserToggledMultipleElements(changedElements.ConvertAll(x => x.Data.id), state);
				}
				lastClickedElement = element;
				LogUsageStat();
			};
			return element;
		}

		public void RefreshFromData()
		{
			// Copied into a list so indices returned by CheckNewAndDeleted can address it.
			var currentDatas = new List<ListFilterData<SPECIFIC_DATA>>(dataProvider.GetDatas());
			// Elements and data are matched by id; matched elements refresh in place, and the
			// returned indices point at data that has no element yet.
			var newIndices = UIHelper.CheckNewAndDeleted(elements, currentDatas, (element, data) => { return element.Data.id == data.id; }, (element, data, index) =>
			{
				element.RefreshFromData(data);
			});
			// Walking backwards keeps RemoveAt from shifting items not yet visited.
			for(int i = elements.Count - 1; i >= 0; i--) {
				var element = elements[i];
				if(!element.isExist) {
					element.Release();
					elements.RemoveAt(i);
				}
			}
			foreach(var index in newIndices) {
				var newData = currentDatas[index];
				CreateElement(newData);
			}
			// New elements were appended at the end, so the list is sorted again.
			elements.Sort(CompareElements);
			HandlePostRefresh(dataProvider.GetSelectedCount());
		}

		public void RefreshSelection()
		{
			var selectedIds = dataProvider.GetFoundIds();
			foreach(var element in elements) {
				// isExist and the toggle both follow whether the provider reports the id among the
				// found ids.
				element.isExist = selectedIds.Contains(element.Data.id);
				element.Toggle(element.isExist);
			}
			HandlePostRefresh(dataProvider.GetSelectedCount());
		}
		#endregion

		#region ViewControl
		public void HandlePostRefresh(int selectedCount)
		{
			if(view != null) {
				view.SetListDirty();
			}
			filterHeader.SetSelectedCount(selectedCount);
		}

		public void Show(FilterEditViews views)
		{
			views.ShowListView(this);
		}

		public void SetView(ListFilterView view)
		{
			// The view is stored before RefreshFromData so HandlePostRefresh marks it dirty, and
			// elements are rebuilt before Activate receives them.
			this.view = view;
			RefreshHeaderState();
			RefreshFromData();
			view.Activate(new ui6.ElementsHolderCustom<ELEMENT>(elements), availableFilterSet, lastFilterInput);
			ActivateExtraControlsInView();
			view.FilterValueChanged += HandleFilterValueChanged;
			view.FilterModeClicked += HandleFilterModeChanged;
			view.ClearClicked += HandleClearClicked;
		}

		protected virtual void ActivateExtraControlsInView()
		{
			ActivateModesAccessor();
		}

		public void ClearView()
		{
			// Needs a view to be set; removes the three handlers SetView added.
			view.FilterValueChanged -= HandleFilterValueChanged;
			view.ClearClicked -= HandleClearClicked;
			view.FilterModeClicked -= HandleFilterModeChanged;
			view.Release();
			view = null;
			RefreshHeaderState();
			// Runs after view is cleared; the base version only unhooks the mode tumbler.
			ReleaseExtraControlsInView();
		}

		protected virtual void ReleaseExtraControlsInView()
		{
			ReleaseFilterModeControl();
		}

		void ActivateModesAccessor()
		{
			var modes = IssueFiltersHelper.GetPossibleModes(availableFilterSet);
			var tumblerRefreshData = modes.ConvertAll(x => new Tumbler.RefreshData<IssueFilterMode>() {
				localizableCaption = IssueFiltersHelper.GetLocalizationKey(x),
				value = x
			});
			// IndexOf gives -1 when the current mode is not among the possible modes.
			filterModeControl = view.ActivateTumblerFor(tumblerRefreshData, modes.IndexOf(currentFilterMode));
			filterModeControl.SelectedValueChanged += HandleFilterModeChanged;
		}

		void ReleaseFilterModeControl()
		{
			filterModeControl.SelectedValueChanged -= HandleFilterModeChanged;
			filterModeControl = null;
		}

		#endregion

		#region Behaviour

		#region Mode

		public IssueFilterMode CurrentFilterMode
		{
			get { return currentFilterMode; }
			private set
			{
				// Only a real change raises the event, so RefreshMode reading back the same mode
				// raises nothing.
				if(currentFilterMode != value) {
					currentFilterMode = value;
					if(OnUserChangedFilterMode != null) {
						OnUserChangedFilterMode(currentFilterMode);
					}
				}
			}
		}
		#endregion

		void RefreshHeaderState()
		{
			filterHeader.Toggle(IsShown);
		}

		void RefreshLocale()
		{
			var key = GetHeaderCaptionLocaleKey();
			filterHeader.SetCaption(UserText.GetLocalizedString(key));
		}

		public void RefreshMode()
		{
			CurrentFilterMode = dataProvider.filterMode;
			if(view != null) {
				// filterModeControl exists only while a view is set; this moves the tumbler when
				// the mode came from the provider, such as through a preset.
				filterModeControl.SetSelectedValue(CurrentFilterMode);
			}
		}

		int CompareElements(ELEMENT x, ELEMENT y)
		{
			return x.Data.orderString.CompareTo(y.Data.orderString);
		}

		void HandleFilterModeChanged(IssueFilterMode value)
		{
			CurrentFilterMode = value;
		}

		void HandleFilterValueChanged(string value)
		{
			lastFilterInput = value;
			RefreshByFilterString();
		}

		void RefreshByFilterString()
		{
			bool listChanged = false;
			// Lowercased once; each PassFilter lowercases its own text, so "ab" matches "Abc".
			// Only reached from the view's event, so view is set.
			string searchString = lastFilterInput.ToLower();
			for(int i = elements.Count - 1; i >= 0; i--) {
				ELEMENT element = elements[i];
				bool oldFilterState = element.isFiltered;
				element.isFiltered = !element.PassFilter(searchString);
				listChanged |= !( element.isFiltered == oldFilterState );
			}
			// Redraws only if at least one element switched between shown and hidden.
			if(listChanged) {
				view.SetListDirty();
			}
		}

		void HandleFilterHeaderSelectClicked()
		{
			if(OnUserClickedHeader != null) {
				OnUserClickedHeader();
			}
		}

		void HandleClearClicked()
		{
			if(OnUserRequestedClear != null) {
				OnUserRequestedClear();
			}
		}
		#endregion

		public abstract void LogUsageStat();
		public abstract string GetHeaderCaptionLocaleKey();
	}
}
