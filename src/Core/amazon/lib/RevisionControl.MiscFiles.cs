using System;
using System.Collections.Generic;
using System.Threading;
using ralveto;
using vim;

namespace amazon.lib
{
	/// <summary>
	/// The lists of a project's misc files (screenshots, tracks, sheets, viewpoints) that
	/// Work_GetMiscFilesList keeps: which list a type uses, the cloud fetch of a type, and the
	/// handlers that keep the lists in step with MiscFilesAPI's changes.
	/// </summary>
	public static partial class RevisionControl
	{
		internal static List<Project.MiscFileItem> GetList(Project.FileType fileType)
		{
			switch (fileType)
			{
				case Project.FileType.Screenshot: return screenshots;
				case Project.FileType.Track: return tracks;
				case Project.FileType.Sheet: return sheets;
				default: return views;
			}
		}

		internal static int MiscFilesListIndexOf(string key, Project.FileType fileType)
		{
			var list = GetList(fileType);
			lock (list)
				return list.FindIndex(item => item.Key == key);
		}

		/// <summary>Puts item in its list, in place of the one with the same key; true when it was new.</summary>
		static bool putItem(Project.MiscFileItem item)
		{
			var list = GetList(item.type);
			lock (list)
			{
				int i = list.FindIndex(x => x.Key == item.Key);
				if (i >= 0)
					list[i] = item;
				else
					list.Add(item);
				return i < 0;
			}
		}

		internal static void AddVP(Project.MiscFileItem item)
		{
			if (putItem(item) && OnMiscFilesListAdded != null)
				OnMiscFilesListAdded(item.type, new List<Project.MiscFileItem> { item });
		}

		internal static void DeleteVP(Project.MiscFileItem item)
		{
			var list = GetList(item.type);
			int removed;
			lock (list)
				removed = list.RemoveAll(x => x.Key == item.Key);
			if (removed > 0 && OnMiscFilesListDeleted != null)
				OnMiscFilesListDeleted(item.type, new List<Project.MiscFileItem> { item });
		}

		internal static void ChangeVP(Project.MiscFileItem item)
		{
			putItem(item);
			if (OnViewpointChanged != null && item.viewpoint != null)
				OnViewpointChanged(item.viewpoint);
		}

		internal static void ChangeHomeVP(string viewpointId)
		{
			Project.MiscFileItem home;
			lock (views)
				home = views.Find(x => x.Key == viewpointId || x.id.ToString() == viewpointId);
			if (OnHomeViewpointIdChanged != null)
				OnHomeViewpointIdChanged(home != null ? home.viewpoint : null);
		}

		internal static void SheetsUpdated()
		{
			if (OnSheetsUpdated != null)
				OnSheetsUpdated();
		}

		internal static void MiscFileItemChanged(Project.MiscFileItem item)
		{
			if (MiscFilesListIndexOf(item.Key, item.type) >= 0)
				putItem(item);
			if (OnMiscFileItemChanged != null)
				OnMiscFileItemChanged(item);
		}

		/// <summary>
		/// The items of fileType that the server keeps for project (the MiscFilesWeb request,
		/// waited for); res is Result.None on success.
		/// </summary>
		internal static List<Project.MiscFileItem> updateMiscFiles(Project project, Project.FileType fileType, out Result res)
		{
			var op = new SMiscFileOperation
			{
				code = SMiscFileOperation.Code.Request, fileType = fileType, project = project, projectReference = project.GetProjectReference(),
			};
			var done = new ManualResetEvent(false);
			Result answered = Result.Unexpected;
			new MiscFilesWeb().MiscFileOperationExec(op, (r, o) => { answered = r; done.Set(); });
			done.WaitOne();
			res = answered;
			var list = new List<Project.MiscFileItem>();
			if (res == Result.None && op.out_items != null)
			{
				foreach (var out_item in op.out_items)
				{
					if (out_item == null)
						continue;
					var item = new Project.MiscFileItem(out_item);
					item.type = fileType;
					list.Add(item);
				}
			}
			return list;
		}
	}
}
