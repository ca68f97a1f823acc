using System;
using System.Collections.Generic;
using amazon.lib;

namespace vim
{
	public partial class MarkerAPI
	{
		/// <summary>
		/// Syncs the comments of a list of markers with the server (SyncAllComments): at most
		/// maxItems markers at a time (at least one). answer gets the share of markers done
		/// (0..100) after each one, and at the end the first failure, if any, with 100.
		/// </summary>
		class lk
		{
			public MarkerAPI amq;
			public Action<ResultInfo, int> answer, ans;
			public ralveto.ProjectReference prjRef;
			public List<Marker> lst;
			public int maxItems, indx, items, pr;
			ResultInfo failed;
			bool ended;

			/// <summary>Starts syncs until maxItems run or the list is used up.</summary>
			public void amt()
			{
				var start = new List<Marker>();
				bool finished;
				lock (this)
				{
					while (items < Math.Max(1, maxItems) && indx < lst.Count)
					{
						start.Add(lst[indx++]);
						items++;
					}
					finished = items == 0 && indx >= lst.Count && !ended;
					ended |= finished;
				}
				if (finished)
				{
					report(failed ?? ResultInfo.Ok, 100);
					return;
				}
				foreach (var marker in start)
					amq.SyncComments(marker, (res, progress, m) => done(res));
			}

			void done(ResultInfo res)
			{
				int share;
				bool last;
				lock (this)
				{
					items--;
					pr++;
					if (!res.IsOk && failed == null)
						failed = res;
					share = pr * 100 / lst.Count;
					last = pr >= lst.Count;
				}
				if (!last)
					report(ResultInfo.Ok, share);
				amt();
			}

			void report(ResultInfo res, int share)
			{
				if (ans == null)
					return;
				try { ans(res, share); }
				catch (Exception e) { Log.Write("{0}", e.ToString()); }
			}
		}
	}
}
