using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib.WebStorage;
using ralveto;
using vim;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
		public partial class MiscFilesWeb
		{
			static List<SMiscFileItem> itemsOf(SMiscFileOperation op)
			{
				if (op.in_items != null)
					return op.in_items.Where(it => it != null).ToList();
				return op.in_marker != null ? new List<SMiscFileItem> { op.in_marker } : new List<SMiscFileItem>();
			}

			/// <summary>
			/// Removes from the project's storage every object of the given types whose file name
			/// (without ext) is the id of one of the operation's items.
			/// </summary>
			static ResultInfo deleteObjects(SMiscFileOperation op, Project.FileType[] types, string ext)
			{
				var ids = new HashSet<string>(itemsOf(op).Select(it => it.Id));
				if (ids.Count == 0)
					return new ResultInfo(Result.ErrorUncorrectData, "nothing to remove");
				var client = (op.project as BelbevikProject).client;
				IMiscFileInfoHolder holder;
				var res = client.ListingObjectsInProject(out holder, ListingObjectsFlags.None, null);
				if (!res.IsOk)
					return res;
				var keys = new List<string>();
				foreach (var file in holder.GetList().Values)
				{
					var name = Path.GetFileName(file.name);
					if (ext != null && name.EndsWith(ext))
						name = name.Substring(0, name.Length - ext.Length);
					if (ids.Contains(name) && types.Contains(Project.GetTypeFromPath(file.name)))
						keys.Add(file.key);
				}
				return client.DeleteObjects(keys);
			}

			/// <summary>Removes tracks (thumbnail, full image and sound) named by the items' ids.</summary>
			static ResultInfo deleteTracks(SMiscFileOperation op)
			{
				return deleteObjects(op, new[] { Project.FileType.Track, Project.FileType.kTrack, Project.FileType.kTrackSound }, null);
			}

			/// <summary>
			/// Removes sheets (file and thumbnail) with the items' ids, and takes them out of the
			/// sheets description the storage keeps.
			/// </summary>
			static ResultInfo deleteSheets(SMiscFileOperation op)
			{
				var res = deleteObjects(op, new[] { Project.FileType.Sheet, Project.FileType.kSheet }, SSheet.IMAGE_EXT);
				if (!res.IsOk)
					return res;
				var client = (op.project as BelbevikProject).client;
				string descKey = Project.MakePath(Project.FileType.kSheet, SSheet.SHEETS_DESC_FILE);
				var desc = new MemoryStream();
				if (!client.ReadingAnObject(descKey, desc, "", null, true))
					return ResultInfo.Ok;
				desc.Position = 0;
				var sheets = SSheets.Deserialize(desc);
				var ids = new HashSet<string>(itemsOf(op).Select(it => it.Id));
				sheets.sheets.RemoveAll(sh => ids.Contains(sh.id.ToString()));
				sheets.dateModifiedUTC = DateTime.UtcNow;
				var tmp = Path.GetTempFileName();
				try
				{
					File.WriteAllBytes(tmp, SSheets.SerializeToBytes(sheets));
					var ar = client.BeginUploadFile(descKey, tmp, null, null);
					if (client.EndUploadFile(ar) != Result.Ok)
						return new ResultInfo(Result.ErrorServer, "sheets description not written");
				}
				finally
				{
					File.Delete(tmp);
				}
				op.sheets = sheets;
				return ResultInfo.Ok;
			}
		}
	}
}
