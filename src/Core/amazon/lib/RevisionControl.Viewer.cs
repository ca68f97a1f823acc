using System;
using System.IO;
using LitJson;
using ralveto;
using vim;

namespace amazon.lib
{
	/// <summary>
	/// Calls the viewer (016) makes on opening, detaching and leaving cloud projects, and on the
	/// signed-in user's data.
	/// </summary>
	public static partial class RevisionControl
	{
		public static bool IsCloudProject(ProjectReference reference)
		{
			return reference != null && reference.IsCloudProject();
		}

		/// <summary>The item of the projects list for the reference (cloud by bucket, local by file); null when it is not listed.</summary>
		public static ProjectItem GetProjectsListItem(ProjectReference reference)
		{
			if (reference == null)
				return null;
			return projectsList.Find(item => item.Reference.EqualsCloudOrLocal(reference));
		}

		/// <summary>
		/// True when the cloud project has a full local copy (its whole content was loaded once), so opening
		/// it updates all content; with requireValidCloud it must also still be valid on the cloud.
		/// </summary>
		public static bool IsExistCloudProject(ProjectReference reference, bool requireValidCloud)
		{
			if (!IsCloudProject(reference))
				return false;
			ProjectItem item = GetProjectsListItem(reference);
			if (item == null || !item.HasCache || item.CacheLastLoadFull == default(DateTime))
				return false;
			return !requireValidCloud || item.IsValidCloud;
		}

		/// <summary>
		/// True when the cloud project is to be synchronized before it opens (ProjectOpener.SyncAndOpen: false
		/// stands for a local project that needs none): every cloud project, downloaded or not.
		/// </summary>
		public static bool CheckMarkerServiceForSynchronizationNeed(ProjectReference reference, int revision)
		{
			return IsCloudProject(reference);
		}

		/// <summary>
		/// Makes the local copy of a cloud project a local project (Project.CloudToLocal of its selected
		/// revision); the reference's file then opens as a local project.
		/// </summary>
		public static ResultInfo DetachFromCloud(ProjectReference reference)
		{
			if (!IsCloudProject(reference))
				return new ResultInfo(Result.InvalidParameters, "not a cloud project");
			return Try(() =>
			{
				Project project = OpenProject(reference, false);
				try
				{
					return project.CloudToLocal(-1);
				}
				finally
				{
					project.Dispose();
				}
			}, "DetachFromCloud");
		}

		/// <summary>Leaves a project shared with the user: the server drops the user from it, and the list drops it.</summary>
		public static Result UnsubscribeProject(string bucketName)
		{
			ResultInfo res = Try(() =>
			{
				ResultInfo info;
				Web.Request(Web.Methods.projectUnsubscribe, out info, Web.PROJECT_ID_TAG, bucketName);
				return info;
			}, "UnsubscribeProject");
			if (res.IsOk)
				MainThreadActions.Add(() => projectsListDoUnsubscribeProject(bucketName));
			return res.res;
		}

		/// <summary>The project's header from the server (fresh with reload, else possibly cached); answered on the main thread.</summary>
		public static void RequestGetProjectInfo(ProjectReference reference, bool reload, Action<ResultInfo, BelbevikProjectInfo> answer)
		{
			System.Threading.ThreadPool.QueueUserWorkItem(_ =>
			{
				BelbevikProjectInfo info = null;
				ResultInfo res = Try(() =>
				{
					if (reload)
						BelbevikProject.ClearProjectInfoCache();
					return BelbevikProject.GetHeader(reference, out info);
				}, "RequestGetProjectInfo");
				if (answer != null)
					MainThreadActions.Add(() => answer(res, info));
			});
		}

		/// <summary>The signed-in user's data (name, e-mail, avatar...); answered on the main thread, with null on failure.</summary>
		public static void RequestUserData(Action<Result, UserDataInfo> answer)
		{
			Web.RequestTry(Web.Methods.userGet, (res, data, completedSynchronously) =>
			{
				UserDataInfo info = null;
				if (res.IsOk && data != null)
				{
					info = new UserDataInfo();
					info.set(data);
					InvokeOnCurrentUserDataChanged(info);
				}
				if (answer != null)
					MainThreadActions.Add(() => answer(res.res, info));
			});
		}
			/// <summary>
		/// Edits the signed-in user's account: the fields given (firstname, lastname, email, receiveemails;
		/// a new password goes as "password" with "oldpassword"); answered on the main thread.
		/// </summary>
		public static void RequestUserEdit(System.Collections.Generic.Dictionary<string, string> fields, Action<ResultInfo> answer)
		{
			var pairs = new System.Collections.Generic.List<string>();
			if (fields != null)
				foreach (var f in fields)
				{
					pairs.Add(f.Key);
					pairs.Add(f.Value ?? "");
				}
			Web.RequestTry(Web.Methods.userEdit, (res, data, completedSynchronously) =>
			{
				if (res.IsOk && data != null && data.IsObject)
				{
					var info = new UserDataInfo();
					info.set(data);
					InvokeOnCurrentUserDataChanged(info);
				}
				if (answer != null)
					MainThreadActions.Add(() => answer(res));
			}, pairs.ToArray());
		}
	}
}
