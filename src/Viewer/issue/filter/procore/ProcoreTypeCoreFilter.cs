/*
 * Core logic behind the Procore type filter: three fixed string ids map to Procore, RFI and
 * NotConnected, the selection holds the chosen types, and MatchFilter classifies each marker and
 * tests it against that selection in OR or NOT mode.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace issue.filter.procore
{
	public sealed class ProcoreTypeCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
	{
		public enum Type
		{
			Procore,
			RFI,
            NotConnected
		}

		private const string procoreId = "Coordination issue";
		private const string procoreCaption = "Coordination issue";
        private const string rfiId = "RFI";
		private const string rfiCaption = "RFI";
        private const string notConnectedId = "Not connected";
        public static readonly Dictionary<string, Type> idToEnum = new Dictionary<string, Type>()
		{
			{ procoreId, Type.Procore },
			{ rfiId, Type.RFI },
			{ notConnectedId, Type.NotConnected }
		};
		/// <summary>
		/// The set of known ids, which ConvertIds uses to split incoming ids into existing and
		/// missing.
		/// </summary>
		public static readonly HashSet<string> ids = new HashSet<string>(idToEnum.Keys);

		private HashSet<Type> currentSelection = new HashSet<Type>();

		public IEnumerable<ListFilterData<string>> GetDatas()
		{
			// Order values 1 to 3 fix the list order; the not-connected caption is localized,
			// while the other two are constants.
			yield return GetData(procoreId, procoreCaption, 1);
			yield return GetData(rfiId, rfiCaption, 2);
            yield return GetData(notConnectedId, UserText.NotConnected, 3);
        }

		private ListFilterData<string> GetData(string id, string caption, int order)
		{
			HashSet<string> foundIds = GetFoundIds();
			return new ListFilterData<string>()
			{
				id = id,
				isSelected = foundIds.Contains(id),
				orderString = order.ToString(),
				specificData = caption
			};
		}
		
		override protected void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
		{
			existings = new HashSet<string>();
			missings = new HashSet<string>();

			foreach (string id in ids)
			{
				if (ProcoreTypeCoreFilter.ids.Contains(id))
					existings.Add(id);
				else
					missings.Add(id);
			}

			// The selection is rebuilt only from recognized ids, and only when the caller asks for
			// it.
			if (fillSelectedDataFromIds)
			{
				currentSelection.Clear();
				foreach (string id in existings)
				{
					Type type;
					if (idToEnum.TryGetValue(id, out type))
						currentSelection.Add(type);
				}
			}
		}
        
        override public bool MatchFilter(Marker data)
        {
            // An empty selection matches every marker.
            if (!currentSelection.Any())
                return true;

            Type type = Type.NotConnected;
			// RFI is checked before the general Procore test, so a marker that satisfies both
			// counts as RFI; any other marker is NotConnected.
			if (ProcoreHelper.IsProcoreRFI(data))
                type = Type.RFI;
            else if (ProcoreHelper.IsProcore(data))
                type = Type.Procore;
            
			bool selectedResult = currentSelection.Contains(type);
			return (filterMode == IssueFilterMode.OR && selectedResult) || (filterMode == IssueFilterMode.NOT && !selectedResult);
		}
	}
}
