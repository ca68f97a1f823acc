/*
 * Builds the full set of issue filter controllers from the accessors and providers that
 * IssuesFilteringCore exposes. Each filter model is created, initialized with its provider and the
 * shared prefabs, and subscribed to the event dispatcher. Only then does a controller wrap it, so
 * the controller's handlers are attached after Init has run. List, date and sheet filters each use
 * their own helper because they take different accessor, provider and controller types. The
 * returned list keeps the order in which filters are added.
 */
using System;
using System.Collections.Generic;
using issue.filter.date;
using issue.filter.sheet;
using issue.filter.stamp;
using issue.filter.clash;
using issue.filter.procore;

namespace issue.filter
{
	public class FilterFactory : IDisposable
	{
		/// <summary>
		/// Needed only by CreateFilters; Dispose drops them.
		/// </summary>
		IssuesFilteringCore core;
		FilterElementPrefabs prefabs;
		IFilterEventDispatcher eventDispatcher;

		public FilterFactory(IssuesFilteringCore core, FilterElementPrefabs prefabs, IFilterEventDispatcher eventDispatcher)
		{
			this.core = core;
			this.prefabs = prefabs;
			this.eventDispatcher = eventDispatcher;
		}

		/// <summary>
		/// Each call builds new models and controllers. The second generic argument must match the
		/// data type the provider yields, for example IssuePriorityData for priority and
		/// markup.ColorTypeEnum for stamp colors.
		/// </summary>
		public List<IFilterController> CreateFilters()
		{
			var filters = new List<IFilterController>();
			filters.Add(CreateListFilter<TypeFilter, string>(core.IssueTypeDataAccessor, core.IssueTypeDataProvider));
			filters.Add(CreateListFilter<CreatedFromFilter, string>(core.IssueCreatedFromDataAccessor, core.IssueCreatedFromDataProvider));
			filters.Add(CreateListFilter<AssigneeFilter, string>(core.IssueAssigneeDataAccessor, core.IssueAssigneeDataProvider));
			filters.Add(CreateListFilter<PriorityFilter, IssuePriorityData>(core.IssuePriorityDataAccessor, core.IssuePriorityDataProvider));
			filters.Add(CreateListFilter<StatusFilter, MarkersHelper.Status>(core.IssueStatusDataAccessor, core.IssueStatusDataProvider));
			filters.Add(CreateDateFilter<DeadlineFilter>(core.DeadlineDateDataAccessor, core.DeadlineDateDataProvider));
			filters.Add(CreateDateFilter<CreatedDateFilter>(core.CreatedDateDataAccessor, core.CreatedDateDataProvider));
			filters.Add(CreateDateFilter<ClosedDateFilter>(core.ClosedDateDataAccessor, core.ClosedDateDataProvider));
			filters.Add(CreateListFilter<ReporterFilter, string>(core.IssueReporterDataAccessor, core.IssueReporterDataProvider));
			filters.Add(CreateListFilter<WatcherFilter, string>(core.IssueWatcherDataAccessor, core.IssueWatcherDataProvider));
			filters.Add(CreateListFilter<TagFilter, string>(core.IssueTagDataAccessor, core.IssueTagDataProvider));
			// Namespace prefixes pick the stamp or clash version where both define a class of the
			// same name, such as CategoryFilter.
			filters.Add(CreateListFilter<stamp.AbbreviationFilter, AbbreviationData>(core.StampAbbreviationDataAccessor, core.StampAbbreviationDataProvider));
			filters.Add(CreateListFilter<stamp.CategoryFilter, string>(core.StampCategoryDataAccessor, core.StampCategoryDataProvider));
			filters.Add(CreateListFilter<stamp.ColorFilter, markup.ColorTypeEnum>(core.StampColorDataAccessor, core.StampColorDataProvider));
			filters.Add(CreateListFilter<PrivacyFilter, string>(core.IssuePrivacyDataAccessor, core.IssuePrivacyDataProvider));
			// The sheet filter is not generic and needs extra sheet setup, so it has its own
			// helper.
			filters.Add(CreateSheetFilter(core.IssueSheetDataAccessor, core.IssueSheetDataProvider));
			filters.Add(CreateListFilter<clash.DisciplineFilter, string>(core.ClashDisciplineDataAccessor, core.ClashDisciplineDataProvider));
			filters.Add(CreateListFilter<clash.CategoryFilter, string>(core.ClashCategoryDataAccessor, core.ClashCategoryDataProvider));
			filters.Add(CreateListFilter<clash.LevelFilter, string>(core.ClashLevelDataAccessor, core.ClashLevelDataProvider));
			filters.Add(CreateListFilter<clash.SourceFilter, string>(core.ClashSourceDataAccessor, core.ClashSourceDataProvider));
			filters.Add(CreateListFilter<clash.TestFilter, string>(core.ClashTestDataAccessor, core.ClashTestDataProvider));
			filters.Add(CreateListFilter<clash.GridXFilter, string>(core.ClashGridXDataAccessor, core.ClashGridXDataProvider));
			filters.Add(CreateListFilter<clash.GridYFilter, string>(core.ClashGridYDataAccessor, core.ClashGridYDataProvider));
			filters.Add(CreateListFilter<ProcoreRFIFilter, string>(core.ProcoreRFIDataAccessor, core.ProcoreRFIDataProvider));
			filters.Add(CreateListFilter<ProcoreRFIStatusFilter, string>(core.ProcoreRFIStatusDataAccessor, core.ProcoreRFIStatusDataProvider));
			filters.Add(CreateListFilter<AttachedDocsFilter, string>(core.AttachedDocsDataAccessor, core.AttachedDocsDataProvider));
			return filters;
		}

		/// <summary>
		/// The model comes from its parameterless constructor, so its rule type and filter set come
		/// from the subclass itself. Init and SubscribeToEvents run before the controller
		/// subscribes to the model's events.
		/// </summary>
		IFilterController CreateListFilter<FILTER_MODEL, SPECIFIC_DATA> (IListFilterDataAccessor dataAccessor, IListFilterDataProvider<SPECIFIC_DATA> dataProvider)
			where FILTER_MODEL : IListFilter<SPECIFIC_DATA>, new()
		{
			var filter = new FILTER_MODEL();
			filter.Init(dataProvider, prefabs);
			filter.SubscribeToEvents(eventDispatcher);
			return new ListFilterController<SPECIFIC_DATA>(filter, dataAccessor);
		}

		IFilterController CreateSheetFilter(ISheetFilterDataAccessor dataAccessor, ISheetFilterDataProvider dataProvider)
		{
			var filter = new SheetFilter();
			filter.Init(dataProvider, prefabs);
			// Sheet-specific setup runs after the common Init and before event subscription.
			filter.InitSheetSpecifics(dataProvider);
			filter.SubscribeToEvents(eventDispatcher);
			return new SheetFilterController(filter, dataAccessor);
		}

		IFilterController CreateDateFilter<FILTER_MODEL> (IDateFilterDataAccessor dataAccessor, IDateFilterDataProvider dataProvider)
			where FILTER_MODEL : IDateFilter, new()
		{
			var filter = new FILTER_MODEL();
			filter.Init(dataProvider, prefabs);
			filter.SubscribeToEvents(eventDispatcher);
			return new DateFilterController(filter, dataAccessor);
		}

		/// <summary>
		/// Only drops references; the created filters, controllers and their subscriptions stay as
		/// they are.
		/// </summary>
		public void Dispose()
		{
			core = null;
			prefabs = null;
			eventDispatcher = null;
		}
	}
}
