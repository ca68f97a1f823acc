using System;
using System.Collections.Generic;
using ralveto;
using vim;

namespace amazon.lib
{
	/// <summary>
	/// Links of a project's issues to files of Procore (a construction management service). The
	/// download of Procore's files is not part of this code: a Procore link is answered
	/// ProcoreException, and no Procore file is kept in the link cache (GC removes none).
	/// </summary>
	public static partial class Procore
	{
		public const string ExternalServiceName = "procore";

		public class FileVersion
		{
			public long id { get; set; }
		}

		public class File
		{
			public long id { get; set; }
			public string name { get; set; }
			public List<FileVersion> file_versions { get; set; }
			public FileVersion LastVersion { get { return file_versions == null || file_versions.Count == 0 ? null : file_versions[file_versions.Count - 1]; } }
		}

		public static void RequestLinkDownload(ralveto.Project project, Marker.ZENROVEXLink link, Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> answer,
			ralveto.Project.ZENROVEXLink.FileDownloadSrc src = ralveto.Project.ZENROVEXLink.FileDownloadSrc.User, bool answerToMainThread = true, int timeout = 0,
			ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
		{
			if (answer == null)
				return;
			var res = new ResultInfo(Result.ProcoreException, "Procore links are not available");
			if (answerToMainThread)
				MainThreadActions.Add(() => answer(project, res, null, null, null, null));
			else
				answer(project, res, null, null, null, null);
		}

		public static List<ralveto.Project.GCLastOpenFile> GC(ralveto.Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, List<ralveto.Project.IContent> all_content)
		{
			return new List<ralveto.Project.GCLastOpenFile>();
		}
	}
}
