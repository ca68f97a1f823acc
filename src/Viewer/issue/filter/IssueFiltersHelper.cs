/*
 * Looks up, for each filter rule type, its display string, whether it is a clash rule and whether
 * it uses readable ids, using tables built once in the static constructor. It also converts filter
 * presets between the API form (integer rule types and filter sets) and local FilteringRule
 * dictionaries. Loading from the API drops unknown types, splits an obsolete type rule into two
 * rules, and runs a migration when ByCreatedFrom is present. Saving back skips any type missing
 * from the localization table. Smaller helpers order presets, make names unique, compare rule
 * lists and build preset rule sets.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace issue.filter
{
	public static class IssueFiltersHelper
	{
		/// <summary>
		/// Pairs a preset with an integer key so that List.Sort orders presets by that key alone.
		/// List.Sort is not stable, so presets with equal keys can come out in any relative order.
		/// </summary>
		public class ApiPresetSortContainer : IComparable<ApiPresetSortContainer>
		{
			public MarkerFilterPreset data { get; private set; }

			int order;

			public ApiPresetSortContainer( MarkerFilterPreset model, int order )
			{
				data = model;
				this.order = order;
			}

			public int CompareTo( ApiPresetSortContainer other )
			{
				return order.CompareTo( other.order );
			}
		}

		public const string currentUserStringId = "_Current_User_Key_";
		public const string NoTagStringId = "_No_Tag_Key_";

		public const string byStampColorString = "By Stamp Color";
		public const string byStampCategoryString = "By Stamp Category";
		public const string byStampTemplateString = "By Stamp Abbreviation";
		public const string byCreatedFromString = "Created from";
		public const string byTypeString = "By Type";
		public const string byAssigneeString = "By Assignee";
		public const string byPriorityString = "By Priority";
		public const string byStatusString = "By Status";
		public const string byReporterString = "By Reporter";
		public const string byWatchersString = "By Watchers";
		public const string byTagsString = "By Tag";
		public const string bySheetsString = "By Sheets";
		public const string byDisciplineString = "By Discipline";
		public const string byCategoryString = "By Category";
		public const string byLevelString = "By Level";
		public const string byTest = "By Test";
		public const string bySourceFile = "By Source File";
		public const string byGrid1 = "By Grid x";
		public const string byGrid2 = "By Grid y";
		public const string byPrivacy = "By Privacy";
		public const string byAttachedDocs = "By Attached Docs";
		public const string byRFI = "By RFI";
		public const string byRFIStatus = "By RFI Status";
		public const string byDeadline = "By Deadline";
		public const string byCreatedDate = "By Created Date";
		public const string byClosedDate = "By Closed Date";

		/// <summary>
		/// The key set of this table is also the set of current rule types. A type left out of it
		/// counts as deprecated and is dropped when presets are saved.
		/// </summary>
		static Dictionary<IssueFilterRuleType, string> ruleType2localizationKey;

		public static HashSet<IssueFilterRuleType> allRuleTypes;
		static HashSet<IssueFilterRuleType> rulesWithReadableTypeIds;
		/// <summary>
		/// Each clash property maps to a different rule type, so ruleType2clashProp can invert this
		/// table one to one.
		/// </summary>
		static Dictionary<Marker.ClashProp, IssueFilterRuleType> clashProp2ruleType;

		private static readonly List<IssueFilterRuleType> StampsRuleTypes = new List<IssueFilterRuleType>
		{
			IssueFilterRuleType.ByStampAbbrr,
			IssueFilterRuleType.ByStampCategory,
		};

		static IssueFiltersHelper()
		{
			ruleType2localizationKey = new Dictionary<IssueFilterRuleType, string>()
			{
					{ IssueFilterRuleType.ByStampColor,       byStampColorString},
					{ IssueFilterRuleType.ByStampCategory, byStampCategoryString },
					{ IssueFilterRuleType.ByStampAbbrr,     byStampTemplateString},
					{ IssueFilterRuleType.ByCreatedFrom,      byCreatedFromString },
					{ IssueFilterRuleType.ByType2,                    byTypeString },
					{ IssueFilterRuleType.ByAssigne,              byAssigneeString },
					{ IssueFilterRuleType.ByPriority,            byPriorityString },
					{ IssueFilterRuleType.ByStatus,                  byStatusString },
					{ IssueFilterRuleType.ByReporter,              byReporterString },
					{ IssueFilterRuleType.ByWatchers,              byWatchersString },
					{ IssueFilterRuleType.ByTag,                            byTagsString },
					{ IssueFilterRuleType.BySheets,                      bySheetsString },
					{ IssueFilterRuleType.ByDiscipline,              byDisciplineString },
					{ IssueFilterRuleType.ByCategory,                  byCategoryString },
					{ IssueFilterRuleType.ByLevel,                            byLevelString },
					{ IssueFilterRuleType.ByTest,                          byTest},
					{ IssueFilterRuleType.BySourceFile,              bySourceFile},
					{ IssueFilterRuleType.ByGridX,                          byGrid1 },
					{ IssueFilterRuleType.ByGridY,                            byGrid2 },
					{ IssueFilterRuleType.ByPrivacy,                        byPrivacy },
					{ IssueFilterRuleType.ByAttachedDocs,              byAttachedDocs },
					{ IssueFilterRuleType.ByProcoreRFIType,             byRFI },
					{ IssueFilterRuleType.ByProcoreRFIStatus,           byRFIStatus },
					{ IssueFilterRuleType.ByDeadline,                    byDeadline },
					{ IssueFilterRuleType.ByCreatedDate,              byCreatedDate },
					{ IssueFilterRuleType.ByClosedDate,                byClosedDate },
			};

			// Built from the table above so that adding a localized type automatically makes it
			// current. Unknown, ByTypeOBSOLETE and the skipped coordination types are not keys, so
			// they count as deprecated.
			allRuleTypes = new HashSet<IssueFilterRuleType>( ruleType2localizationKey.Keys );

			rulesWithReadableTypeIds = new HashSet<IssueFilterRuleType>()
			{
					IssueFilterRuleType.ByAssigne,
					IssueFilterRuleType.ByReporter,
					IssueFilterRuleType.ByWatchers,
					IssueFilterRuleType.ByTag,
					IssueFilterRuleType.ByDiscipline,
					IssueFilterRuleType.ByCategory,
					IssueFilterRuleType.ByLevel,
					IssueFilterRuleType.ByTest,
					IssueFilterRuleType.BySourceFile,
					IssueFilterRuleType.ByGridX,
					IssueFilterRuleType.ByGridY,
					IssueFilterRuleType.ByStampAbbrr,
					IssueFilterRuleType.ByStampCategory
			};

			clashProp2ruleType = new Dictionary<Marker.ClashProp, IssueFilterRuleType>()
			{
					{ Marker.ClashProp.Discipline, IssueFilterRuleType.ByDiscipline },
					{ Marker.ClashProp.Category, IssueFilterRuleType.ByCategory },
					{ Marker.ClashProp.Level, IssueFilterRuleType.ByLevel },
					{ Marker.ClashProp.Test, IssueFilterRuleType.ByTest },
					{ Marker.ClashProp.SourceFile, IssueFilterRuleType.BySourceFile },
					{ Marker.ClashProp.GridX, IssueFilterRuleType.ByGridX },
					{ Marker.ClashProp.GridY, IssueFilterRuleType.ByGridY },
			};
		}

		/// <summary>
		/// Returns true for every type outside the localization table, which includes
		/// ByTypeOBSOLETE.
		/// </summary>
		public static bool IsDeprecated( this IssueFilterRuleType filterType )
		{
			return !allRuleTypes.Contains( filterType );
		}

		static Dictionary<IssueFilterRuleType, Marker.ClashProp> _ruleType2clashProp;
		/// <summary>
		/// Inverts clashProp2ruleType on first access and caches the result, so later calls skip
		/// the rebuild.
		/// </summary>
		private static Dictionary<IssueFilterRuleType, Marker.ClashProp> ruleType2clashProp
		{
			get
			{
				if( _ruleType2clashProp == null )
				{
					_ruleType2clashProp = new Dictionary<IssueFilterRuleType, Marker.ClashProp>();

					foreach( var entry in clashProp2ruleType )
					{
						_ruleType2clashProp[ entry.Value ] = entry.Key;
					}
				}
				return _ruleType2clashProp;
			}
		}

		/// <summary>
		/// The indexer throws KeyNotFoundException for deprecated types, so callers should check
		/// IsDeprecated first.
		/// </summary>
		public static string GetLocalizationString( this IssueFilterRuleType type )
		{
			return ruleType2localizationKey[ type ];
		}

		public static bool IsReadableIds( this IssueFilterRuleType type )
		{
			return rulesWithReadableTypeIds.Contains( type );
		}

		/// <summary>
		/// Throws KeyNotFoundException for any clash property outside the seven mapped ones.
		/// </summary>
		public static IssueFilterRuleType GetRuleType( this Marker.ClashProp clashType )
		{
			return clashProp2ruleType[ clashType ];
		}

		/// <summary>
		/// Throws for non-clash types, so callers should check IsClashRule first.
		/// </summary>
		public static Marker.ClashProp GetClashRuleType( this IssueFilterRuleType type )
		{
			return ruleType2clashProp[ type ];
		}

		public static bool IsClashRule( this IssueFilterRuleType rule )
		{
			return ruleType2clashProp.ContainsKey( rule );
		}

		/// <summary>
		/// Returns a fresh set on each call, so callers can change it without touching the internal
		/// tables.
		/// </summary>
		public static HashSet<IssueFilterRuleType> GetClashRuleTypes()
		{
			return new HashSet<IssueFilterRuleType>( clashProp2ruleType.Values );
		}

		public static HashSet<IssueFilterRuleType> GetStampsRuleTypes()
		{
			return new HashSet<IssueFilterRuleType>( StampsRuleTypes );
		}

		/// <summary>
		/// A clash rule only counts if at least one id is selected. A preset whose clash rules are
		/// all empty returns false.
		/// </summary>
		public static bool PresetHasClashRules( IFilteringPreset preset )
		{
			foreach( var ruleEntry in preset.GetRules() )
			{
				if( ruleEntry.Key.IsClashRule() )
				{
					if( ruleEntry.Value.ids.Any() )
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Presets missing from orderMap get 1000, which puts them after any preset with a lower
		/// order. For example, map {A:2, B:0} with C unmapped gives B, A, C. The ref parameter is
		/// rebound to a new list, and the caller's original list object is left unsorted.
		/// </summary>
		public static void SortListByOrderMap( ref List<MarkerFilterPreset> list, Dictionary<Guid, int> orderMap )
		{
			var apiPresetCont = new List<ApiPresetSortContainer>();
			foreach( var preset in list )
			{
				int order;
				if( !orderMap.TryGetValue( preset.GUID, out order ) )
					order = 1000;

				apiPresetCont.Add( new ApiPresetSortContainer( preset, order ) );
			}

			apiPresetCont.Sort();

			list = apiPresetCont.ConvertAll( p => p.data );
		}

		/// <summary>
		/// Each retry builds the suffix from the original name, so "Plan" becomes "Plan 1" and then
		/// "Plan 2", never "Plan 1 2". Names in fullList are checked against every preset except
		/// this one, and names in all are checked with no exclusion.
		/// </summary>
		public static void AssignUniqueName( MarkerFilterPreset preset, List<MarkerFilterPreset> fullList, List<PresetCore> all )
		{
			var baseName = preset.Name;
			var serialN = 0;
			while( fullList.Exists( n => n != preset && n.Name == preset.Name ) || all.Exists( p => p.nameStr == preset.Name ) )
			{
				preset.Name = string.Format( "{0} {1}", baseName, ++serialN );
			}
		}

		/// <summary>
		/// The PriviledUsers share setting becomes Public and every other setting becomes Personal.
		/// Sorting is copied only when the API preset has one, otherwise it stays null.
		/// </summary>
		public static IssuePresetsListView.PresetCreateData CreatePresetDataFromApi( MarkerFilterPreset apiPreset )
		{
			var frules = CreateLocalRulesFromApi( TypeHelper.notNullRules( apiPreset ) );

			var presetType = ( apiPreset.Share == MarkerFilterPreset.ShareEnum.PriviledUsers ) ? PresetCore.pType.Public : PresetCore.pType.Personal;

			issue.sorting.SortingPreset sorting = null;
			if( apiPreset.Sorting != null )
				sorting = new issue.sorting.SortingPreset( apiPreset.Sorting );

			return new IssuePresetsListView.PresetCreateData( apiPreset.GUID, apiPreset.Name, frules, sorting, false, presetType );
		}

		/// <summary>
		/// Maps 0, 1 and 2 to AND, OR and NOT. Any other stored value falls back to OR.
		/// </summary>
		public static IssueFilterMode FilterSetToFilterMode( int mode )
		{
			switch( mode )
			{
				case 0:
					return IssueFilterMode.AND;

				case 1:
					return IssueFilterMode.OR;

				case 2:
					return IssueFilterMode.NOT;
			}
			return IssueFilterMode.OR;
		}

		/// <summary>
		/// Enum.IsDefined stops a stored integer that names no enum member from being cast blindly.
		/// Such ids become Unknown, which CreateLocalRulesFromApi then skips.
		/// </summary>
		static IssueFilterRuleType GetTypeById( int id )
		{
			if( Enum.IsDefined( typeof( IssueFilterRuleType ), id ) )
			{
				return ( IssueFilterRuleType )id;
			}
			return IssueFilterRuleType.Unknown;
		}

		/// <summary>
		/// When two API rules share a type, the later one overwrites the earlier through the
		/// indexer.
		/// </summary>
		public static Dictionary<IssueFilterRuleType, FilteringRule> CreateLocalRulesFromApi( List<MarkerFilterPreset.Rule> apiRules )
		{
			var frules = new Dictionary<IssueFilterRuleType, FilteringRule>();

			foreach( var apiRule in apiRules )
			{
				var ruleType = GetTypeById( apiRule.RuleType );

				if( ruleType == IssueFilterRuleType.Unknown )
					continue;
				if( ruleType == IssueFilterRuleType.ByProcoreCoordinationIssueStatus )
					continue;
				if( ruleType == IssueFilterRuleType.ByProcoreCoordinationIssueType )
					continue;

				// The obsolete rule's items are split between ByType2 and ByCreatedFrom, each
				// keeping only the ids its filter knows. UpdateRules never replaces an existing
				// entry, but a later explicit ByType2 or ByCreatedFrom rule still overwrites the
				// split result at the indexer below.
				if( ruleType == IssueFilterRuleType.ByTypeOBSOLETE )
				{
					UpdateRules( IssueFilterRuleType.ByType2, apiRule, TypeCoreFilter.ids, frules );
					UpdateRules( IssueFilterRuleType.ByCreatedFrom, apiRule, CreatedFromCoreFilter.ids, frules );
					continue;
				}

				var mode = FilterSetToFilterMode( apiRule.FilterSet );

				var filetingRule = new FilteringRule( new HashSet<string>( apiRule.Items ), mode );

				frules[ ruleType ] = filetingRule;
			}

			// The migration also runs when ByCreatedFrom came only from splitting an obsolete
			// rule.
			if( frules.ContainsKey( IssueFilterRuleType.ByCreatedFrom ) )
			{
				CreatedFromSelected2DMigration.Apply( frules );
			}

			return frules;
		}

		/// <summary>
		/// The first writer wins: a type already in dict is left alone. If no item is in
		/// avalibleIDs, the rule is still added, with an empty id set.
		/// </summary>
		private static void UpdateRules( IssueFilterRuleType type, MarkerFilterPreset.Rule ruleBase, HashSet<string> avalibleIDs, Dictionary<IssueFilterRuleType, FilteringRule> dict )
		{
			if( dict.ContainsKey( type ) )
				return;

			HashSet<string> ids = new HashSet<string>();

			foreach( var id in ruleBase.Items )
			{
				if( avalibleIDs.Contains( id ) )
					ids.Add( id );
			}

			var filterMode = FilterSetToFilterMode( ruleBase.FilterSet );

			dict.Add( type, new FilteringRule( ids, filterMode ) );
		}

		/// <summary>
		/// Rule types and modes are written as their integer enum values, which are read back
		/// through GetTypeById and FilterSetToFilterMode.
		/// </summary>
		public static List<MarkerFilterPreset.Rule> CreateApiRulesFromLocal( IFilteringPreset preset )
		{
			var rules = new List<MarkerFilterPreset.Rule>();

			foreach( var entry in preset.GetRules() )
			{
				if( entry.Key.IsDeprecated() )
				{
					continue;
				}
				var rule = entry.Value;
				var type = entry.Key;

				var apiRule = new MarkerFilterPreset.Rule();
				apiRule.Items = new List<string>( rule.ids );
				apiRule.FilterSet = ( int )rule.filterMode;
				apiRule.RuleType = ( int )type;
				rules.Add( apiRule );
			}

			return rules;
		}

		/// <summary>
		/// Null in gives null out. Otherwise the primary and secondary options are both read, and
		/// the unread-first flag is copied.
		/// </summary>
		public static MarkerFilterPreset.SortingPreset CreateApiSortingFromLocal( issue.sorting.SortingPreset preset )
		{
			if( preset == null )
				return null;

			return new MarkerFilterPreset.SortingPreset()
			{
				Primary = new MarkerFilterPreset.SortingPreset.Option() { Type = ( int )preset.primary.type, IsAscending = preset.primary.isAscending },
				Secondary = new MarkerFilterPreset.SortingPreset.Option() { Type = ( int )preset.secondary.type, IsAscending = preset.secondary.isAscending },
				UnreadFirst = preset.unreadFirst
			};
		}

		public class PresetComparer : IComparer<MarkerFilterPresetModel>
		{
			public int Compare( MarkerFilterPresetModel x, MarkerFilterPresetModel y )
			{
				return x.CompareTo( y );
			}
		}

		/// <summary>
		/// Presets that FilterPresets.GetLoaded cannot find are logged and skipped, so the result
		/// can be shorter than the input.
		/// </summary>
		public static List<MarkerFilterPreset> GetApiPresets( List<MarkerFilterPresetModel> presets )
		{
			var apiPresets = new List<MarkerFilterPreset>();
			foreach( var local in presets )
			{
				var apiPreset = Marker.api.FilterPresets.GetLoaded( local.GUID );
				if( apiPreset != null )
					apiPresets.Add( apiPreset );
				else
					UnityEngine.Debug.LogError( "UpdatePresetRules: could not find api preset to update: " + local.nameStr );
			}
			return apiPresets;
		}

		/// <summary>
		/// The comparison ignores order: the counts must match and each rule in aList must have an
		/// equal rule somewhere in bList. Duplicates are not counted, so [r, r, s] and [r, s, s]
		/// compare as the same.
		/// </summary>
		public static bool IsSame( List<MarkerFilterPreset.Rule> aList, List<MarkerFilterPreset.Rule> bList )
		{
			return aList.Count == bList.Count && aList.TrueForAll( a => bList.Exists( b => IsSame( a, b ) ) );
		}

		/// <summary>
		/// Items are compared the same way: equal counts plus membership, ignoring order and
		/// duplicates.
		/// </summary>
		public static bool IsSame( MarkerFilterPreset.Rule a, MarkerFilterPreset.Rule b )
		{
			return a.FilterSet == b.FilterSet && a.RuleType == b.RuleType && ( a.Items.Count == b.Items.Count && a.Items.TrueForAll( aitem => b.Items.Exists( bitem => aitem == bitem ) ) );
		}

		public static string GetUniqueName( string name, List<PresetCore> list )
		{
			var namesList = list.ConvertAll( f => f.nameStr );
			return DocumentHelper.GenerateNewName( name, namesList );
		}

		/// <summary>
		/// Returns a zero-padding pattern with as many digits as count has. Tracing count 100: 10
		/// &lt;= 100 gives "00", 100 &lt;= 100 gives "000", and 1000 &gt; 100 stops the loop.
		/// Counts 0 to 9 give "0".
		/// </summary>
		public static string GetFormat( int count )
		{
			int idigits = 1;
			string format = "0";
			while( UnityEngine.Mathf.Pow( 10, idigits ) <= count )
			{
				++idigits;
				format += "0";
			}
			return format;
		}

		/// <summary>
		/// Same renaming loop as the other overload, but checks only fullList.
		/// </summary>
		public static void AssignUniqueName( MarkerFilterPreset preset, List<MarkerFilterPreset> fullList )
		{
			var baseName = preset.Name;
			var serialN = 0;
			while( fullList.Exists( n => n != preset && n.Name == preset.Name ) )
			{
				preset.Name = string.Format( "{0} {1}", baseName, ++serialN );
			}
		}

		/// <summary>
		/// Any filter set other than the two cases below yields an empty list.
		/// </summary>
		public static List<IssueFilterMode> GetPossibleModes( this IssueFilterSet filterSet )
		{
			var items = new List<IssueFilterMode>();

			switch( filterSet )
			{
				case IssueFilterSet.AND_OR_NOT:
				items.Add( IssueFilterMode.AND );
				items.Add( IssueFilterMode.OR );
				items.Add( IssueFilterMode.NOT );
				break;

				case IssueFilterSet.OR_NOT:
				items.Add( IssueFilterMode.OR );
				items.Add( IssueFilterMode.NOT );
				break;
			}

			return items;
		}

		/// <summary>
		/// Returns null for any mode other than AND, NOT and OR.
		/// </summary>
		public static string GetLocalizationKey( this IssueFilterMode mode )
		{
			switch( mode )
			{
				case IssueFilterMode.AND: return "All";
				case IssueFilterMode.NOT: return "None of";
				case IssueFilterMode.OR: return "Any";
			}
			return null;
		}

		/// <summary>
		/// Builds rules that keep issues that are not closed and are attached to the given document
		/// id.
		/// </summary>
		public static Dictionary<IssueFilterRuleType, FilteringRule> GetIssuesWithAttachedDocPresetRules( zenrovex.ZENROVEXId id )
		{
			return new Dictionary<IssueFilterRuleType, FilteringRule>() {
				{ IssueFilterRuleType.ByStatus, GetStatusNotClosedRule() },
				{ IssueFilterRuleType.ByAttachedDocs, GetAttachedDocRule( id ) },
				};
		}

		public static Dictionary<IssueFilterRuleType, FilteringRule> GetCurrentIssuesPresetRules()
		{
			return new Dictionary<IssueFilterRuleType, FilteringRule>() {
				{ IssueFilterRuleType.ByStatus, GetStatusNotClosedRule() },
			};
		}

		private static FilteringRule GetAttachedDocRule( zenrovex.ZENROVEXId id )
		{
			var ids = new HashSet<string>();
			ids.Add( id.strId );

			return new FilteringRule( ids, IssueFilterMode.OR );
		}

		/// <summary>
		/// NOT mode with the Closed status id excludes closed issues and keeps every other status.
		/// </summary>
		private static FilteringRule GetStatusNotClosedRule()
		{
			return new FilteringRule( GetStatusesIds( Marker.StatusEnum.Closed ), IssueFilterMode.NOT );
		}

		private static HashSet<string> GetStatusesIds( params Marker.StatusEnum[] list )
		{
			return new HashSet<string>( list.ToList().ConvertAll( s => StatusCoreFilter.ConvertToId( s ) ) );
		}
	}
}
