using System;
using System.Collections.Generic;
using System.Threading;
using LitJson;
using ralveto;
using vim;
using amazon.lib.Notifier;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
		/// <summary>
		/// The issues of a cloud project on the server (vim.Marker.api takes it at start-up,
		/// Win.Configure): each operation of MarkerAPI is one call of the web API, made on a pool
		/// thread and answered on the main thread. Issues travel in SMarker's JSON form, each
		/// field with its timestamp; the files MarkerAPI prepared for the upload go with them.
		/// </summary>
		public class MarkersWeb : MarkerAPI.Web
		{
			bool enabled = true;

			public override bool MarkerWebOperationEnabled()
			{
				return UserInfo.IsLogin && Web.LastConnected;
			}

			/// <summary>Uploads and list syncs also need the project's notification room (as MiscFilesWeb does), except on A360.</summary>
			public override bool MarkerOperationEnabled()
			{
				return enabled && MarkerWebOperationEnabled()
					&& (HostApp.id == HostApp.Id.A360 || (NetworkBaseClient.Instance != null && NetworkBaseClient.Instance.IsReady));
			}

			/// <summary>A project opened read-only sends nothing.</summary>
			public override void MarkerOperationEnable(bool enable)
			{
				enabled = enable;
			}

			public override void MarkerOperationExec(SMarkerOperation op, Action<SMarkerOperation> answer)
			{
				ThreadPool.QueueUserWorkItem(_ =>
				{
					var res = Try(() => exec(op), "MarkerOperationExec " + op.code, 1);
					op.result = new SMarkerOperation.Result(res);
					// The whole change list comes in one answer.
					if (op.code == SMarkerOperation.Code.GetChanges) op.sync_complete = true;
					if (answer != null) MainThreadActions.Add(() => answer(op));
				});
			}

			static ResultInfo exec(SMarkerOperation op)
			{
				ResultInfo res;
				JsonData data = null;
				string project = op.projectReference.BucketName;
				string issue = op.in_marker != null ? op.in_marker.guid : "";
				switch (op.code)
				{
					case SMarkerOperation.Code.Add:
						data = Web.Upload(Web.Methods.issueAdd, files(op.in_marker.snapshot, null), out res, Web.PROJECT_ID_TAG, project, Web.ISSUE_ID_TAG, issue,
							"data", SMarker.ToJson(op.in_marker, true, false), "comments", SMarker.ToJson(op.in_marker.comments ?? new List<SMarker.Comment>(), false));
						if (res.IsOk) op.out_marker = SMarker.FromJson(data);
						break;
					case SMarkerOperation.Code.Get:
						data = Web.Request(Web.Methods.issueGet, out res, Web.PROJECT_ID_TAG, project, Web.ISSUE_ID_TAG, issue);
						if (res.IsOk) op.out_marker = SMarker.FromJson(data);
						break;
					case SMarkerOperation.Code.Change:
						data = Web.Upload(Web.Methods.issueEdit, files(op.in_marker.snapshot, null), out res, Web.PROJECT_ID_TAG, project, Web.ISSUE_ID_TAG, issue, "data", SMarker.ToJson(op.in_marker, true, false));
						if (res.IsOk) op.out_marker = SMarker.FromJson(data);
						break;
					case SMarkerOperation.Code.Delete:
						Web.Request(Web.Methods.issueRemove, out res, Web.PROJECT_ID_TAG, project, Web.ISSUE_ID_TAG, issue);
						break;
					case SMarkerOperation.Code.AddComments:
						data = Web.Upload(Web.Methods.issueCommentsAdd, files(null, op.in_comments), out res, Web.PROJECT_ID_TAG, project, Web.ISSUE_ID_TAG, issue, "comments", SMarker.ToJson(op.in_comments, false));
						if (res.IsOk) op.out_comments = SMarker.CommentsFromJson(data["comments"]);
						break;
					case SMarkerOperation.Code.GetComments:
						data = Web.Request(Web.Methods.issueGetComments, out res, Web.PROJECT_ID_TAG, project, Web.ISSUE_ID_TAG, issue, "from", op.from_last_order_comments.ToString());
						if (res.IsOk)
						{
							op.out_marker = SMarker.FromJson(data["issue"]);
							op.out_comments = SMarker.CommentsFromJson(data["comments"]);
						}
						break;
					case SMarkerOperation.Code.GetChanges:
						data = Web.Request(Web.Methods.issueGetChanges, out res, Web.PROJECT_ID_TAG, project, "synchronized", op.synchronized ?? START_SYNC_TIME);
						if (res.IsOk)
						{
							op.sync_full = op.synchronized == null || op.synchronized == START_SYNC_TIME;
							op.out_markers = SMarker.ListFromJson(data["issues"]);
							op.tags = SMarker.TagsFromJson(data);
							op.synchronized = (string)data["synchronized"];
						}
						break;
					case SMarkerOperation.Code.Readed:
					case SMarkerOperation.Code.ReadedComments:
						Web.Request(Web.Methods.issueRead, out res, Web.PROJECT_ID_TAG, project, Web.ISSUE_ID_TAG, issue);
						break;
					case SMarkerOperation.Code.AddTags:
					case SMarkerOperation.Code.EditTags:
					case SMarkerOperation.Code.DelTags:
						string edit = op.code == SMarkerOperation.Code.AddTags ? "add" : op.code == SMarkerOperation.Code.EditTags ? "rename" : "remove";
						Web.Request(Web.Methods.issueTagsEdit, out res, Web.PROJECT_ID_TAG, project, "op", edit, "tags", JsonMapper.ToJson(op.tags), "tag", op.new_tag ?? "");
						break;
					default:
						return new ResultInfo(Result.WrongParameters, "issue operation " + op.code);
				}
				// An issue the server no longer has is skipped by the upload queue.
				if (res.res == Result.DataNotFound && op.in_marker != null)
					res = new ResultInfo(Result.NoSuchMarker, res.info);
				return res;
			}

			/// <summary>
			/// The files MarkerAPI's upload prepared (uploadStep): the snapshot as "snapshot", a comment's
			/// attachment or markups picture under the comment's uuid, each with its MIME type; null when none.
			/// </summary>
			static List<Web.MultipartFormDataItem> files(SMarker.Snapshot snapshot, List<SMarker.Comment> comments)
			{
				var items = new List<Web.MultipartFormDataItem>();
				if (snapshot != null && !string.IsNullOrEmpty(snapshot.data_path_original))
					items.Add(new Web.MultipartFormDataItem { name = "snapshot", filename = snapshot.filename, content_type = snapshot.data_mime_type, content_file_path = snapshot.data_path_original });
				foreach (var c in comments ?? new List<SMarker.Comment>())
					if (!string.IsNullOrEmpty(c.data_path_original))
						items.Add(new Web.MultipartFormDataItem { name = c.guid, filename = c.filename, content_type = c.mime_type, content_file_path = c.data_path_original });
				return items.Count > 0 ? items : null;
			}

			/// <summary>A snapshot or attachment fetched by its link, as the project's other files are (MiscFilesWeb's download).</summary>
			public override void Request_DownloadFile(string url, string outputFileName, Action<ResultInfo> answer, ProgressAsyncInterface progress = null)
			{
				new MiscFilesWeb().Request_DownloadFile(url, outputFileName, res => { if (answer != null) answer(new ResultInfo(res)); });
			}

			public override void Request_ProjectTeam(ProjectReference projectReference, Action<ResultInfo, ProjectReference, List<Project.TeamUser>> answer)
			{
				RevisionControl.Request_ProjectTeam(projectReference, (res, reference, team) => answer(new ResultInfo(res), reference, team ?? new List<Project.TeamUser>()));
			}

			public override void Request_ProjectPermissions(ProjectReference projectReference, Action<ResultInfo, ProjectReference, SPermissions> answer)
			{
				ThreadPool.QueueUserWorkItem(_ =>
				{
					BelbevikProjectInfo header = null;
					var res = Try(() => BelbevikProject.GetHeader(projectReference, out header), "Request_ProjectPermissions", 1);
					MainThreadActions.Add(() => answer(res, projectReference, header != null ? header.Permisions : null));
				});
			}

			public override void Request_ProjectTags(ProjectReference projectReference, Action<ResultInfo, ProjectReference, List<string>> answer)
			{
				ThreadPool.QueueUserWorkItem(_ =>
				{
					List<string> tags = null;
					var res = Try(() =>
					{
						ResultInfo r;
						var data = Web.Request(Web.Methods.projectGet, out r, Web.PROJECT_ID_TAG, projectReference.BucketName);
						if (r.IsOk) tags = (List<string>)JsonMapper.TryToObject<List<string>>(JsonMapper.ToJson(data["issueTags"]));
						return r;
					}, "Request_ProjectTags", 1);
					MainThreadActions.Add(() => answer(res, projectReference, tags));
				});
			}

			/// <summary>A new Procore RFI made of the uploaded issues (MarkerAPI.RequestProcoreCreate); the answer is its link.</summary>
			public override void Request_ProcoreCreate(ProjectReference projectReference, string subject, string question, string manager, List<string> marker_guids, Action<ResultInfo, ProjectReference, string> answer)
			{
				ThreadPool.QueueUserWorkItem(_ =>
				{
					string link = null;
					var res = Try(() =>
					{
						ResultInfo r;
						var data = Web.Request(Web.Methods.issueRfiCreate, out r, Web.PROJECT_ID_TAG, projectReference.BucketName,
							"subject", subject, "question", question, "manager_id", manager ?? "", "issues", JsonMapper.ToJson(marker_guids));
						if (r.IsOk) link = (string)data["link"];
						return r;
					}, "Request_ProcoreCreate", 1);
					MainThreadActions.Add(() => answer(res, projectReference, link));
				});
			}
		}
	}
}
