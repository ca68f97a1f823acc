using System;
using System.Collections.Generic;
using LitJson;
using ralveto;
using vim;

namespace amazon.lib
{
	/// <summary>
	/// The viewer's side of Procore: the user's connection (made in the browser through the cloud, like
	/// Box's), the companies and projects of the account, the link of the open project to a Procore
	/// project and the folders of its documents; all through the cloud's web API.
	/// </summary>
	public static partial class Procore
	{
		public class Company
		{
			public long id;
			public string Name;
		}

		public class Project
		{
			public long id;
			public string Name;
		}

		public class Folder
		{
			public long? id;
			public long? parent_id;
			public string name;
			public bool is_root;
			public List<Folder> folders = new List<Folder>();
			public List<File> files = new List<File>();
		}

		public static bool IsLoggedIn { get; private set; }
		public static event Action OnLoggedIn;
		public static event Action OnLoggedOut;
		public static string UserName { get; private set; }
		public static string UserLogin { get; private set; }

		internal static void setLogged(bool loggedIn, string name, string login)
		{
			if (IsLoggedIn == loggedIn)
				return;
			IsLoggedIn = loggedIn;
			UserName = name;
			UserLogin = login;
			try
			{
				var ev = loggedIn ? OnLoggedIn : OnLoggedOut;
				if (ev != null) ev();
			}
			catch (Exception e)
			{
				Log.Write(e.ToString());
			}
		}

		/// <summary>The page (with the user's ticket) where the user connects the account to Procore.</summary>
		public static string LoggedInUrl()
		{
			return Web.EvvirelDomain + Web.MakeMethodString(Web.Methods.procoreLoggedIn, true);
		}

		public static void RequestLoggedOut(Action<ResultInfo> answer)
		{
			MainThreadActions.Add(() => AccountManager.RequestExternalServiceConnectionDelete(ExternalServiceName, answer));
		}

		static ResultInfo checkLogin()
		{
			return IsLoggedIn ? ResultInfo.Ok : new ResultInfo(Result.ErrorNotLogged, "LoggedOut Procore");
		}

		/// <summary>Runs a request when logged in and answers on the main thread with what read makes of the answer's data.</summary>
		static void request<T>(Web.Methods method, Func<JsonData, T> read, Action<ResultInfo, T> answer, params string[] nameValuePairs)
		{
			ResultInfo login = checkLogin();
			if (!login.IsOk)
			{
				if (answer != null) MainThreadActions.Add(() => answer(login, default(T)));
				return;
			}
			Web.RequestTry(method, (res, data, sync) =>
			{
				T value = default(T);
				if (res.IsOk && data != null)
				{
					try { value = read(data); }
					catch (Exception e) { res = new ResultInfo(Result.BadResponse, e.Message, e); }
				}
				if (answer != null) MainThreadActions.Add(() => answer(res, value));
			}, nameValuePairs);
		}

		static string str(JsonData data, string key)
		{
			string s;
			return data.TryGetValue(key, out s) ? s : null;
		}

		static long? id(JsonData data, string key)
		{
			if (!data.IsObject || !data.Keys.Contains(key) || data[key] == null) return null;
			long v;
			return long.TryParse(data[key].ToString(), out v) ? v : (long?)null;
		}

		static List<T> list<T>(JsonData data, string key, Func<JsonData, T> read)
		{
			var result = new List<T>();
			if (data != null && data.IsObject && data.Keys.Contains(key) && data[key] != null && data[key].IsArray)
				foreach (JsonData item in data[key])
					result.Add(read(item));
			return result;
		}

		static File readFile(JsonData f)
		{
			var file = new File { id = id(f, "id") ?? 0, name = str(f, "name"), file_versions = new List<FileVersion>() };
			foreach (var v in list(f, "file_versions", v => new FileVersion { id = id(v, "id") ?? 0 }))
				file.file_versions.Add(v);
			return file;
		}

		static Folder readFolder(JsonData f)
		{
			bool root;
			f.TryGetValue("is_root", out root);
			return new Folder
			{
				id = id(f, "id"),
				parent_id = id(f, "parent_id"),
				name = str(f, "name"),
				is_root = root,
				folders = list(f, "folders", readFolder),
				files = list(f, "files", readFile),
			};
		}

		/// <summary>The companies the user's Procore account belongs to.</summary>
		public static void RequestCompanies(Action<ResultInfo, List<Company>> answer)
		{
			request(Web.Methods.procoreCompanies, data => list(data, "companies", c => new Company { id = id(c, "id") ?? 0, Name = str(c, "name") }), answer);
		}

		/// <summary>The Procore projects of a company.</summary>
		public static void RequestProjects(long companyId, Action<ResultInfo, List<Project>> answer)
		{
			request(Web.Methods.procoreProjects, data => list(data, "projects", p => new Project { id = id(p, "id") ?? 0, Name = str(p, "name") }), answer,
				"company_id", companyId.ToString());
		}

		/// <summary>Runs a change of the open project's link (the user needs the right op), then updates its external links.</summary>
		static void changeLink(Marker.OP op, Web.Methods method, Action<ResultInfo> answer, params string[] nameValuePairs)
		{
			MainThreadActions.Add(() =>
			{
				ralveto.Project prj = UserInfo.Project;
				if (prj == null || prj.IsLocal || !prj.IsEnable(op))
				{
					if (answer != null) answer(new ResultInfo(Result.NoPremissions));
					return;
				}
				var pairs = new List<string> { Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName };
				pairs.AddRange(nameValuePairs);
				request<JsonData>(method, data => data, (res, data) =>
				{
					if (res.IsOk && data != null && data.IsObject && data.Keys.Contains("external_links"))
						prj.onExternalLinksChanged(AccountManager.ProjectExternalLinksFromJson(data["external_links"]));
					if (answer != null) answer(res);
				}, pairs.ToArray());
			});
		}

		public static void RequestAttachCurrentProjectToProcore(Company company, Project project, Action<ResultInfo> answer)
		{
			if (company == null || project == null)
			{
				if (answer != null) MainThreadActions.Add(() => answer(new ResultInfo(Result.InvalidParameters)));
				return;
			}
			changeLink(Marker.OP.AttachProjectToProcore, Web.Methods.projectAttachProcore, answer,
				"company_id", company.id.ToString(), "procore_project_id", project.id.ToString());
		}

		public static void RequestDetachCurrentProjectFromProcore(Action<ResultInfo> answer)
		{
			changeLink(Marker.OP.DetachProjectFromProcore, Web.Methods.projectDetachProcore, answer);
		}

		/// <summary>Which of the open project's data go to Procore: coordination issues, documents.</summary>
		public static void RequestChangeConnectionSettings(bool coordinationIssues, bool documents, Action<ResultInfo> answer)
		{
			changeLink(Marker.OP.ChangeProjectConnectionToProcore, Web.Methods.projectChangeSettingsProcore, answer,
				"coordination_issues", coordinationIssues ? "1" : "0", "documents", documents ? "1" : "0");
		}

		/// <summary>A folder of the documents of the project's Procore project (null id: the documents' root).</summary>
		public static void RequestFolderInfo(ralveto.Project project, long? folderId, Action<ralveto.Project, ResultInfo, Folder> answer)
		{
			if (project == null || project.IsLocal)
			{
				if (answer != null) MainThreadActions.Add(() => answer(project, new ResultInfo(Result.InvalidParameters), null));
				return;
			}
			request(Web.Methods.procoreFolder, readFolder, (res, folder) => { if (answer != null) answer(project, res, folder); },
				Web.PROJECT_ID_TAG, project.GetProjectReference().BucketName, "folder_id", folderId.HasValue ? folderId.Value.ToString() : "");
		}

		/// <summary>
		/// Keeps the Procore files linked to the project's issues for offline use. Files are fetched like
		/// links (RequestLinkDownload), which this code cannot do: without a Procore connection there is
		/// nothing to fetch (Ok), with one the answer is ProcoreException.
		/// </summary>
		public static void RequestDownloadFilesMAO(ralveto.Project project, Action<ralveto.Project, ResultInfo> answer,
			Action<ralveto.Project, long?, long?, File, FileVersion, ResultInfo, Action<bool?>> skipRequest = null, ProgressAsyncInterface progress = null)
		{
			ResultInfo res = !IsLoggedIn || project == null || project.IsLocal ? ResultInfo.Ok : new ResultInfo(Result.ProcoreException, "Procore files are not available");
			if (answer != null)
				MainThreadActions.Add(() => answer(project, res));
		}
	}
}
