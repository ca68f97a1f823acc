/*
 * Links a local revision database to a cloud project. It reads and caches the server's project
 * header. It commits a local edit branch by comparing it with the last committed revision,
 * compressing and uploading the changed files, and then posting revision metadata in chunks. It
 * pulls newer revisions page by page into the local database. Single-item, list and whole-project
 * downloads all lead to one RequestContent that shares a download among callers with the same key,
 * checks local files by hash, fetches through a presigned URL and decompresses. Branch types drive
 * both directions: EDIT for local work, UPLOADED while the server commits, UPDATED for fetched
 * rows not yet accepted, and COMMIT for accepted revisions.
 */
using System;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using LitJson;
using Newtonsoft.Json;
using amazon.lib.db;
using System.Runtime.InteropServices;
using vim;
using ralveto.db;

namespace amazon.lib
{
	class BelbevikProject : ralveto.Project
	{
		/// <summary>
		/// Holds the delegate that PostStatisticProject schedules for the next statistics post.
		/// While it is non-null, later Open events are dropped. doDispose removes it from the
		/// main-thread queue.
		/// </summary>
		private Action postStatisticProjectAction = null;

		/// <summary>
		/// _currentHeader and _data form a one-entry, process-wide cache of the last projectGet
		/// answer, matched by bucket name and user token. Both are read and written only under
		/// getHeaderLock and are cleared together by ClearProjectInfoCache.
		/// </summary>
		private static BelbevikProjectInfo _currentHeader;
		private static JsonData _data;
		private static object getHeaderLock = new object();

		#region Client & Access Token
		private WebStorage.Client _client = null;
		/// <summary>
		/// Returns null both when no client was assigned and when the assigned one has been
		/// disposed, so callers need only one null check. The setter does not dispose a client it
		/// replaces.
		/// </summary>
		internal WebStorage.Client client
		{
			get 
			{
				if (_client == null)
					return null;

				if (_client.IsDisposed == true)
					return null;

				return _client;
			}
			set { _client = value; }
		}
		#endregion Client & Access Token

		#region Open
		/// <summary>
		/// Private, so instances come only from OpenOrCreate, TryOpen or Open, each of which
		/// follows construction with the folder-storage call.
		/// </summary>
		private BelbevikProject(string path) : base(path)
		{
		}

		/// <summary>
		/// Creates the folder storage when it is missing. Unlike TryOpen, any failure reaches the
		/// caller as an exception.
		/// </summary>
		public static BelbevikProject OpenOrCreate(string pathOrName, string bucketName = null)
		{
			var project = new BelbevikProject(pathOrName);
			project.openOrCreateFolderStorage(bucketName);
			return project;
		}

		/// <summary>
		/// Same steps as Open, but any exception is logged and turned into a null return, so
		/// callers must check for null.
		/// </summary>
		public static BelbevikProject TryOpen(string pathOrName, string bucketName = null, bool readOnly = false)
		{
			try
			{
				var project = new BelbevikProject(pathOrName);
				project.openFolderStorage(bucketName, readOnly);
				return project;
			}
			catch (Exception ex)
			{
				Log.Write("{0}", ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// Opens existing folder storage. Exceptions from construction or opening propagate.
		/// </summary>
		public static BelbevikProject Open(string pathOrName, string bucketName = null, bool readOnly = false)
		{
			var project = new BelbevikProject(pathOrName);
			project.openFolderStorage(bucketName, readOnly);
			return project;
		}
		#endregion Open

		#region Screenshot
		/// <summary>
		/// Builds the cloud title for a preview image. For example, vimName "scene" and revision
		/// "0" give "scene/screen0.jpg", which isProjectPreviewTitle accepts.
		/// </summary>
		private string makeProjectPreviewTitle(string vimName, string revisionStr)
		{
			return vimName + "/screen" + revisionStr + ".jpg";
		}

		/// <summary>
		/// Accepts titles whose last path segment is "screen", then an integer, then four more
		/// characters. The trailing characters are not compared with ".jpg". Trace for
		/// "scene/screen12.jpg": the segment is "screen12.jpg", numLength = 12 - 6 - 4 = 2, and
		/// "12" parses, so the result is true. A title with no separator, one ending in a
		/// separator, or a segment "screen.jpg" (numLength 0) gives false.
		/// </summary>
		public static bool isProjectPreviewTitle(string title)
		{
			if (string.IsNullOrEmpty(title))
				return false;

			int slash = title.LastIndexOfAny(new char[] { '\\', '/' });
			if (slash < 0 || slash == title.Length - 1)
				return false;

			title = slash > 0 ? title.Substring(slash + 1) : title;
			if (title.StartsWith("screen"))
			{
				int numLength = title.Length - "screen".Length - ".jpg".Length;
				if (numLength > 0)
				{
					string num = title.Substring("screen".Length, numLength);
					int revision;
					if (int.TryParse(num, out revision))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Uploads the preview for the default scene under revision string "0".
		/// </summary>
		internal Result putSceneScreenshot()
		{
			return putSceneScreenshot("scene", "0", false);
		}

		/// <summary>
		/// Takes the .jpg stored beside vimName in the project's files. It posts it as a multipart
		/// "pic" field together with the project id and the title from makeProjectPreviewTitle.
		/// Upload failures are logged and returned.
		/// </summary>
		private Result putSceneScreenshot(string vimName, string revisionStr, bool bAsync = false)
		{
			DateTime modified;
			Result res = Result.OK;
			string title = makeProjectPreviewTitle(vimName, revisionStr);
			MemoryStream stream = this.ExtractFileToStream(ralveto.Utils.ChangeExtension(vimName, ".jpg"), out modified, false);
			// No stored image means there is nothing to preview, so this counts as success.
			if (stream == null)
				return Result.OK;

			var picItem = new Web.MultipartFormDataItem
			{
				content = stream,
				content_type = "image/jpeg",
				name = "pic",
				filename = "s1.jpg",
			};
			Web.Upload(Web.Methods.screenShotUploadPreview, new List<Web.MultipartFormDataItem> { picItem }, out res,
				new string[] {
					amazon.lib.Web.PROJECT_ID_TAG, this.Params.bucketName,
					"title", title
				});
			if (res != Result.OK)
				Log.Write("Error uploading screenshot [{0}]", res);
			return res;
		}
		#endregion Screenshot

		#region Header
		/// <summary>
		/// Overload for callers that do not need the raw JSON of the header.
		/// </summary>
		internal static ResultInfo GetHeader(ralveto.ProjectReference reference, out BelbevikProjectInfo header)
		{
			JsonData data;
			return GetHeader(reference, out header, out data);
		}

		/// <summary>
		/// Forces the next GetHeader to call the server. commitV4 calls it after changing the
		/// thumbnail or title, so the cached header cannot keep the old values.
		/// </summary>
		internal static void ClearProjectInfoCache()
		{
			lock (getHeaderLock)
			{
				_currentHeader = null;
				_data = null;
			}
		}

		/// <summary>
		/// Returns the project header for the reference's bucket. The shared cache is reused when
		/// it has more than 100 minutes left before Expired and belongs to the same user token and
		/// bucket. Otherwise projectGet is called; a Timeout is retried with a 500 ms pause, up to
		/// three attempts. The answer's revision, access, preview, license and permission fields
		/// are parsed, and the header plus a JSON copy are cached. Everything runs under
		/// getHeaderLock, so concurrent callers wait for one round trip instead of each sending a
		/// request.
		/// </summary>
		internal static ResultInfo GetHeader(ralveto.ProjectReference reference, out BelbevikProjectInfo header, out JsonData data)
		{
			string bucketName = reference.BucketName;
			data = null;
			// An empty bucket name returns an empty header and an error without touching the
			// cache.
			if (string.IsNullOrEmpty(bucketName))
			{
				header = new BelbevikProjectInfo(null, null);
				return new ResultInfo(Result.Error, "projectId is empty");
			}

			lock (getHeaderLock)
			{
				if (_currentHeader != null)
				{
					// Example: a cached header expiring 3 hours from now is reused, while one
					// expiring in 90 minutes is fetched again. Reused headers therefore always
					// keep at least 100 minutes of validity.
					TimeSpan left = _currentHeader.Expired - DateTime.Now;
					if (left.TotalMinutes > 100 &&
						vim.UserInfo.CurrentUser != null &&
						_currentHeader.UserToken == vim.UserInfo.CurrentUser.Token &&
						_currentHeader.bucketName == bucketName)
					{
						Log.Write("reusing projectGet, access = {0}", _currentHeader.accessLevel);
						// Callers get a deep copy made by a JSON round trip, so changing the
						// returned data cannot alter the cached _data.
						data = (_data == null) ? null : JsonMapper.ToObject(JsonMapper.ToJson(_data));
						header = _currentHeader;
						return new ResultInfo(Result.OK);
					}
				}

				using (var sw = new ralveto.Utils.LogStopwatch("GetHeader"))
				{
					// The cache is cleared before the request, so a failed fetch never leaves an
					// old header for the next caller.
					_currentHeader = null;
					_data = null;
					header = null;

					if (vim.UserInfo.CurrentUser == null)
					{
						header = new BelbevikProjectInfo(null, null) { bucketName = bucketName };
						header = _currentHeader;
						return new ResultInfo(Result.ErrorNotLogged);
					}

					var rp = new Web.RequestParams { amazon.lib.Web.PROJECT_ID_TAG, bucketName };
					int attempt = 0;
					int maxAttempts = 3;
					ResultInfo resInfo;
					// Outcomes of each attempt: OK leaves the loop. ErrorServer returns at once
					// without caching. Any other non-timeout error caches a placeholder header.
					// Timeout is retried: the first two timeouts are followed by a 500 ms sleep,
					// and the third returns Timeout.
					while (true)
					{
						data = Web.Request(Web.Methods.projectGet, out resInfo, rp.Get());
						if (resInfo.res == Result.OK)
							break;

						if (resInfo.res != Result.Timeout)
						{
							if (resInfo.res == Result.ErrorServer)
								return resInfo;

							// For errors other than server errors, a placeholder header with
							// access NONE is stored in the cache and returned through header.
							_currentHeader = new BelbevikProjectInfo(null, null)
							{
								bucketName = bucketName,
								accessLevel = ProjectAccess.NONE,
							};
							// Except for rights errors, access is recovered from the locally
							// cached team list. The first member whose e-mail matches the current
							// user's, compared case-insensitively, supplies the access level.
							if (resInfo.res != Result.ErrorServer && resInfo.res != Result.ErrorRights)
							{
								var team = vim.MarkerAPI.Cache.TeamLoad(reference);
								if (team != null)
								{
									foreach (var teamUser in team)
									{
										if (string.Compare(teamUser.EMail, vim.UserInfo.CurrentUserEMail, true) == 0)
										{
											_currentHeader.accessLevel = (ProjectAccess)teamUser.AccessLevel;
											break;
										}
									}
								}
							}
							header = _currentHeader;
							return resInfo;
						}

						if (++attempt >= maxAttempts)
							return new ResultInfo(Result.Timeout);

						Thread.Sleep(500);
					}

					// _data keeps its own JSON copy, so later edits to the data given back through
					// the out parameter do not reach the cache.
					_data = JsonMapper.ToObject(JsonMapper.ToJson(data));

					JsonData author = null;
					JsonData revision = data["revision"];
					// A response without a revision object is rejected as a server error. The
					// cache stays empty because it was cleared above.
					if (revision != null)
					{
						author = revision["author"];
					}
					else
					{
						return new ResultInfo(Result.ErrorServer, "No revision data");
					}

					ProjectAccess accessLevel = WebStorage.User.readAccessLevel(data, "accessLevel");
					JsonData preview = data["preview"];
					string previewLink = (preview != null) ? (string)preview : null;
					preview = data["smallPreview"];
					string smallPreviewLink = (preview != null) ? (string)preview : null;

					// localPath is read only when the server marks the project as local; otherwise
					// localStorage stays null.
					bool isLocal;
					data.TryGetValue("isLocal", out isLocal);
					string localPath = null;
					if (isLocal)
						data.TryGetValue("localPath", out localPath);

					header = new BelbevikProjectInfo(previewLink, smallPreviewLink)
					{
						bucketName = data["id"].ToString(),
						Name = (string)data["title"],
						accessLevel = accessLevel,
						localStorage = localPath,
					};
					data.TryGetValue("uuid", out header.uuid);
					data.TryGetValue("abbreviate", out header.abbreviate);
					data.TryGetValue("frozen", out header.suspended);
					data.TryGetValue("archived", out header.archived);
					// A missing viewpoint is stored as -1.
					if (!data.TryGetValue("viewpoint", out header.viewpoint))
						header.viewpoint = -1;

					JsonData member;
					JsonData license;
					// memberLicenseId becomes -1 only when a member.license object exists but has
					// no id. If member or license is absent, the field keeps its default.
					if (data.TryGetValue("member", out member) &&
						member.TryGetValue("license", out license) &&
						!license.TryGetValue("id", out header.memberLicenseId))
					{
						header.memberLicenseId = -1;
					}
					data.TryGetValue("license_id", out header.license_id);
					int licenseRole = 0;
					// A licenseRole value is cast straight to the user role enum when present;
					// otherwise license_role keeps its default.
					if (data.TryGetValue("licenseRole", out licenseRole))
						header.license_role = (vim.UserInfo.UserRole)licenseRole;

					ProjectRevision rev = header.revision;
					rev.number = (int)revision["number"];
					rev.size = (long)revision["size"];
					rev.author.fullName = WebStorage.User.GetFullName(author);
					rev.author.id = (int)author["id"];
					rev.description = (string)revision["description"];
					// The description is tried in two formats. The starred form written by
					// writeParamsToDesc fills desc4; the plain JSON form fills desc. When plain
					// JSON fails (which includes every starred description) and project_version
					// compares below "v4.00", the older fields are read from separate revision
					// keys. Each optional revision number there defaults to -1. A missing or
					// mistyped required key drops the remaining fields silently through the empty
					// catch.
					readParamsFromDesc(rev.description, out rev.desc4);
					if (!readParamsFromDesc(rev.description, out rev.desc))
					{
						try
						{
							rev.desc.projectVersion = (string)revision["project_version"];
							if (string.Compare(rev.desc.projectVersion, "v4.00") < 0)
							{
								JsonData sceneRevision = revision["sceneRevision"];
								if (sceneRevision != null)
									rev.desc.vimedRevision = (int)sceneRevision;
								rev.desc.camPos = (string)revision["campos"];
								rev.desc.vimedCRC = (int)revision["vimed_crc"];
								rev.desc.viewerRevision = (int)revision["viewerRevision"];
								rev.desc.vimedRevision = (int)revision["vimedRevision"];
								rev.desc.size = (int)revision["revision_size"];

								JsonData skyRevision = revision["skyRevision"];
								if (skyRevision != null)
									rev.desc.skyRevision = (int)skyRevision;
								else
									rev.desc.skyRevision = -1;

								JsonData watermarkRevision = revision["watermarkRevision"];
								if (watermarkRevision != null)
									rev.desc.watermarkRevision = (int)watermarkRevision;
								else
									rev.desc.watermarkRevision = -1;

								JsonData settingsRevision = revision["settingsRevision"];
								if (settingsRevision != null)
									rev.desc.settingsRevision = (int)settingsRevision;
								else
									rev.desc.settingsRevision = -1;
							}
						}
						catch
						{
						}
					}
					rev.date = RevisionControl.getDate(revision["created"]);

					// The header is cached before its permissions, tags and links are filled.
					// These are set on the same object, so the cached entry receives them too.
					_currentHeader = header;
					sw.ExtInfo = string.Format("access = {0}", _currentHeader.accessLevel);

					JsonData permissions;
					if (data.TryGetValue("permissions", out permissions))
					{
						// Every permission entry starts as allowed for author and assignee but not
						// for other users. PermissionsFromJson then overwrites entries from the
						// server's permissions object. The list holds 67 entries.
						var perms = new vim.SPermissions();
						perms.ops = new List<vim.SPermission>(67);
						for (int i = 0; i < 67; i++)
						{
							perms.ops.Add(new vim.SPermission { author = true, assigned = true, user = false });
						}
						perms.email = vim.UserInfo.CurrentUserEMail;
						vim.SMarker.PermissionsFromJson(permissions, perms);
						header.Permisions = perms;
					}

					JsonData issueTags;
					if (data.TryGetValue("issueTags", out issueTags) && issueTags != null)
					{
						// Tags are converted by serialising the JSON array again and mapping the
						// text to a list of strings.
						header.markerTags = (List<string>)JsonMapper.TryToObject<List<string>>(JsonMapper.ToJson(issueTags));
					}

					JsonData externalLinks;
					if (data.TryGetValue("externalLinks", out externalLinks) && externalLinks != null)
					{
						// The current user's e-mail is stamped onto the parsed external links when
						// parsing produced them.
						header.ExternalLinks = AccountManager.ProjectExternalLinksFromJson(externalLinks);
						if (header.ExternalLinks != null)
							header.ExternalLinks.email = vim.UserInfo.CurrentUserEMail;
					}

					return new ResultInfo(Result.OK);
				}
			}
		}

		/// <summary>
		/// Serialises the descriptor as JSON text prefixed with "*". This is the form
		/// readParamsFromDesc(string, out RevisionDesc4) reads back, and the form that the
		/// plain-JSON overload cannot parse.
		/// </summary>
		private static string writeParamsToDesc(RevisionDesc4 desc)
		{
			return "*" + JsonMapper.ToJson(desc);
		}

		/// <summary>
		/// Drops the first character and parses the rest as RevisionDesc4; it does not check that
		/// the dropped character is "*". Null, empty and one-character strings, and any parse
		/// failure, give false with a default descriptor.
		/// </summary>
		internal static bool readParamsFromDesc(string desc, out RevisionDesc4 revDesc)
		{
			try
			{
				if (string.IsNullOrEmpty(desc) || desc.Length < 2)
				{
					revDesc = default(RevisionDesc4);
					return false;
				}
				revDesc = JsonMapper.ToObject<RevisionDesc4>(desc.Substring(1));
			}
			catch
			{
				revDesc = default(RevisionDesc4);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Parses the whole string as JSON. A non-object or a parse error gives false with a
		/// default value. Sky, watermark and settings revision numbers missing from the JSON are
		/// set to -1 after mapping, so callers can tell "absent" from a real 0.
		/// </summary>
		internal static bool readParamsFromDesc(string desc, out RevisionDesc revDesc)
		{
			try
			{
				JsonData json = JsonMapper.ToObject(desc);
				if (!json.IsObject)
				{
					revDesc = default(RevisionDesc);
					return false;
				}

				string value;
				bool hasSky = json.TryGetValue("skyRevision", out value);
				bool hasWatermark = json.TryGetValue("watermarkRevision", out value);
				bool hasSettings = json.TryGetValue("settingsRevision", out value);
				revDesc = JsonMapper.ToObject<RevisionDesc>(desc);
				if (!hasSky)
					revDesc.skyRevision = -1;
				if (!hasWatermark)
					revDesc.watermarkRevision = -1;
				if (!hasSettings)
					revDesc.settingsRevision = -1;
			}
			catch
			{
				revDesc = default(RevisionDesc);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns ErrorNoUser for a null user and Ok for any other.
		/// </summary>
		internal ResultInfo GetCheckLimits(WebStorage.User user)
		{
			if (user == null)
				return new ResultInfo(Result.ErrorNoUser);
			return ResultInfo.Ok;
		}
		#endregion Header

		#region Content Download queue
		/// <summary>
		/// Static map from request key to the callbacks waiting on that download, shared by every
		/// project. The core RequestContent adds to it, and its doAnswer removes the whole list
		/// before calling each callback. All access holds a lock on the dictionary.
		/// </summary>
		static Dictionary<string, List<Action<ResultInfo, string>>> requestsContent = new Dictionary<string, List<Action<ResultInfo, string>>>();

		/// <summary>
		/// Routes a cloud link download to the helper for its provider string ("procore", "box" or
		/// "forge", compared case-sensitively). It adapts the helper's six-argument callback to
		/// answer's three. A null answer makes the call do nothing; a null link or unknown provider
		/// is reported through answer as ErrorInvalidArgument. Links that are not already the
		/// concrete vim.Marker type are rebuilt from link.create(), so every helper receives that
		/// type.
		/// </summary>
		public override void RequestContent(
			ZENROVEXLink link, 
			ZENROVEXLink.FileDownloadSrc src,
			int timeout,
			Action<ResultInfo, string, CDEsCache.FileExt> answer, 
			ralveto.ProgressAsyncInterface progress = null, 
			int numAttemps = -1, 
			int priority = 1,
			long max_size = -1)
		{
			if (answer == null)
				return;

			if (link == null)
			{
				answer(new ResultInfo(Result.ErrorInvalidArgument, "ZENROVEXLink == null"), null, null);
				return;
			}

			var linkConcrete = link as vim.Marker.ZENROVEXLink;
			if (linkConcrete == null)
				linkConcrete = new vim.Marker.ZENROVEXLink(link.create());

			// downloading into common zenrovex cache

			if (string.Equals(link.Provider, "procore"))
			{
				Procore.RequestLinkDownload(
					this,
					linkConcrete,
					(prj, resInfo, path, file, file_version, fileExt) =>
					{
						answer(resInfo, path, fileExt);
					},
					src,
					false,
					timeout,
					progress,
					numAttemps,
					priority,
					max_size);
			}
			else if (string.Equals(link.Provider, "box"))
			{
				Box.RequestLinkDownload(
					this,
					linkConcrete,
					(prj, resInfo, path, file, file_version, fileExt) =>
					{
						answer(resInfo, path, fileExt);
					},
					src,
					false,
					timeout,
					progress,
					numAttemps,
					priority,
					max_size);
			}
			else if (string.Equals(link.Provider, "forge"))
			{
				Forge.RequestLinkDownload(
					this,
					linkConcrete,
					(prj, resInfo, path, file, file_version, fileExt) =>
					{
						answer(resInfo, path, fileExt);
					},
					src,
					false,
					timeout,
					progress,
					numAttemps,
					priority,
					max_size);
			}
			else
			{
				var message = string.Format("Unknown provider: '{0}'", link.Provider);
				answer(new ResultInfo(Result.ErrorInvalidArgument, message), null, null);
			}
		}

		/// <summary>
		/// Computes, without downloading, where the provider cache would hold the file for link. It
		/// uses the file JSON stored in the provider cache tables. The result is null for a null
		/// link, an unknown provider, or no cached row. Lookups run inside rollback transactions,
		/// so nothing is written.
		/// </summary>
		public override string GetCacheFilePath(ZENROVEXLink link)
		{
			if (link == null)
				return null;

			string path = null;
			if (link.Provider == "procore")
			{
				var cache = base.cdesCache;
				cache.try_transaction_rollback((dbc) =>
				{
					long c_id = 0;
					long p_id = 0;

					// Ids that are missing or do not parse stay 0. Zero triggers the fallback to
					// the project's own procore external link ids.
					if (link.CompanyId != null)
						long.TryParse(link.CompanyId, out c_id);
					if (link.ProjectId != null)
						long.TryParse(link.ProjectId, out p_id);

					if (c_id == 0 || p_id == 0)
					{
						if (this.Params != null && this.Params.ExternalLinks != null && this.Params.ExternalLinks.procore != null)
						{
							c_id = this.Params.ExternalLinks.procore.externalCompanyId;
							p_id = this.Params.ExternalLinks.procore.relatedId;
						}
					}

					// FileId is parsed with long.Parse, so a non-numeric id throws inside the
					// transaction delegate.
					long file_id = long.Parse(link.FileId);
					var fileInfo = dbc.Table<CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id && row.project_id == p_id && row.file_id == file_id).FirstOrDefault();
					if (fileInfo != null && !String.IsNullOrEmpty(fileInfo.body))
					{
						var file = JsonConvert.DeserializeObject<Procore.File>(fileInfo.body);
						// The cache name joins company, project, file and latest version ids with
						// underscores, for example 12_34_56_78, under the "procore" folder of the
						// cache.
						var ext = string.Format("{0}_{1}_{2}_{3}", c_id, p_id, file.id, file.LastVersion.id);
						var prcrFolder = Path.Combine(cache.Folder, "procore");
						path = Path.Combine(prcrFolder, ext);
					}
					return ResultInfo.Ok;
				});
			}
			else if (link.Provider == "box")
			{
				var cache = base.cdesCache;
				cache.try_transaction_rollback((dbc) =>
				{
					var fileInfo = dbc.Table<CDEsCache.boxFileInfo>().Where(row => row.file_id == link.FileId).FirstOrDefault();
					if (fileInfo != null && !String.IsNullOrEmpty(fileInfo.body))
					{
						var file = JsonConvert.DeserializeObject<Box.File>(fileInfo.body);
						// Box cache names join the file id and file version id, for example 56_78,
						// under the "box" folder.
						var ext = string.Format("{0}_{1}", file.id, file.file_version.id);
						var boxFolder = Path.Combine(cache.Folder, "box");
						path = Path.Combine(boxFolder, ext);
					}
					return ResultInfo.Ok;
				});
			}
			else if (link.Provider == "forge")
			{
				var cache = base.cdesCache;
				cache.try_transaction_rollback((dbc) =>
				{
					// A link without a project id falls back to the project's forge external link
					// id.
					string project_id = link.ProjectId;
					if (String.IsNullOrEmpty(project_id))
					{
						if (this.Params != null && this.Params.ExternalLinks != null && this.Params.ExternalLinks.forge != null)
						{
							project_id = this.Params.ExternalLinks.forge.relatedIdString;
						}
					}

					var fileInfo = dbc.Table<CDEsCache.forgeItemInfo>().Where(row => row.project_id == project_id && row.item_id == link.FileId).FirstOrDefault();
					if (fileInfo != null && !String.IsNullOrEmpty(fileInfo.body))
					{
						var answerItemInfo = new Forge.AnswerItemInfo(fileInfo.body);
						var ext = cache.ForgeFileName(project_id, answerItemInfo.item.id, answerItemInfo.item.version.id, false);
						var prcrFolder = Path.Combine(cache.Folder, "forge");
						path = Path.Combine(prcrFolder, ext);
					}
					return ResultInfo.Ok;
				});
			}

			return path;
		}
		#endregion Content Download queue

		#region RightChangesCheck
		/// <summary>
		/// Decides whether the current edit branch holds only changes the user may make. Each block
		/// runs only when IsEnable reports its operation as disabled, and returns false on the
		/// first change of that kind; true means nothing forbidden was found. Non-edit branches
		/// always give false. commitV4 refuses to commit on false, and Prj4_RightChangesRollback
		/// undoes the same categories.
		/// </summary>
		public bool Prj4_RightChangesCheck()
		{
			if (this.currentProjectRev.branch_type != ralveto.db.ProjectBranchType.EDIT)
				return false;

			ralveto.db.ProjectRev cur = this.currentProjectRev;

			// Without this permission, a title change, a home viewpoint change or any thumbnail
			// content row in the current revision blocks the commit.
			if (!this.IsEnable(Marker.OP.PROJECT_ZENROVEX_THUMBNAIL))
			{
				if (this.Prj4_PropAsBool(ralveto.db.ProjectPropType.CHANGES_TITLE) == true)
					return false;

				if (this.Prj4_PropAsBool(ralveto.db.ProjectPropType.CHANGES_IS_HOME_VIEWPOINT) == true)
					return false;

				bool ok = true;
				ResultInfo resInfo = this.try_transaction_rollback((dbc) =>
				{
					var resThumb = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id && row.content_type == ralveto.db.ContentType.ZENROVEX_THUMBNAIL);
					if (resThumb != null && resThumb.Count() > 0)
					{
						ok = false;
						return ResultInfo.Ok;
					}

					return ResultInfo.Ok;
				});
				if (ok == false)
					return false;
			}

			// Without this permission, any track touched by the current revision, or any removed
			// track, blocks the commit.
			if (!this.IsEnable(Marker.OP.VIEWER_USER_ENTRY_SKY))
			{
				var tracks = this.GetTracks();
				if (tracks != null)
				{
					foreach (Track track in tracks)
					{
						var ccs = track.GetContentRevisionIds();
						if (ccs.Contains(cur.id))
							return false;
					}
				}

				var tracksRemoved = this.getDocumentsRemoved(ralveto.db.DocumentType.TRACK);
				if (tracksRemoved.Count > 0)
					return false;
			}

			// A viewpoint touched by the current revision, or any removed viewpoint or viewpoint
			// part, blocks the commit.
			if (!this.IsEnable(Marker.OP.VIEWER_USER_ENTRY_WATERMARK))
			{
				var viewpoints = this.GetViewPoints();
				if (viewpoints != null)
				{
					foreach (ViewPoint vp in viewpoints)
					{
						var ccs = vp.GetContentRevisionIds();
						if (ccs.Contains(cur.id))
							return false;
					}
				}

				var viewpointsRemoved = this.getDocumentsRemoved(ralveto.db.DocumentType.VIEWPOINT);
				if (viewpointsRemoved.Count > 0)
					return false;

				var viewpartsRemoved = this.getDocumentPartsRemoved(ralveto.db.DocumentPartType.VIEWPOINT);
				if (viewpartsRemoved.Count > 0)
					return false;
			}

			// Unlike tracks and viewpoints, a touched or removed sheet or sheet part blocks only
			// when IsEnableEdit rejects it.
			if (!this.IsEnable(Marker.OP.VIEWER_VIMSCRIPT))
			{
				var sheets = this.GetListSheets();
				if (sheets != null)
				{
					foreach (Sheet sheet in sheets)
					{
						var ccs = sheet.GetContentRevisionIds();
						if (ccs.Contains(cur.id))
						{
							if (!this.IsEnableEdit(sheet))
								return false;
						}
					}
				}

				var sheetsRemove = this.getDocumentsRemoved(ralveto.db.DocumentType.SHEET);
				foreach (var doc in sheetsRemove)
				{
					if (!this.IsEnableEdit(doc as Sheet))
						return false;
				}

				var sheetpartsRemoved = this.getDocumentPartsRemoved(ralveto.db.DocumentPartType.SHEET);
				foreach (var docpart in sheetpartsRemoved)
				{
					if (!this.IsEnableEdit(docpart as Sheet))
						return false;
				}
			}

			// okEditorChanges records whether at least one allowed CAD change exists. It starts
			// true and becomes false only when VIEWER_AVATAR is disabled. It turns true again for
			// each touched CAD the user may edit and for each editable removed CAD.
			bool okEditorChanges = true;
			if (!this.IsEnable(Marker.OP.VIEWER_AVATAR))
			{
				okEditorChanges = false;
				var cads = this.Prj4_GetCads(null);
				if (cads != null)
				{
					foreach (var doc in cads)
					{
						var ccs = doc.GetContentRevisionIds();
						if (ccs.Contains(cur.id))
						{                                                       
							// For a touched CAD the user may not edit, a body content row in this
							// revision blocks the commit. With no body row, document parts created
							// in this revision are tolerated and the loop moves on. With neither,
							// the CAD still blocks.
							if (!this.IsEnableEdit(doc))
							{
								bool enable = false;
								this.try_transaction_rollback((dbc) =>
								{
									var contBody = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id == cur.id && row.document_id == doc.id && row.type == ralveto.db.DocumentContentType.BODY);
									if (contBody != null && contBody.Count() > 0)
									{
										return ResultInfo.Ok;
									}

									var docParts = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.created_project_revision_id == cur.id && row.document_id == doc.id);
									if (docParts != null &&  docParts.Count() > 0)
									{
										enable = true;
									}

									return ResultInfo.Ok;
								});
								if (enable == true)
									continue;
								return false;
							}
							else
							{
								okEditorChanges = true;
							}
						}
					}
				}

				var cadsRemove = this.getDocumentsRemoved(ralveto.db.DocumentType.CAD);
				foreach (var doc in cadsRemove)
				{
					if (!this.IsEnableEdit(doc as ralveto.Project.Cad))
						return false;
					okEditorChanges = true;
				}
			}

			// app setting changes
			if (!okEditorChanges)
			{
				// When no allowed CAD change was found, any content row of this revision other
				// than the thumbnail blocks. With VIEWER_AVATAR disabled, content such as settings
				// therefore passes only alongside an editable CAD change.
				bool exist = false;
				ResultInfo resInfo = this.try_transaction_rollback((dbc) =>
				{
					var resContent = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id);
					if (resContent != null && resContent.Count() > 0)
					{
						foreach (var cont in resContent)
						{
							if (cont.content_type != ralveto.db.ContentType.ZENROVEX_THUMBNAIL)
							{
								exist = true;
								return ResultInfo.Ok;
							}
						}
					}

					return ResultInfo.Ok;
				});
				if (exist == true)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Reverts, category by category, the changes that Prj4_RightChangesCheck would reject, so
		/// the branch can then be committed. header supplies the server title to restore. A
		/// database error stops the rollback at once and returns ErrorDatabase or the transaction
		/// result; a non-edit branch returns ErrorInvalidArgument.
		/// </summary>
		public ResultInfo Prj4_RightChangesRollback(BelbevikProjectInfo header)
		{
			if (this.currentProjectRev.branch_type != ralveto.db.ProjectBranchType.EDIT)
				return new ResultInfo(Result.ErrorInvalidArgument);

			ResultInfo res = ResultInfo.Ok;
			ralveto.db.ProjectRev cur = this.currentProjectRev;

			if (!this.IsEnable(Marker.OP.PROJECT_ZENROVEX_THUMBNAIL))
			{
				// Restores the server name from header and clears the title-change flag.
				if (this.Prj4_PropAsBool(ralveto.db.ProjectPropType.CHANGES_TITLE))
				{
					this.Prj4_PropSet(ralveto.db.ProjectPropType.ZENROVEX_TITLE, header.Name);
					this.Prj4_PropSet(ralveto.db.ProjectPropType.CHANGES_TITLE, false);
				}

				if (this.Prj4_PropAsBool(ralveto.db.ProjectPropType.CHANGES_IS_HOME_VIEWPOINT) == true)
				{
					// Takes the home viewpoint uuid from the committed revision with this branch's
					// number. The viewpoint is set and marked changed only when the uuids differ,
					// compared case-insensitively.
					res = this.try_transaction_commit((dbc) =>
					{
						var committedLastRev = dbc.Table<ralveto.db.ProjectRev>().Where(
							row => row.number == cur.number && row.branch_type == ralveto.db.ProjectBranchType.COMMIT).FirstOrDefault();
						if (committedLastRev != null && 
							!string.Equals(cur.home_viewpoint_uuid, committedLastRev.home_viewpoint_uuid, StringComparison.InvariantCultureIgnoreCase))
						{
							this.HomeViewPointSet(committedLastRev.home_viewpoint_uuid);
							this.opHomeViewPointChanged(true);
						}
						return ResultInfo.Ok;
					});
					if (!res.IsOk)
						return res;

					this.Prj4_PropSet(ralveto.db.ProjectPropType.CHANGES_IS_HOME_VIEWPOINT, false);
				}

				// Deletes this revision's thumbnail rows. Finding none is reported as
				// ErrorNotFound inside the transaction and then tolerated.
				res = this.try_transaction_commit((dbc) =>
				{
					bool removed = false;
					var resThumb = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id && row.content_type == ralveto.db.ContentType.ZENROVEX_THUMBNAIL);
					if (resThumb != null && resThumb.Count() > 0)
					{
						foreach (var cont in resThumb)
						{
							dbc.Delete(cont);
						}
						removed = true;
					}

					if (!removed)
					{
						return new ResultInfo(Result.ErrorNotFound);
					}
					return ResultInfo.Ok;
				});
				if (!res.IsOk && res.res != Result.ErrorNotFound)
					return res;
			}

			if (!this.IsEnable(Marker.OP.VIEWER_USER_ENTRY_SKY))
			{
				// Any track touched by this revision is removed whole. Tracks removed in this
				// revision are reverted through RemoveViewerRevision.
				var tracks = this.GetTracks();
				if (tracks != null)
				{
					foreach (Track track in tracks)
					{
						var ccs = track.GetContentRevisionIds();
						if (!ccs.Contains(cur.id))
							continue;
						if (!track.Remove())
							return new ResultInfo(Result.ErrorDatabase);
					}
				}

				var tracksRemoved = this.getDocumentsRemoved(ralveto.db.DocumentType.TRACK);
				foreach (var track in tracksRemoved)
				{
					if (!track.RemoveViewerRevision())
						return new ResultInfo(Result.ErrorDatabase);
				}
			}

			if (!this.IsEnable(Marker.OP.VIEWER_USER_ENTRY_WATERMARK))
			{
				var viewpoints = this.GetViewPoints();
				if (viewpoints != null)
				{
					foreach (ViewPoint vp in viewpoints)
					{
						var ccs = vp.GetContentRevisionIds();
						if (!ccs.Contains(cur.id))
							continue;

						// A viewpoint that also appears in other revisions loses only this
						// revision's data through RemoveViewerRevision. One that exists only in
						// this revision is removed entirely.
						if (ccs.Exists(id => id != cur.id))
						{
							if (vp.RemoveViewerRevision())
								continue;
							return new ResultInfo(Result.ErrorDatabase);
						}
						else
							if (!vp.Remove())
						{
							return new ResultInfo(Result.ErrorDatabase);
						}
					}
				}

				var viewpointsRemoved = this.getDocumentsRemoved(ralveto.db.DocumentType.VIEWPOINT);
				foreach (var doc in viewpointsRemoved)
				{
					if (!doc.RemoveViewerRevision())
						return new ResultInfo(Result.ErrorDatabase);
				}

				var viewpartsRemoved = this.getDocumentPartsRemoved(ralveto.db.DocumentPartType.VIEWPOINT);
				foreach (var part in viewpartsRemoved)
				{
					if (!part.RemoveViewerRevision())
						return new ResultInfo(Result.ErrorDatabase);
				}
			}

			if (!this.IsEnable(Marker.OP.VIEWER_VIMSCRIPT))
			{
				var sheets = this.GetListSheets();
				if (sheets != null)
				{
					foreach (Sheet sheet in sheets)
					{
						// Sheets follow the viewpoint rule, but only sheets the user may not edit
						// are touched. Removed sheets and sheet parts are reverted only when
						// IsEnableEdit rejects them.
						if (!this.IsEnableEdit(sheet))
						{
							var ccs = sheet.GetContentRevisionIds();
							if (!ccs.Contains(cur.id))
								continue;

							if (ccs.Exists(id => id != cur.id))
							{
								if (sheet.RemoveViewerRevision())
									continue;
								return new ResultInfo(Result.ErrorDatabase);
							}
							else
								if (!sheet.Remove())
							{
								return new ResultInfo(Result.ErrorDatabase);
							}
						}
					}
				}

				var sheetsRemove = this.getDocumentsRemoved(ralveto.db.DocumentType.SHEET);
				foreach (var doc in sheetsRemove)
				{
					if (!(this.IsEnableEdit(doc as Sheet)) && !doc.RemoveViewerRevision())
						return new ResultInfo(Result.ErrorDatabase);
				}

				var sheetpartsRemoved = this.getDocumentPartsRemoved(ralveto.db.DocumentPartType.SHEET);
				foreach (var docpart in sheetpartsRemoved)
				{
					if (!(this.IsEnableEdit(docpart as Sheet)) && !docpart.RemoveViewerRevision())
						return new ResultInfo(Result.ErrorDatabase);
				}
			}

			bool okEditorChanges = true;
			if (!this.IsEnable(Marker.OP.VIEWER_AVATAR))
			{
				okEditorChanges = false;
				var cads = this.Prj4_GetCads(null);
				if (cads != null)
				{
					foreach (var doc in cads)
					{
						// For a touched CAD the user may not edit: if parts were created in this
						// revision, only its body rows are deleted and the CAD is kept. Otherwise
						// it loses only this revision when older revisions hold it, or is removed
						// completely. ErrorCanceled is the transaction's way of saying "no parts"
						// and is not treated as a failure.
						if (!this.IsEnableEdit(doc))
						{
							var ccs = doc.GetContentRevisionIds();
							if (!ccs.Contains(cur.id))
								continue;
							{
								bool exist_parts = false;
								res = this.try_transaction_commit((dbc) =>
								{
									var resParts = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.created_project_revision_id == cur.id && row.document_id == doc.id);
									exist_parts = (resParts != null && resParts.Count() > 0);
									if (exist_parts)
									{
										var resContBody = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id == cur.id && row.document_id == doc.id && row.type == ralveto.db.DocumentContentType.BODY);
										if (resContBody != null)
										{
											foreach (var cont in resContBody)
											{
												dbc.Delete(cont);
											}
										}
										return ResultInfo.Ok;
									}
									return new ResultInfo(Result.ErrorCanceled);
								});
								if (!res.IsOk && res.res != Result.ErrorCanceled)
									return res;

								if (exist_parts == true)
									continue;

								if (ccs.Exists(id => id != cur.id))
								{
									if (doc.RemoveViewerRevision())
										continue;
									return new ResultInfo(Result.ErrorDatabase);
								}
							}
							if (doc.Remove())
								continue;
							return new ResultInfo(Result.ErrorDatabase);
						}
						// Reached for every editable CAD, whether this revision touched it or not.
						// A single editable CAD therefore spares the other content rows from the
						// deletion below.
						okEditorChanges = true;
					}
				}

				var cadsRemove = this.getDocumentsRemoved(ralveto.db.DocumentType.CAD);
				foreach (var doc in cadsRemove)
				{
					if (!(this.IsEnableEdit(doc as ralveto.Project.Cad)))
					{
						if (doc.RemoveViewerRevision())
							continue;
						return new ResultInfo(Result.ErrorDatabase);
					}
					else
					{
						okEditorChanges = true;
					}
				}
			}

			// app setting changes
			if (!okEditorChanges)
			{
				// With no allowed CAD change, every other content row of this revision is deleted.
				// Settings rows raise the editor-settings notification; rows other than the
				// thumbnail raise the viewer-scene notification.
				bool removed = false;
				bool eSettingsChanged = false;
				res = this.try_transaction_commit((dbc) =>
				{
					var resContent = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id);
					if (resContent != null && resContent.Count() > 0)
					{
						foreach (var cont in resContent)
						{
							// settings
							if (cont.content_type == ralveto.db.ContentType.VIM_SETTINGS)
							{
								dbc.Delete(cont);
								eSettingsChanged = true;
							}
							else if (cont.content_type != ralveto.db.ContentType.ZENROVEX_THUMBNAIL)
							{
								dbc.Delete(cont);
								removed = true;
							}
						}
					}
					return ResultInfo.Ok;
				});
				if (!res.IsOk)
					return res;

				if (removed == true)
					this.opViewerSceneChanged(true);

				if (eSettingsChanged == true)
					this.opEditorSettingsChanged(true);
			}

			return ResultInfo.Ok;
		}
		#endregion RightChangesCheck

		#region CommitV4

		#region UploadContext
		/// <summary>
		/// Uploads the changed files of one commit. TryDo groups paths by cloud path, and Init
		/// classifies each group as already in the cloud, needing compression, or ready.
		/// Compression runs one file at a time on the calling thread. Uploads start in the
		/// background whenever a compression or an upload finishes, bounded by a task count and a
		/// byte budget. State changes hold lock(this), the first error stored in commonResult
		/// cancels the rest, and CommitUploaded records the results in the database.
		/// </summary>
		private class UploadContext
		{
			#region Init
			/// <summary>
			/// Byte budget for uploads in flight, 100 MiB, counted in cloud (compressed) sizes.
			/// </summary>
			private const long maxUploadQueueSize = 100 * 1024 * 1024;

			public BelbevikProject project;
			public ralveto.db.ProjectRev branch;
			List<ralveto.Project.IContent> all_content;
			BelbevikProgressArgs progress;

			/// <summary>
			/// maxUploadTasks starts from the global config and is halved on each retry, but never
			/// drops below minUploadTasks.
			/// </summary>
			int minUploadTasks = 1;
			int maxUploadTasks = ralveto.Utils.GlobalConfig.GetMaxUploadTasks();
			int maxUploadAttempts = ralveto.Utils.GlobalConfig.GetNumUploadAttemps();

			List<Item> items;

			/// <summary>
			/// Set on the first error, so retry back-off waits end early.
			/// </summary>
			ManualResetEvent cancelEvent = new ManualResetEvent(false);
			ResultInfo _commonResult = ResultInfo.Ok;

			/// <summary>
			/// Read once in TryDo. It decides whether Item.Commit also writes a
			/// CloudFileFingerprint row.
			/// </summary>
			public bool existTableCloudFileFingerprint;

			#region commonResult
			/// <summary>
			/// Keeps only the first failure. Once _commonResult is not OK, later values, even other
			/// errors, are ignored. The first failure is logged, raises the global Canceled flag
			/// and sets cancelEvent. Assigning an OK value never changes anything, so callers can
			/// assign every step's result without checking it first.
			/// </summary>
			public ResultInfo commonResult
			{
				get 
				{
					lock (this)
					{
						return _commonResult;
					}
				}

				set
				{
					lock (this)
					{
						if (_commonResult.IsOk && !value.IsOk)
						{
							Log.Write("Upload result: {0}", value);
							if (value.ex != null)
								Log.Write("Upload error stack: {0}", value.ex.ToString());
							_commonResult = value;
							if (!vim.BelbevikProgressArgs.Canceled)
								vim.BelbevikProgressArgs.Canceled = true;
							cancelEvent.Set();
						}
					}
				}
			}
			#endregion commonResult

			/// <summary>
			/// ctor
			/// </summary>
			public UploadContext (BelbevikProject project, ralveto.db.ProjectRev branch, List<ralveto.Project.IContent> all_content, BelbevikProgressArgs progress)
			{
				this.project = project;
				this.branch = branch;
				this.all_content = all_content;
				this.progress = progress;
			}
			#endregion Init

			/// <summary>
			/// Records uploads in one transaction. Uploaded items insert fingerprint rows and
			/// update their locations; OldUploaded items only update locations. Temporary
			/// compressed files are deleted for Uploaded, ErrorUploaded and ReadyForUpload items.
			/// The first failing commit ends the loop and goes to commonResult, which keeps it only
			/// if no earlier error exists.
			/// </summary>
			void CommitUploaded()
			{
				var resInfo = project.try_transaction_commit((dbc) =>
				{
					ResultInfo res = ResultInfo.Ok;
					foreach (var item in items)
					{
						if (item.state == Item.State.Uploaded)
						{
							res = item.Commit(dbc, true);
						}
						else if (item.state == Item.State.OldUploaded)
						{
							res = item.Commit(dbc, false);
						}

						if (item.state == Item.State.Uploaded || item.state == Item.State.ErrorUploaded || item.state == Item.State.ReadyForUpload)
						{
							// Only compressed uploads have a separate _tmp_ file. For uncompressed
							// ones, UploadPath is the real local file, which must stay.
							if ((item.contentPath.loc.cloud_flags & (int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
																		  vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
																		  vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)) != 0)
							{
								try
								{
									File.Delete(item.contentPath.UploadPath);
								}
								catch {}
							}
						}
						
						if (!res.IsOk)
							return res;
					}
					return ResultInfo.Ok;
				});

				commonResult = resInfo;
			}

			#region Upload

			/// <summary>
			/// Blocks until no item is uploading, visiting items in list order. A ReadyForUpload
			/// item is polled every 100 ms until a completion callback starts it, unless an error
			/// is already recorded. An Uploading item is waited on through its endUploadEvent, and
			/// any other state ends the wait for that item. State and event are read under the
			/// lock, but the waits happen outside it so upload callbacks can take the lock.
			/// </summary>
			void WaitAllUpload()
			{
				using (new ralveto.Utils.LogStopwatch("Wait for uploads finished"))
				{
					int indx = 0;
					foreach (Item item in items)
					{
						bool go = true;
						bool lastStateReady = false;
						while (go)
						{
							Item.State _state;
							ManualResetEvent _endUploadEvent;
							bool cond2FirstPass;
							lock (this)
							{
								_state = item.state;
								_endUploadEvent = item.endUploadEvent;
								cond2FirstPass = !commonResult.IsOk;
							}

							switch (_state)
							{
								case Item.State.ReadyForUpload:
									if (cond2FirstPass)
									{
										// cancel this uploading and exit wait loop if error encountered
										go = false;
									}
									else
									{
										if (!lastStateReady)
										{
											//not started, wait
											lastStateReady = true;
											Log.Write("{0}/{1} '[{2}]' wait uploading", indx, items.Count, project.toRelPath(item.contentPath.LocalPath));
										}
										Thread.Sleep(100);
									}
									break;
								case Item.State.Uploading:
									Log.Write("{0}/{1} '[{2}]' uploading", indx, items.Count, project.toRelPath(item.contentPath.LocalPath));
									_endUploadEvent.WaitOne();
									go = false;
									break;
							   default:
									go = false;
									break;
							}
						}
						indx++;
					} //foreach
				}
			}

			/// <summary>
			/// Starts as many ReadyForUpload items as the task limit and byte budget allow, largest
			/// first. best1 is the largest item that fits the remaining budget; best2 is the
			/// largest overall and is used only when nothing is uploading, so a file bigger than
			/// the whole budget is still sent, alone. Example with 60 MB in flight, a task limit
			/// above one, and ready items of 50 MB and 30 MB: 40 MB remain, 30 MB starts, and the
			/// queue reaches 90 MB. The next pass finds nothing under 10 MB and stops.
			/// </summary>
			void TryStartNextUpload()
			{
				lock (this)
				{
					ResultInfo resCmn = commonResult;
					if (!resCmn.IsOk)
						return;

					int numCompress = 0;
					int numUploading = 0;
					long queueSz = 0;
					foreach (var item in items)
					{
						if (item.state == Item.State.Uploading)
						{
							numUploading += 1;
							queueSz += item.contentPath.loc.cloud_size;
						}
						else if (item.state == Item.State.ReadyForUpload ||
								 item.state == Item.State.ReadyForCompress)
						{
							numCompress++;
						}
					}

					while (queueSz < UploadContext.maxUploadQueueSize && numUploading < maxUploadTasks)
					{
						Item sup = null;

						Item best1 = null;
						Item best2 = null;
						long queueSzMax = UploadContext.maxUploadQueueSize - queueSz;
						foreach (var item in items)
						{
							if (item.state != Item.State.ReadyForUpload)
								continue;

							if (item.contentPath.loc.cloud_size <= queueSzMax)
							{
								if (best1 == null)
									best1 = item;
								else if (item.contentPath.loc.cloud_size > best1.contentPath.loc.cloud_size)
									best1 = item;
							}

							if (best2 == null)
								best2 = item;
							else if (item.contentPath.loc.cloud_size > best2.contentPath.loc.cloud_size)
								best2 = item;
						}

						if (best2 == null)
						{
							// file queue is empty
							break;
						}

						if (numUploading == 0)
						{
							// start upload bug594
							sup = best2;
						}
						else if (best1 == null)
							break;
						else
						{
							// start upload
							sup = best1;
						}
						// Runs under this lock. Upload completion callbacks take the same lock
						// before calling back into this method.
						sup.StartUpload();
						numUploading++;
						numCompress--;
						
						queueSz += sup.contentPath.loc.cloud_size;
						Log.Write("added to upload queue '{0}' (curQueueSz={1}, tasks={2}/{3})", project.toRelPath(sup.contentPath.LocalPath), Log.appendSizeString(null, queueSz), numUploading, maxUploadTasks);
					}
				} //lock
			} //TryStartNextUpload

			#endregion Upload

			#region Do

			/// <summary>
			/// Returns OK when there is nothing to upload. Each path that is non-empty, not a link,
			/// present locally in the branch folder, and not yet marked CLOUD_EXIST becomes an
			/// Item. Paths sharing a cloud path join the first Item through AddEquals, so the file
			/// is uploaded once and every copy gets the result.
			/// </summary>
			ResultInfo TryDo()
			{
				if (all_content.Count == 0)
					return ResultInfo.Ok;

				#region Create and sort Items
				items = new List<Item>();
				{
					var itemsDict = new Dictionary<string, Item>();
					foreach (ralveto.Project.IContent cont in all_content)
					{
						int pathes = cont.Pathes();
						for (int i = 0; i < pathes; i++)
						{
							vim.ItemLocation loc = cont.GetLocation(i);
							if (loc == null || cont.IsEmpty(i) || cont.IsZENROVEXLinkByIndex(i) || !cont.IsLocalExistByIndex(i, branch.branch_folder))
								continue;
							if ((loc.cloud_flags & (int)vim.ItemLocation.Flags.CLOUD_EXIST) != 0) // has already been uploaded
								continue;

							var contentPath = new Item.ContentPath(cont, i, branch);

							Item itemFromQueue;
							var keyCloudPath = contentPath.CloudPath;
							if (itemsDict.TryGetValue(keyCloudPath, out itemFromQueue))
							{
								itemFromQueue.AddEquals(contentPath);
							}
							else
							{
								itemFromQueue = new Item(this, contentPath);
								items.Add(itemFromQueue);
								itemsDict.Add(keyCloudPath, itemFromQueue);
							}
						}
					} //foreach contents
				} //sort
				if (items.Count == 0)
					return ResultInfo.Ok;
				#endregion Create and sort Items

				if (progress == null)
					progress = new BelbevikProgressArgs("uploadContents");

				#region Init Items
				// One 16 KiB buffer is shared by hashing in Init and by Compress. Both run one at
				// a time on this thread and never from upload callbacks.
				var items_bytes = new byte[16 * 1024];
				int countItemsWithCompress = 0;
				int countItemsToUpload = 0;
				long totalSize = 0;

				project.try_transaction_rollback((dbc) =>
				{
					existTableCloudFileFingerprint = ralveto.Project.isExistTableCloudFileFingerprint(dbc);
					return ResultInfo.Ok;
				});

				foreach (var item in items)
				{
					// Init results pass through commonResult, so an Init failure is recorded as
					// the first error and also returned.
					commonResult = item.Init(items_bytes);
					if (!commonResult.IsOk)
						return commonResult;

					switch (item.state)
					{
						case Item.State.ReadyForCompress:
						case Item.State.ReadyForUpload:
							if (item.state == Item.State.ReadyForCompress)
								countItemsWithCompress++;
							countItemsToUpload++;
							totalSize += item.contentPath.loc.size;
							break;
						default:
							break;
					}
				}
				#endregion Init
				
				#region Compress and Upload
				if (countItemsToUpload > 0)
				{
					int countItemsCompress = countItemsWithCompress;

					Log.Write("{0} items to compress, {1} items to upload, sz<{2}", countItemsCompress, countItemsToUpload, Log.appendSizeString(null, totalSize));
					// ScoreCounter totals here are in uncompressed bytes; Compress later subtracts
					// the bytes saved.
					if (ScoreCounter.InitIfNotExist(totalSize, SyncOperation.Commit))
						ScoreCounter.AddTotal(totalSize);

					//assign progress for all ReadyForUpload and ReadyForCompress items
					foreach (var item in items)
					{
						if (item.state != Item.State.ReadyForCompress &&
							item.state != Item.State.ReadyForUpload)
							continue;

						// Each item's share of progress is its uncompressed size over the total.
						// For example, files of 10, 30 and 60 MB get 0.1, 0.3 and 0.6.
						var progressScale = item.contentPath.loc.size * 1d / totalSize;
						item.progress = progress.Child(
							(float)progressScale,
							Path.GetFileName(item.contentPath.LocalPath));
					}
					// Uncompressed items can begin uploading before any compression starts.
					TryStartNextUpload();

					foreach (var item in items)
					{
						if (item.state != Item.State.ReadyForCompress)
							continue;

						// The counter passed down is the number of compressions still left, used
						// only in the log line.
						commonResult = item.Compress(--countItemsCompress, items_bytes);
						if (!commonResult.IsOk)
						{
							// On a compression failure, uploads in flight are awaited and those
							// that finished are still committed, so their cloud files are
							// recorded. The compression error is then returned.
							WaitAllUpload();
							CommitUploaded(); //not commit errored items!
							return commonResult;
						}

						TryStartNextUpload();
					}

					WaitAllUpload();
				}
				#endregion Compress and Upload

				// Runs even after an upload error, so finished uploads are not repeated next time.
				// The value returned is still the first error.
				CommitUploaded();

				return commonResult;
			}
			#endregion Do

			#region class Item
			/// <summary>
			/// One cloud file to upload and the content paths it serves. Its state moves from Init
			/// to ReadyForCompress or ReadyForUpload, or straight to OldUploaded when the cloud
			/// copy is already recorded. StartUpload sets Uploading, and the upload callback ends
			/// in Uploaded or ErrorUploaded.
			/// </summary>
			class Item
			{
				#region struct ContentPath
				/// <summary>
				/// Captures one path of a content: its location, the file on disk inside the branch
				/// folder, the cloud key, and the file actually sent. The sent file is LocalPath +
				/// "_tmp_" whenever a compression bit is set, and LocalPath otherwise.
				/// </summary>
				public struct ContentPath
				{
					public ralveto.Project.IContent content;
					public int index;

					public vim.ItemLocation loc;
					public string LocalPath;
					public string UploadPath;
					public string CloudPath;

					public ContentPath (ralveto.Project.IContent content, int index, ralveto.db.ProjectRev branch)
					{
						this.content = content;
						this.index = index;
						this.loc = content.GetLocation(index);
						this.LocalPath = content.FullLocalPathByIndex(index, branch.branch_folder);
						this.UploadPath = ((this.loc.cloud_flags & (int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
																		  vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
																		  vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)) != 0) ? this.LocalPath + "_tmp_" : this.LocalPath;
						this.CloudPath = content.CloudPathByIndex(index);
					}
				}
				#endregion struct ContentPath

				public enum State
				{
					Init,
					ReadyForCompress,
					ReadyForUpload,
					Uploading,
					Uploaded,
					ErrorUploaded,
					OldUploaded
				}

				public State state = State.Init;
				public ContentPath contentPath;

				public BelbevikProgressArgs progress;

				UploadContext context;
				Stopwatch sw;
				int attempCount = 0;
				/// <summary>
				/// Created by StartUpload and set when the upload ends in success, failure or
				/// cancellation; WaitAllUpload waits on it.
				/// </summary>
				public ManualResetEvent endUploadEvent;

				/// <summary>
				/// Other content paths with the same cloud path. It stays null until AddEquals adds
				/// one.
				/// </summary>
				List<ContentPath> equalsPaths = null;

				public Item(UploadContext context, ContentPath contentPath)
				{
					this.context = context;
					this.contentPath = contentPath;
				}

				/// <summary>
				/// Marks the item as stored in the cloud. With commitFinger, a CloudContent row
				/// keyed by the vim.Hash.Long value of the lower-cased cloud path is inserted
				/// unless one exists. A CloudFileFingerprint row is added too when that table
				/// exists; Init of later commits finds these rows and skips the upload. CLOUD_EXIST
				/// is then set, the location is written back, and it is copied to every equal path.
				/// A failed UpdateLocation returns ErrorDatabase.
				/// </summary>
				public ResultInfo Commit(SQLite.SQLiteConnection dbc, bool commitFinger)
				{
					// check if finger exists
					if (commitFinger)
					{
						string _cloudPath = contentPath.CloudPath;
						string lowerCloudPath = _cloudPath.ToLowerInvariant();
						long cloud_fingerprint = (long)vim.Hash.Long(lowerCloudPath);
						var resHash = dbc.Table<ralveto.db.CloudContent>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
						if (resHash == null)
						{
							var locCloudFile = new vim.ItemLocation
							{
								file_name = _cloudPath,

								// these flags were added, in order to allow a best effort upload no matter what
								// local copy is present now.  e.g. it may have been compressed or not.
								cloud_flags = contentPath.loc.cloud_flags | (int)vim.ItemLocation.Flags.CLOUD_EXIST,

								//
								cloud_hash = contentPath.loc.cloud_hash,
								cloud_size = contentPath.loc.cloud_size,

								// keep the rest of the original data intact.
								hash = contentPath.loc.hash,
								size = contentPath.loc.size,
							};
							var cnt = new ralveto.db.CloudContent
							{
								hash = cloud_fingerprint,
								location = vim.ItemLocation.SerializeToBytes(locCloudFile),
							};
							dbc.Insert(cnt);

							if (context.existTableCloudFileFingerprint)
							{
								var cfgpr = new ralveto.db.CloudFileFingerprint
								{
									hash = cloud_fingerprint,
								};
								dbc.Insert(cfgpr);
							}
						}
					}

					contentPath.loc.cloud_flags |= (int)vim.ItemLocation.Flags.CLOUD_EXIST;
					if (!contentPath.content.UpdateLocation(contentPath.index, contentPath.loc))
						return new ResultInfo(Result.ErrorDatabase);

					if (equalsPaths != null)
					{
						foreach (var cp in equalsPaths)
						{
							//actually only cloud_flags, cloud_size and cloud_hash is enough, but copy all fields
							cp.loc.file_name = contentPath.loc.file_name;
							cp.loc.cloud_flags = contentPath.loc.cloud_flags;
							cp.loc.cloud_size = contentPath.loc.cloud_size;
							cp.loc.cloud_hash = contentPath.loc.cloud_hash;
							cp.loc.size = contentPath.loc.size;
							cp.loc.hash = contentPath.loc.hash;
							if (!cp.content.UpdateLocation(cp.index, cp.loc))
								return new ResultInfo(Result.ErrorDatabase);
						}
					}

					return ResultInfo.Ok;
				}

				#region Upload
				/// <summary>
				/// Starts one asynchronous upload of UploadPath to CloudPath and settles the item
				/// in the callback. A result of OK or an error settles the item; if no error is
				/// recorded, TryStartNextUpload then fills the freed slot. An exception is retried
				/// while attempts remain, unless the user cancelled. Each retry halves the task
				/// limit and waits 1 &lt;&lt; attempCount seconds (2, 4, 8 ...) on cancelEvent
				/// before calling TryUpload again.
				/// </summary>
				void TryUpload()
				{
					sw = Stopwatch.StartNew();

					context.project.client.BeginUploadFile(contentPath.CloudPath, contentPath.UploadPath,
							ar =>
							{
								try
								{
									var res = context.project.client.EndUploadFile(ar);
									Log.Write("EndUploadItem [{3}] : '{0}', {2}, time={1}",
												context.project.toRelPath(contentPath.LocalPath),
												ralveto.Utils.MillisecToString(sw.ElapsedMilliseconds),
												Log.appendSizeString(null, contentPath.loc.cloud_size),
												res);

									lock (context)
									{
										if (res == Result.OK)
										{
											state = State.Uploaded;
										}
										else
										{
											state = State.ErrorUploaded;
											context.commonResult = new ResultInfo(res);
										}
										endUploadEvent.Set();

										if (context.commonResult.IsOk)
											context.TryStartNextUpload();
									}
								}
								catch (Exception ex)
								{
									bool go;
									lock (context)
									{
										// attempCount is compared before it is incremented. With
										// three allowed attempts, the first three exceptions are
										// retried and the fourth fails the item.
										go = (attempCount++ < context.maxUploadAttempts);
										if (ex is RevisionControl.UserCancelException || vim.BelbevikProgressArgs.Canceled)
										{
											go = false;
											Log.Write("CANCELING uploading item '{0}'", context.project.toRelPath(contentPath.LocalPath));
											state = State.ErrorUploaded;
											context.commonResult = new ResultInfo(Result.ErrorCanceled);
											endUploadEvent.Set();
										}
										else if (go)
										{
											Log.Write("WARN attemp {2}/{3} uploading item '{1}' : [{0}]", ex.ToString(), context.project.toRelPath(contentPath.LocalPath), attempCount, context.maxUploadAttempts);
											// Retries reduce concurrency: for example, a limit of
											// 8 becomes 4, then 2, then 1, never below
											// minUploadTasks.
											if (context.maxUploadTasks > context.minUploadTasks)
											{
												int nt = context.maxUploadTasks / 2;
												if (nt < context.minUploadTasks)
													nt = context.minUploadTasks;
												context.maxUploadTasks = nt;
											}
										}
										else
										{
											Log.Write("ERROR uploading item '{1}' : [{0}]", ex.ToString(), context.project.toRelPath(contentPath.LocalPath));
											state = State.ErrorUploaded;
											context.commonResult = new ResultInfo(Result.ErrorInternal, ex.Message, ex);
											endUploadEvent.Set();
										}
									} //end of lock (context)
									// Progress reported for the failed attempt is taken back
									// first, so the retry does not count bytes twice.
									if (go)
									{
										//wait and restart item
										progress.Increment(-progress.Value);
										Log.Write("Upload item '{0}', decrement progress to '{1}'", progress.Message, progress.Value);
										int sleepMsec = (1 << (attempCount));
										Log.Write("Upload item '{0}',sleeping {1} sec...", progress.Message, sleepMsec);
										// Waiting on cancelEvent instead of sleeping lets a
										// failure elsewhere cut the back-off short. The shared
										// result is checked under the lock afterwards.
										context.cancelEvent.WaitOne(sleepMsec * 1000);

										lock (context)
										{
											if (context.commonResult.IsOk)
											{
												TryUpload();
											}
											else
											{
												state = State.ErrorUploaded;
												endUploadEvent.Set();
											}
										}
									}
								} // end of catch (Exception ex)
							},
							@object: this,
							progress: this.progress
					); //end of BeginUploadFile param
				} //end of TryUpload

				/// <summary>
				/// TryStartNextUpload calls this under the context lock, so state and event are set
				/// before WaitAllUpload can read them.
				/// </summary>
				public void StartUpload()
				{
					endUploadEvent = new System.Threading.ManualResetEvent(false);
					state = State.Uploading;

					TryUpload();
				}
				#endregion Upload

				#region Compress
				/// <summary>
				/// Compresses LocalPath into UploadPath with the method in the location's
				/// compression bits. It then stores the compressed file's hash and size as
				/// cloud_hash and cloud_size and lowers the ScoreCounter total by the bytes saved.
				/// Only DEFLATE and LZMA2 are handled; any other bit combination returns
				/// ErrorInternal. I/O failures return ErrorFile and leave the state at
				/// ReadyForCompress.
				/// </summary>
				public ResultInfo Compress(int counter, byte[] buff)
				{
					using (new ralveto.Utils.LogStopwatch(
						string.Format("doCompess: {1} '{0}'", context.project.toRelPath(contentPath.LocalPath), Log.appendSizeString(null, contentPath.loc.size)),
						delegate()
						{
							Log.Write("{0} -> {1} [{2}], numCompressTasks {3}",
								Log.appendSizeString(null, contentPath.loc.size),
								Log.appendSizeString(null, contentPath.loc.cloud_size),
								(vim.ItemLocation.Flags)(contentPath.loc.cloud_flags & 
														(int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
														vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
														vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)),
								counter
								);
						}
						)
					)
					{
						vim.ItemLocation.Flags comp_method = (vim.ItemLocation.Flags)(contentPath.loc.cloud_flags & (int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
																														 vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
																														 vim.ItemLocation.Flags.CLOUD_CMP_LZMA2));

						try
						{
							if (comp_method == vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE)
							{
								//10-15% compress, 15MB/sec
								using (var compress = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(File.Create(contentPath.UploadPath)))
								{
									using (var srcStream = File.OpenRead(contentPath.LocalPath))
									{
										bool go = true;
										while (go)
										{
											int passed = srcStream.Read(buff, 0, buff.Length);
											if (passed > 0)
											{
												compress.Write(buff, 0, passed);
											}
											else
												go = false;
										}
									}
								}
							}
							else if (comp_method == vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)
							{
								ResultInfo resInfo = ralveto.LZMA.Lzma2Compress(contentPath.LocalPath, contentPath.UploadPath);
								if (!resInfo.IsOk)
									return resInfo;
							}
							else
							{
								Log.Write("doCompess unknown compress method : '{0}'", (int)comp_method);
								return new ResultInfo(Result.ErrorInternal, "unknown compress method");
							}

							// new compressed file calc crc and size
							contentPath.loc.cloud_hash = vim.Hash.file(0, contentPath.UploadPath, -1, buff);
							contentPath.loc.cloud_size = new FileInfo(contentPath.UploadPath).Length;
							ScoreCounter.DecrementTotal(contentPath.loc.size - contentPath.loc.cloud_size);
						}
						catch (Exception ex)
						{
							Log.Write(ex.ToString());
							return new ResultInfo(Result.ErrorFile, ex.Message, ex);
						}

						state = State.ReadyForUpload;
						return ResultInfo.Ok;
					}
				}
				#endregion Compress

				#region Init
				/// <summary>
				/// Decides what the item still needs. If CloudContent has a row for the hash of the
				/// lower-cased cloud path and its stored file name matches case-insensitively, the
				/// stored cloud fields are copied and nothing is uploaded. Otherwise the local file
				/// is hashed and measured. With a compression bit set, the item waits for Compress.
				/// Without one, its cloud hash and size equal the local ones and it is ready to
				/// upload.
				/// </summary>
				public ResultInfo Init(byte[] buff)
				{
					// check if cloud path already exists on cloud environment
					string _cloudPath = contentPath.CloudPath.ToLowerInvariant();
					long _cloud_fingerprint = (long)vim.Hash.Long(_cloudPath);
					bool exist = false;

					ResultInfo res = context.project.try_transaction_rollback((dbc) =>
					{
						var resFinger = dbc.Table<ralveto.db.CloudContent>().Where(row => row.hash == _cloud_fingerprint).FirstOrDefault();
						exist = (resFinger != null);
						if (exist)
						{
							var locCloudFile = vim.ItemLocation.Deserialize(resFinger.location);
							// quard for samed hash crc64 has a different pathes
							if (string.Equals(contentPath.loc.file_name, locCloudFile.file_name, StringComparison.InvariantCultureIgnoreCase))
							{
								contentPath.loc.file_name = locCloudFile.file_name;
								contentPath.loc.cloud_flags = locCloudFile.cloud_flags;
								contentPath.loc.cloud_hash = locCloudFile.cloud_hash;
								contentPath.loc.cloud_size = locCloudFile.cloud_size;
								contentPath.loc.hash = locCloudFile.hash;
								contentPath.loc.size = locCloudFile.size;
								state = State.OldUploaded; // flag to avoid inserting a row in the cloudContent table already there.
							}
							else
							{
								exist = false;
							}
						}
						return ResultInfo.Ok;
					});
					if (!res.IsSucceeded)
					{
						Log.Write("CommitV4 Init error: " + res);
						return res;
					}

					// check if the file already exists local format.
					if (exist == false)
					{
						// f is the same location object as contentPath.loc, because ItemLocation
						// is a reference type, so these writes update the item.
						var f = contentPath.loc;
						try
						{
							string localPath = contentPath.LocalPath;
							ulong cloud_hash = vim.Hash.file(0, localPath, -1, buff);
							long cloud_size = new FileInfo(localPath).Length;

							f.size = cloud_size;
							f.hash = cloud_hash;
							// Cloud values stay zero until Compress measures the compressed file.
							f.cloud_size = 0;
							f.cloud_hash = 0;
						}
						catch (Exception ex)
						{
							Log.Write(ex.ToString());
							return new ResultInfo(Result.ErrorFile, ex.Message, ex);
						}

						if ((f.cloud_flags & (int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
												   vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
												   vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)) != 0) // need compress
						{
							state = State.ReadyForCompress;
						}
						else
						{
							f.cloud_size = f.size;
							f.cloud_hash = f.hash;

							state = State.ReadyForUpload;
						}
					}

					return ResultInfo.Ok;
				}
				#endregion Init

				#region AddEquals
				/// <summary>
				/// The list is created on first use, so items without duplicates keep it null.
				/// </summary>
				public void AddEquals(ContentPath c)
				{
					if (equalsPaths == null)
						equalsPaths = new List<ContentPath>();
					equalsPaths.Add(c);
				}
				#endregion AddEquals
			}
			#endregion class Item

			/// <summary>
			/// Runs TryDo while subscribed to the global cancel event, so a user cancel becomes an
			/// ErrorCanceled first error. The delegate given to the LogStopwatch unsubscribes, sets
			/// progress to 1 on success, and logs the score counter.
			/// </summary>
			public ResultInfo Do()
			{
				using (new ralveto.Utils.LogStopwatch(string.Format(@"uploadContents to '{0}': {1} items (MaxUploadTasks={2}, NumUploadAttemps={3})",
					project.Params.bucketName, all_content.Count, maxUploadTasks, maxUploadAttempts), 
					delegate()
					{
						vim.BelbevikProgressArgs.OnDoCancel -= OnUserCancel;

						if (commonResult.IsOk && progress != null)
							progress.SetValue(1);

						Log.Write(ScoreCounter.ToString());
					}
				))
				{
					vim.BelbevikProgressArgs.OnDoCancel += OnUserCancel;

					return TryDo();
				}
			} //end of func

			void OnUserCancel()
			{
				commonResult = new ResultInfo(Result.ErrorCanceled);
			}
		}
		#endregion UploadContext

		/// <summary>
		/// Uses a fresh UploadContext per call, so task limits and error state never carry over
		/// between commits.
		/// </summary>
		private ResultInfo uploadContents2(
			ralveto.db.ProjectRev branch,
			List<ralveto.Project.IContent> all_content,
			BelbevikProgressArgs progress)
		{
			var uplCtx = new UploadContext(this, branch, all_content, progress);
			return uplCtx.Do();
		}

		// create a branch, commit it, create a new imaginary branch on success.
		public ResultInfo commitV4(
			ralveto.db.ProjectRev branch,
			vim.BelbevikProgressArgs progress,
			bool checkPermissions = true)
		{
			// Commit pipeline: permission check, then one transaction that deletes branch rows
			// identical to the last commit and queues the rest for upload. Next come the choice of
			// compression method, the flag update and upload, the thumbnail and title, and the
			// revision descriptor. Then the metadata posts, the server commit while the branch is
			// UPLOADED, moving files out of the branch folder, and turning the branch into a
			// COMMIT revision with a new EDIT branch. Failures return early; a failed server
			// commit sets the branch back to EDIT.
			List<ralveto.Project.IContent> all_content = new List<ralveto.Project.IContent>();
			long totalSize = 0;
			long zeroedSize = 0;
			ralveto.Project.IContent trumbContent = null;

			if (branch.branch_type != ralveto.db.ProjectBranchType.EDIT)
				return new ResultInfo(Result.ErrorInvalidArgument, "try commit not viewer branch");

			// Permissions are skipped when the project has none loaded, as during creation of a
			// new project.
			if (checkPermissions)
				if (Params.Permissions != null) // NULL on init new PROJECT!!!
				{
					if (!Prj4_RightChangesCheck())
						return new ResultInfo(Result.ErrorRights);
				}

			ResultInfo resInfo = this.try_transaction_commit((dbc) =>
			{
				#region Queue for delete and upload
				// The comparison base is the newest COMMIT revision, unless none exists or it is
				// this branch itself.
				ProjectRev lastCommittedRev = null;
				{
					int main_revision_id = this.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.COMMIT);
					if (main_revision_id != 0 && main_revision_id != branch.id)
						lastCommittedRev = dbc.Table<ProjectRev>().Where(row => row.id == main_revision_id).First();
				}

				// contents
				var resContent = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == branch.id);
				if (resContent != null)
				{
					foreach (ralveto.db.Content content in resContent)
					{
						// delete unchanged values
						bool fromDelete = false;
						// A row equal to the committed one, by stored location or by file content
						// ignoring local names, is deleted, so the revision holds only real
						// changes. The rest are queued. With no committed revision, every row with
						// a location is queued.
						if (lastCommittedRev != null)
						{
							var curResp = this.queryContent(content.content_type, lastCommittedRev);
							if (curResp != null)
							{
								if (ralveto.Utils.IsEquals(content.location, curResp.location))
								{
									fromDelete = true;
								}
								else if (content.location != null)
								{
									{
										// create content for compare ignoring paths
										var branchContent2 = this.createContent(content);
										if (branchContent2 != null)
										{
											// compare content without path (local names)!
											fromDelete = branchContent2.IsLocalEquals(curResp.location);
										}
									}
								}

								if (fromDelete)
									dbc.Delete<ralveto.db.Content>(content.id);
							}
						}
						// upload changed values
						if (!fromDelete && content.location != null)
						{
							ralveto.Project.IContent ccc = this.createContent(content);
							if (ccc != null)
							{
								all_content.Add(ccc);
								if (content.content_type == ralveto.db.ContentType.ZENROVEX_THUMBNAIL)
									trumbContent = ccc;
							}
						}
					}
				}

				// When no_sync_vimed is 1, body, viewer image, image and material rows of CAD
				// documents are neither committed nor deleted here.
				bool keep_settings = (this.Prj4_ProjectSettings().no_sync_vimed == 1);

				// documents
				var resDocCntns = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id == branch.id);
				if (resDocCntns != null)
				{
					foreach (var item in resDocCntns)
					{
						if (keep_settings &&
							(item.type == ralveto.db.DocumentContentType.BODY ||
							 item.type == ralveto.db.DocumentContentType.VIEWERIMAGE ||
							 item.type == ralveto.db.DocumentContentType.IMAGE ||
							 item.type == ralveto.db.DocumentContentType.MATERIAL))
						{
							var valCur = this.queryDocumentContent(item.document_id, item.type, null);
							if (valCur.document_type == ralveto.db.DocumentType.CAD)
							{
								// do not commit and not delete since exist another records in db with changes!
								continue;
							}
						}

						bool fromDelete = false;
						if (lastCommittedRev != null)
						{
							var curResp = this.queryDocumentContent(item.document_id, item.type, lastCommittedRev);
							if (curResp != null)
							{
								if (item.sub_type == curResp.sub_type)
								{
									if (ralveto.Utils.IsEquals(item.location, curResp.location))
									{
										fromDelete = true;
									}
									else if (item.location != null)
									{
										{
											// create content for compare ignoring paths
											var doc = dbc.Table<ralveto.db.Document>().Where(row => row.id == item.document_id).First();
											var branchContent2 = this.createDocumentContent(item, doc.type);
											if (branchContent2 != null)
											{
												// compare content without path (local names)!
												fromDelete = branchContent2.IsLocalEquals(curResp.location);
											}
										}
									}
								}

								if (fromDelete)
									dbc.Delete<ralveto.db.DocumentContent>(item.id);
							}
						}
						// upload changed values
						if (!fromDelete && item.location != null)
						{
							var doc = dbc.Table<ralveto.db.Document>().Where(row => row.id == item.document_id).First();
							ralveto.Project.IContent ccc = this.createDocumentContent(item, doc.type);
							if (ccc != null)
								all_content.Add(ccc);
						}
					}
				}

				// groups
				if (!keep_settings)
				{
					// For these two runtimes, group CAD content recorded in older revisions is
					// copied into this branch when one of its paths has a local file not yet
					// marked CLOUD_EXIST. That way the group files are uploaded with this commit.
					// The copy keeps the old row's values but gets a new uuid and this branch's
					// id.
					if (vim.HostApp.runtime == vim.HostApp.Runtime.REVIT ||
						vim.HostApp.runtime == vim.HostApp.Runtime.BIM360)
					{
						// upload all shared revit groups
						var resDocGroups = this.queryDocuments(ralveto.db.DocumentType.CAD, ralveto.db.DocumentContentType.GROUP, null);
						if (resDocGroups != null)
						{
							foreach (var _doc in resDocGroups)
							{
								if (_doc.location == null)
									continue;

								// Walks every content type from VIEWERIMAGE to BODY inclusive, by
								// their integer values.
								for (int i = (int)ralveto.db.DocumentContentType.VIEWERIMAGE; i <= (int)ralveto.db.DocumentContentType.BODY; i++)
								{
									ralveto.db.Responce resCnst = this.queryDocumentContent(_doc.id, (ralveto.db.DocumentContentType)i, null);
									if (resCnst == null || resCnst.location == null)
										continue;
									// Rows already belonging to this branch were handled by the
									// document loop above.
									if (resCnst.project_revision_id == branch.id)
										continue;
									ralveto.Project.IContent ccc = this.createDocumentContent(
										resCnst.content_id, ralveto.db.DocumentType.CAD, (ralveto.db.DocumentContentType)i, resCnst.sub_type, resCnst.location, resCnst.project_revision_id);

									bool found = false;
									for (int p = ccc.Pathes(), idx = 0; idx < p; idx++)
									{
										if (ccc.IsEmpty(idx))
											continue;
										var loc = ccc.GetLocation(idx);
										if ((loc.cloud_flags & (int)vim.ItemLocation.Flags.CLOUD_EXIST) != 0) //already interaly uploaded
											continue;
										bool exists = ccc.IsLocalExistByIndex(idx);
										if (exists)
										{
											found = true;
											break;
										}
									}
									if (!found)
										continue;

									var content = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.id == resCnst.content_id).First();

									// previous is unchanged, then create new content record
									content.uuid = System.Guid.NewGuid().ToString("N");
									content.project_revision_id = branch.id;

									dbc.Insert(content);

									ccc = this.createDocumentContent(
										content.id, ralveto.db.DocumentType.CAD, (ralveto.db.DocumentContentType)i, resCnst.sub_type, resCnst.location, branch.id);
									all_content.Add(ccc);
								}
							}
						}
					}
				}

				// document parts
				var resDocPartsCnstns = dbc.Table<ralveto.db.DocumentPartContent>().Where(row => row.project_revision_id == branch.id);
				if (resDocPartsCnstns != null)
				{
					foreach (var item in resDocPartsCnstns)
					{
						bool fromDelete = false;
						if (lastCommittedRev != null)
						{
							var curResp = this.queryDocumentPartContent(item.document_part_id, item.type, lastCommittedRev);
							if (curResp != null)
							{
								if (item.sub_type == curResp.sub_type &&
									ralveto.Utils.IsEquals(item.location, curResp.location))
								{
									fromDelete = true;
								}
								else if (item.location != null)
								{
									{
										// create content for compare ignoring paths
										var doc = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.id == item.document_part_id).First();
										var branchContent2 = this.createDocumentPartContent(item, doc.type);
										if (branchContent2 != null)
										{
											// compare content without path (local names)!
											fromDelete = branchContent2.IsLocalEquals(curResp.location);
										}
									}
								}

								if (fromDelete)
									dbc.Delete<ralveto.db.DocumentPartContent>(item.id);
							}
						}
						// upload changed values
						if (!fromDelete && item.location != null)
						{
							var doc = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.id == item.document_part_id).First();
							ralveto.Project.IContent ccc = this.createDocumentPartContent(item, doc.type);
							if (ccc != null)
								all_content.Add(ccc);
						}
					}
				}

				return ResultInfo.Ok;
			});
			if (resInfo.res != Result.OK)
				return resInfo;

			#endregion Queue and Upload

			
            // New uploads use DEFLATE by default. For the two runtimes below, LZMA2 is chosen when
            // no editor settings exist, when lm_settings.lhOpt is true, or when
            // settings.compMethod is 1 or missing. For example, compMethod 0 keeps DEFLATE.
            vim.ItemLocation.Flags eSettingsCompMethod = vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE;
			if (vim.HostApp.runtime == vim.HostApp.Runtime.REVIT ||
				vim.HostApp.runtime == vim.HostApp.Runtime.BIM360)
			{
				// The settings content is fetched first and waited on synchronously, so
				// Prj4_EditorSceneSettingsJson can read it. A download error stops the commit only
				// when no path came back.
				using (var settingsDownloadedEvent = new ManualResetEvent(false))
				{
					ResultInfo settingsDownloadedResult = ResultInfo.Ok;
					string settingsPath = null;
					var settingsContent = this.GetContent(ralveto.db.ContentType.VIM_SETTINGS);
					if (settingsContent == null)
						settingsDownloadedEvent.Set();
					else
						RevisionControl.Prj4_RequestContentByIndex(settingsContent, 0,
							(ResultInfo resinfo, string path) =>
							{
								settingsDownloadedResult = resinfo;
								settingsPath = path;

								settingsDownloadedEvent.Set();
							});

					settingsDownloadedEvent.WaitOne();
					if (string.IsNullOrEmpty(settingsPath) && !settingsDownloadedResult.IsOk)
						return settingsDownloadedResult;
				}

				var eSettings = this.Prj4_EditorSceneSettingsJson();
				if (eSettings == null)
				{
					eSettingsCompMethod = vim.ItemLocation.Flags.CLOUD_CMP_LZMA2;
				}
				else
				{
					//окрашивание
					bool useLightmixAddon = false;
					JsonData lm_settings;
					if (eSettings.TryGetValue("lm_settings", out lm_settings))
					{
						lm_settings.TryGetValue("lhOpt", out useLightmixAddon);
					}
					if (useLightmixAddon == true)
					{
						eSettingsCompMethod = vim.ItemLocation.Flags.CLOUD_CMP_LZMA2;
					}
					else
					{
						//сжатие
						int compMethod = 1;
						JsonData settings;
						if (eSettings.TryGetValue("settings", out settings))
						{
							if (!settings.TryGetValue("compMethod", out compMethod))
								compMethod = 1;
						}
						if (compMethod == 1)
							eSettingsCompMethod = vim.ItemLocation.Flags.CLOUD_CMP_LZMA2;
					}
				}
			}

			// update location fields flags before upload
			foreach (var cont in all_content)
			{
				// Before upload, each local file not yet in the cloud gets its current size, and
				// any compression bits it has are replaced by the chosen method. Files without
				// compression bits stay uncompressed. A path that is neither local nor already in
				// the cloud fails the commit with ErrorInternal.
				var pathes = cont.Pathes();
				for (int i = 0; i < pathes; i++)
				{
					vim.ItemLocation loc = cont.GetLocation(i);
					if (loc == null || cont.IsEmpty(i) || cont.IsZENROVEXLinkByIndex(i))
						continue;

					if (cont.IsLocalExistByIndex(i, branch.branch_folder))
					{
						if ((loc.cloud_flags & (int)vim.ItemLocation.Flags.CLOUD_EXIST) == 0)
						{
							loc.size = (new FileInfo(cont.FullLocalPathByIndex(i, branch.branch_folder)).Length);
							if ((loc.cloud_flags & (int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
											             vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
											             vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)) != 0)
							{
								loc.cloud_flags = (loc.cloud_flags & ~(int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
																		    vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
																		    vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)) | (int)eSettingsCompMethod;
							}
						}
						else
						{
							zeroedSize += loc.size;
						}
						totalSize += loc.size;
					}
					else if ((loc.cloud_flags & (int)vim.ItemLocation.Flags.CLOUD_EXIST) == 0)
					{
						string message = string.Format("Commit: content not found: {0}", cont.FullLocalPathByIndex(i, branch.branch_folder));
						Log.Write(message);
						return new ResultInfo(Result.ErrorInternal, message);
					}
				}
			}

			// ScoreCounter is reset for the upload, which then gets 95% of the commit progress;
			// the thumbnail takes 1% and the metadata 4%.
			ScoreCounter.Init(0, SyncOperation.Commit);

			// upload all assets
			ResultInfo resContents = uploadContents2(branch, all_content, progress.Child(0.95f, "uploadContents"));
			Log.Write("upload contents result: {0}", resContents.ToString());

			if (!resContents.IsSucceeded)
				return resContents;

			if (vim.BelbevikProgressArgs.Canceled)
				return new ResultInfo(Result.ErrorCanceled);

			// Thumbnail and title failures are logged and ignored, and the commit goes on. A
			// successful thumbnail edit clears the header cache and stores the new PreviewLink.
			if (trumbContent != null)
			{
				vim.BelbevikProgressArgs thumbProgress = progress.Child(0.01f, "uploadThumb");
				try
				{
					var result = RevisionControl.EditThumbnail(trumbContent.FullLocalPath(), this.Params);
					if (result != Result.OK)
					{
						Log.Write("Commit Thumbnail error: {0}, ignore", result);
					}
					else
					{
						// update smallPreviewLink!
						ClearProjectInfoCache();
						BelbevikProjectInfo header;
						if (GetHeader(this.GetProjectReference(), out header).IsOk)
						{
							this.Prj4_PropSet(ralveto.db.ProjectPropType.ZENROVEX_THUMBNAIL, header.PreviewLink);
						}
					}
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
				}
				thumbProgress.SetValue(1.0f);
			}

			if (vim.BelbevikProgressArgs.Canceled)
				return new ResultInfo(Result.ErrorCanceled);

			// update title
			if (this.Prj4_PropAsBool(ralveto.db.ProjectPropType.CHANGES_TITLE))
			{
				string newValue = this.Prj4_PropAsString(ralveto.db.ProjectPropType.ZENROVEX_TITLE);
				var res = RevisionControl.doProjectEditField(this.GetProjectReference(), "title", newValue);
				if (res != Result.OK)
				{
					Log.Write("Commit Title error: {0}, ignore", res);
				}
				else
				{
					this.Prj4_PropSet(ralveto.db.ProjectPropType.CHANGES_TITLE, false);
					ClearProjectInfoCache();
				}
			}

			if (vim.BelbevikProgressArgs.Canceled)
				return new ResultInfo(Result.ErrorCanceled);

			// create project revision model
			ScoreCounter.Init(0, SyncOperation.UpdateDB);
			{
				// The descriptor is read from the branch description (default when absent) and
				// stamped with the product version. It also gets scene totals summed over the CAD
				// link nodes that traverseChilds visits. It is then written back in starred form
				// together with a new revision uuid.
				RevisionDesc4 revDesc;
				BelbevikProject.readParamsFromDesc(branch.description, out revDesc);
				revDesc.productVersion = ralveto.Utils.ProductVer;

				try
				{
					var cads = this.Prj4_GetCads((ProjectRev)null);
					foreach (var cad in cads)
					{
						if (cad.link != null && cad.link.root != null)
						{
							cad.link.root.traverseChilds((node) =>
							{
								if (node.stats != null)
								{
									if (revDesc.sceneStats == null)
										revDesc.sceneStats = new vim.SceneStats();
									revDesc.sceneStats.faces += node.stats.faces;
									revDesc.sceneStats.meshes += node.stats.meshes;
									revDesc.sceneStats.objects += node.stats.objects;
								}
							}, 99999);
						}
					}
				}
				catch (Exception e)
				{
					Log.WriteError("Written revDesc.sceneStats", e);
				}

				resInfo = this.try_transaction_commit((dbc) =>
				{
					branch = this.updateRevisionFields(dbc, branch, rev =>
					{
						rev.description = writeParamsToDesc(revDesc);
						rev.uuid = System.Guid.NewGuid().ToString("N");
					});
					return ResultInfo.Ok;
				});
			}
			if (!resInfo.IsOk)
				return resInfo;

			#region Metadata upload
			// Each of the seven metadata steps adds 0.14 to the 4% child progress, 0.98 of it in
			// all.
			float progress_full = 0.14f;
			var sendMetadataProgress = progress.Child(0.04f, "uploadDatabase");

			// read all new content
			string project_version = branch.project_version;
			// A branch at v3.99 is reported to the server as v4.00.
			if ("v3.99".Equals(project_version))
				project_version = "v4.00";

			Web.Request(Web.Methods.projectAddRevision, out resInfo,
				new string[] {
					amazon.lib.Web.PROJECT_ID_TAG, Params.bucketName, 
					"uuid", branch.uuid,
					"notes", (branch.notes != null) ? branch.notes : "",
					"description", (branch.description != null) ? branch.description : "",
					"project_version", project_version,
				});
			if (!resInfo.IsSucceeded)
				return resInfo;
			sendMetadataProgress.Increment(progress_full);

			// Metadata is posted in dependency order: revision, contents, documents, document
			// contents, document parts, part contents. Document contents and parts carry their
			// document's uuid, and part contents their part's uuid, instead of local ids.
			var contentsJson = new List<amazon.lib.db.ContentJsonTo>();
			resInfo = this.try_transaction_rollback((dbc) =>
			{
				var resContent = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == branch.id);
				if (resContent != null)
				{
					foreach (var itemContent in resContent)
					{
						ContentJsonTo contentJson = new ContentJsonTo(itemContent);
						contentsJson.Add(contentJson);
					}
				}
				return ResultInfo.Ok;
			});
			if (!resInfo.IsSucceeded)
				return resInfo;
			if (contentsJson.Count > 0)
			{
				resInfo = this.commitV4_PostList<ContentJsonTo>(Web.Methods.projectAddContents, contentsJson, revision_uuid: branch.uuid);
				if (!resInfo.IsSucceeded)
					return resInfo;
			}
			sendMetadataProgress.Increment(progress_full);

			var docsJson = new List<DocumentJsonTo>();
			resInfo = this.try_transaction_rollback((dbc) =>
			{
				var resDoc = dbc.Table<ralveto.db.Document>().Where(row => row.created_project_revision_id == branch.id);
				if (resDoc != null)
				{
					foreach (var item in resDoc)
					{
						DocumentJsonTo docJson = new DocumentJsonTo(item);
						docsJson.Add(docJson);
					}
				}
				return ResultInfo.Ok;
			});
			if (!resInfo.IsSucceeded)
				return resInfo;
			if (docsJson.Count > 0)
			{
				resInfo = this.commitV4_PostList<DocumentJsonTo>(Web.Methods.projectAddDocuments, docsJson, revision_uuid: branch.uuid);
				if (!resInfo.IsSucceeded)
					return resInfo;
			}
			sendMetadataProgress.Increment(progress_full);

			var documentContentsJson = new List<DocumentContentJsonTo>();
			resInfo = this.try_transaction_rollback((dbc) =>
			{
				var resCnt = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id == branch.id);
				if (resCnt != null)
				{
					foreach (var item in resCnt)
					{
						var doc = dbc.Table<ralveto.db.Document>().Where(row => row.id == item.document_id).First();

						DocumentContentJsonTo docCntsJson = new DocumentContentJsonTo(item, doc.uuid);
						documentContentsJson.Add(docCntsJson);
					}
				}
				return ResultInfo.Ok;
			});
			if (!resInfo.IsSucceeded)
				return resInfo;
			if (documentContentsJson.Count > 0)
			{
				resInfo = this.commitV4_PostList<DocumentContentJsonTo>(Web.Methods.projectAddDocumentContents, documentContentsJson, revision_uuid: branch.uuid);
				if (!resInfo.IsSucceeded)
					return resInfo;
			}
			sendMetadataProgress.Increment(progress_full);

			var docPartsJson = new List<DocumentPartJsonTo>();
			resInfo = this.try_transaction_rollback((dbc) =>
			{
				var resDocParts = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.created_project_revision_id == branch.id);
				if (resDocParts != null)
				{
					foreach (var item in resDocParts)
					{
						var doc = dbc.Table<ralveto.db.Document>().Where(row => row.id == item.document_id).First();

						DocumentPartJsonTo docPartJson = new DocumentPartJsonTo(item, doc.uuid);
						docPartsJson.Add(docPartJson);
					}
				}
				return ResultInfo.Ok;
			});
			if (!resInfo.IsSucceeded)
				return resInfo;
			if (docPartsJson.Count > 0)
			{
				resInfo = this.commitV4_PostList<DocumentPartJsonTo>(Web.Methods.projectAddDocumentParts, docPartsJson, revision_uuid: branch.uuid);
				if (!resInfo.IsSucceeded)
					return resInfo;
			}
			sendMetadataProgress.Increment(progress_full);

			var documentPartContentsJson = new List<DocumentPartContentJsonTo>();
			resInfo = this.try_transaction_rollback((dbc) =>
			{
				var resDocCnt = dbc.Table<ralveto.db.DocumentPartContent>().Where(row => row.project_revision_id == branch.id);
				if (resDocCnt != null)
				{
					foreach (var item in resDocCnt)
					{
						var doc = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.id == item.document_part_id).First();

						DocumentPartContentJsonTo docPartCntsJson = new DocumentPartContentJsonTo(item, doc.uuid);
						documentPartContentsJson.Add(docPartCntsJson);
					}
				}
				return ResultInfo.Ok;
			});
			if (!resInfo.IsSucceeded)
				return resInfo;
			if (documentPartContentsJson.Count > 0)
			{
				resInfo = this.commitV4_PostList<DocumentPartContentJsonTo>(Web.Methods.projectAddDocumentPartContents, documentPartContentsJson, revision_uuid: branch.uuid);
				if (!resInfo.IsSucceeded)
					return resInfo;
			}
			sendMetadataProgress.Increment(progress_full);

			// update branch
			resInfo = this.try_transaction_commit((dbc) =>
			{
				// The branch is UPLOADED while the server commits, and is set back to EDIT if that
				// request fails.
				branch = this.updateRevisionFields(dbc, branch, delegate(ProjectRev rev)
				{
					rev.branch_type = ProjectBranchType.UPLOADED;
				});
				return ResultInfo.Ok;
			});
			if (!resInfo.IsOk)
				return resInfo;
			var answerJsonData = Web.Request(Web.Methods.projectCommitRevision, out resInfo,
				new string[] {
					amazon.lib.Web.PROJECT_ID_TAG, branch.uuid,
					"home_viewpoint_uuid", (branch.home_viewpoint_uuid != null) ? branch.home_viewpoint_uuid : "",
				});

			if (!resInfo.IsSucceeded)
			{
				// update branch
				this.try_transaction_commit((dbc) =>
				{
					branch = this.updateRevisionFields(dbc, branch, delegate(ProjectRev rev)
					{
						rev.branch_type = ProjectBranchType.EDIT;
					});
					return ResultInfo.Ok;
				});
				return resInfo;
			}

			// The server's answer supplies the revision number, author e-mail and creation time; a
			// malformed answer returns ErrorInternal.
			int commit_branch_number = 0;
			try
			{
				commit_branch_number = answerJsonData["number"].GetInt();
				JsonData author = answerJsonData["author"];
				branch.author = author["email"].GetString();
				string strCreated = answerJsonData["created"].ToString();
				branch.created = DateTime.Parse(strCreated, System.Globalization.DateTimeFormatInfo.InvariantInfo);
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
				return new ResultInfo(Result.ErrorInternal, null, ex);
			}
			sendMetadataProgress.Increment(progress_full);
			#endregion Metadata upload

			#region Delete temporary "upload" files
			// Files committed from a branch folder are moved to their main local path
			// (FullLocalPathByIndex with an empty folder). An existing target is kept, a failed
			// move falls back to an overwriting copy, and errors are only logged. The branch
			// folder is then deleted.
			if (!String.IsNullOrEmpty(branch.branch_folder))
			{
				foreach (var cont in all_content)
				{
					var pathes = cont.Pathes();
					for (int i = 0; i < pathes; i++)
					{
						if (cont.IsEmpty(i) || cont.IsZENROVEXLinkByIndex(i))
							continue;
						var src_lpath = cont.FullLocalPathByIndex(i, branch.branch_folder);
						if (!String.IsNullOrEmpty(src_lpath) && File.Exists(src_lpath))
						{
							var dst_lpath = cont.FullLocalPathByIndex(i, string.Empty);

							try
							{
								if (!File.Exists(dst_lpath))
								{
									try
									{
										ralveto.Utils.EnsureDirectory(dst_lpath);
										File.Move(src_lpath, dst_lpath);
									}
									catch (Exception ex)
									{
										Log.Write(ex.ToString());
										File.Copy(src_lpath, dst_lpath, true);
									}
								}
							}
							catch (Exception ex)
							{
								Log.Write(ex.ToString());
							}
						}
					}
				}
				try
				{
					var folder = Path.Combine(this.Prj4_FolderPath(), branch.branch_folder);
					if (Directory.Exists(folder))
						Directory.Delete(folder, true);
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
				}
			}
			#endregion Delete temporary "upload" files

			#region Create new branch
			resInfo = this.try_transaction_commit((dbc) =>
			{
				// The branch becomes the COMMIT revision with the server's number.
				// CACHE_LAST_REVISION advances only when a committed row exists at the branch's
				// old number and the new number is exactly one more. For example, old 5 and new 6
				// store 6. New 8, after others committed 6 and 7, leaves the cache for the next
				// update to fill. With no committed row at the old number, the cache becomes -1,
				// or 0 when the new number is 0.
				branch.branch_folder = null;

				var cur_branch_number = branch.number;
				branch.number = commit_branch_number;
				branch.branch_type = ralveto.db.ProjectBranchType.COMMIT;

				var revBranch = dbc.Table<ProjectRev>().Where(row => row.number == cur_branch_number && row.branch_type == ProjectBranchType.COMMIT).FirstOrDefault();
				if (revBranch == null)
				{
					if (branch.number != 0)
						dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.CACHE_LAST_REVISION, asInt = -1 });
					else
						dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.CACHE_LAST_REVISION, asInt = branch.number });
				}
				else
				{
					if (revBranch.number + 1 == branch.number)
						dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.CACHE_LAST_REVISION, asInt = branch.number });
				}

				dbc.Update(branch);

				// The committed revision becomes the current one, and a fresh EDIT branch is
				// created for further work.
				dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.CON_CURRENT_ID, asInt = branch.id });

				// create imaginary branch
				this.CreateRevisionBranch(ProjectBranchType.EDIT, true, true);

				this.Prj4_PropSet(ralveto.db.ProjectPropType.CHANGES_IS_HOME_VIEWPOINT, false);

				return ResultInfo.Ok;
			});
			if (resInfo.res != Result.OK)
				return resInfo;
			#endregion Create new branch

			return ResultInfo.Ok;
		}

		/// <summary>
		/// Posts list in chunks of 100 as a JSON "data" field, adding revision_uuid when given. For
		/// example, 250 items go out as 100, 100 and 50. The first non-OK response stops the loop
		/// and is returned; an empty list returns OK without any request.
		/// </summary>
		private ResultInfo commitV4_PostList<T>(Web.Methods method, List<T> list, string revision_uuid = null)
		{
			int partSize = 100;
			int totalLength = list.Count;
			int current = 0;
			ResultInfo resInfo = new ResultInfo(Result.OK);
			while (current < totalLength)
			{
				int readSize = totalLength - current;
				if (readSize > partSize)
					readSize = partSize;

				List<T> partList = new List<T>(readSize);
				int i;
				for (i = 0; i < readSize; i++)
				{
					partList.Add(list[current++]);
				}

				var rp = new Web.RequestParams { "data", JsonMapper.ToJson(partList) };
				if (!string.IsNullOrEmpty(revision_uuid))
				{
					rp.Add("revision_uuid", revision_uuid);
				}
				Web.Request(method, out resInfo, rp.Get());

				if (resInfo.res != Result.OK)
				{
					break;
				}
			}

			return resInfo;
		}

		/// <summary>
		/// Writes only when the stored path differs; null or empty input is ignored.
		/// </summary>
		public void tryUpdateLocalStoragePath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return;

			// update path always

			string cachedPath = Prj4_PropAsString(ralveto.db.ProjectPropType.LOCAL_STORAGE);
			if (!string.Equals(cachedPath, path))
			{
				Prj4_PropSet(ralveto.db.ProjectPropType.LOCAL_STORAGE, path);
			}
		}

		// CommitV4 end
		#endregion CommitV4

		#region UpdateV4
		public bool updateV4_rollback()
		{
			// Deletes every UPDATED branch, that is, revisions inserted by an update that was
			// never accepted. _updateV4 runs this before starting and after any failure, so a
			// failed update leaves no UPDATED rows when the deletion succeeds.
			var resInfo = this.try_transaction_commit((dbc) =>
			{
				var resPrjRevs = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.branch_type == ProjectBranchType.UPDATED);
				if (resPrjRevs != null)
				{
					foreach (var prjRev in resPrjRevs)
					{
						if (!this.DeleteBranch(prjRev, true))
							return new ResultInfo(Result.ErrorDatabase);
					}
				}
				return new ResultInfo(Result.OK);
			});
			return (resInfo.res == Result.OK);
		}

		// append changes
		// return null if need to break updating
		internal static ResultInfo updateV4_RequestPage<T>(string bucketName, Web.Methods method, int from, int to, int page, ref int pages, out List<T> list)
		{
			// Fetches one page of a paged list for the revisions from..to. pages is read from the
			// response only for page 0 and otherwise kept as passed in. list stays null when data
			// is missing, not an array, or empty; a JSON mapping error returns ErrorInternal.
			list = null;
			ResultInfo resInfo;
			var jData = Web.Request(method, out resInfo,
				new string[] {
					amazon.lib.Web.PROJECT_ID_TAG, bucketName,
					"from", from.ToString(),
					"to", to.ToString(),
					"page", page.ToString()
				});
			if (!resInfo.IsOk)
			{
				return resInfo;
			}

			if (page == 0)
				jData.TryGetValue("pages", out pages);

			JsonData o;
			if (jData.TryGetValue("data", out o) && o.IsArray && o.Count > 0)
			{
				try
				{
					list = JsonMapper.ToObject<List<T>>(o.ToJson());
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
					return new ResultInfo(Result.ErrorInternal, null, ex);
				}
			}
			return ResultInfo.Ok;
		}


		/// <summary>
		/// Brings the local database from fromRevisionNum up to toRevisionNum. First the cached
		/// title (unless changed locally) and the thumbnail link are refreshed from the header. The
		/// loop then skips revisions already committed locally. Trace from 5 to 10 with local last
		/// commit 7: it fetches 5..6, skips 7, then fetches 8..10. With local last commit 5 it
		/// skips 5 and fetches 6..10. Only the final _updateV4 call drives the progress bar.
		/// </summary>
		public ResultInfo updateV4(int fromRevisionNum, int toRevisionNum, ralveto.ProgressAsyncInterface progress)
		{
			if (!this.Prj4_IsEmpty() && !this.Prj4_PropAsBool(ralveto.db.ProjectPropType.CHANGES_TITLE)) // only for opened project
			{
				BelbevikProjectInfo header;
				ResultInfo resInfo = GetHeader(this.GetProjectReference(), out header);
				if (resInfo.IsOk)
				{
					string titleNew = header.Name;
					string titleCached = this.Prj4_PropAsString(ralveto.db.ProjectPropType.ZENROVEX_TITLE);
					if (!string.Equals(titleCached, titleNew))
					{
						this.Prj4_UpdateTitle(titleNew, false);
					}
				}
			}

			if (!this.Prj4_IsEmpty()) // only for opened project
			{
				BelbevikProjectInfo header;
				ResultInfo resInfo = GetHeader(this.GetProjectReference(), out header);
				if (resInfo.IsOk)
				{
					string newVal = header.SmallPreviewLink;
					string oldVal = this.Prj4_PropAsString(ralveto.db.ProjectPropType.ZENROVEX_THUMBNAIL);
					if (!string.Equals(oldVal, newVal))
					{
						this.Prj4_PropSet(ralveto.db.ProjectPropType.ZENROVEX_THUMBNAIL, newVal);
					}
				}
			}
			
			while (true)
			{
				ProjectRev last_main_rev = null;
				this.try_transaction_rollback((dbc) =>
				{
					int main_revision_id = this.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.COMMIT);
					if (main_revision_id != 0)
						last_main_rev = dbc.Table<ProjectRev>().Where(row => row.id == main_revision_id).FirstOrDefault();
					return ResultInfo.Ok;
				});

				if (last_main_rev == null || last_main_rev.number < fromRevisionNum)
					break;

				if (fromRevisionNum == last_main_rev.number)
				{
					ResultInfo res = this.try_transaction_commit((dbc) =>
					{
						ResultInfo resProp = this.Prj4_PropSet(ralveto.db.ProjectPropType.CACHE_LAST_REVISION, last_main_rev.number);
						if (!resProp.IsOk)
							return resProp;

						return updateProjectPropLastRevisionV4();
					});
					if (!res.IsOk)
						return res;

					fromRevisionNum++;
					continue;
				}

				if (last_main_rev.number > toRevisionNum)
					break;

				int _toRevisionNum = last_main_rev.number - 1;
				ResultInfo resUpdate = _updateV4(fromRevisionNum, _toRevisionNum, progress, false);
				if (!resUpdate.IsOk)
					return resUpdate;

				fromRevisionNum = _toRevisionNum + 1;
			}
			return _updateV4(fromRevisionNum, toRevisionNum, progress, true);
		}

		/// <summary>
		/// Records each non-link cloud path of content in CloudContent, keyed by the hash of the
		/// lower-cased path, unless already present. It adds a CloudFileFingerprint row when that
		/// table exists. Item.Init looks these rows up, so files that arrived through an update are
		/// not uploaded again by a later commit.
		/// </summary>
		void registerCloudContent(SQLite.SQLiteConnection dbc, ralveto.Project.IContent content)
		{
			if (content == null)
				return;

			bool existTableCloudFileFingerprint = ralveto.Project.isExistTableCloudFileFingerprint(dbc);

			for (int i = 0, pathes = content.Pathes(); i < pathes; i++)
			{
				if (content.IsZENROVEXLinkByIndex(i))
					continue;

				var _cloudPath = content.CloudPathByIndex(i);
				if (string.IsNullOrEmpty(_cloudPath))
					continue;

				string path = _cloudPath.ToLowerInvariant();

				var cloud_fingerprint = (long)vim.Hash.Long(path);

				var resHash = dbc.Table<ralveto.db.CloudContent>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
				if (resHash == null)
				{
					var locOrigin = content.GetLocation(i);

					var loc2Insert = new vim.ItemLocation
					{
						file_name = _cloudPath,
						cloud_flags = locOrigin.cloud_flags,
						cloud_hash  = locOrigin.cloud_hash,
						cloud_size  = locOrigin.cloud_size,
						hash        = locOrigin.hash,
						size        = locOrigin.size,
					};
					ralveto.db.CloudContent cnt = new ralveto.db.CloudContent
					{
						hash = cloud_fingerprint,
						location = vim.ItemLocation.SerializeToBytes(loc2Insert),
					};
					dbc.Insert(cnt);

					if (existTableCloudFileFingerprint)
					{
						var cfgpr = new ralveto.db.CloudFileFingerprint
						{
							hash = cloud_fingerprint,
						};
						dbc.Insert(cfgpr);
					}
				}
			}
		}

		/// <summary>
		/// Fetches six record kinds for the revision range and inserts them under UPDATED
		/// revisions. A final transaction then turns those revisions into COMMIT. The order
		/// matters: rows find their revision, document or part by uuid with First(), which throws
		/// when the parent is not inserted yet. Each page is its own transaction, and a failure or
		/// cancel deletes all UPDATED branches.
		/// </summary>
		private ResultInfo _updateV4(int fromRevisionNum, int toRevisionNum, ralveto.ProgressAsyncInterface progress, bool updateProgress)
		{
			ResultInfo result = ResultInfo.Ok;

			if (fromRevisionNum > toRevisionNum)
			{
				return result;
			}

			if (!updateV4_rollback())
				return new ResultInfo(Result.ErrorDatabase);

			// Checked before every page; on cancel it records ErrorCanceled in result and rolls
			// back.
			Func<bool> checkProgressCancel = () =>
			{
				if (progress.isCancelRequest())
				{
					result = new ResultInfo(Result.ErrorCanceled);
					this.updateV4_rollback();
					return true;
				}
				return false;
			};

			float progressStart = 0.01f;
			float progressEnd = 0.05f;
			float progressStep = 0.0f;
			if (updateProgress == true)
				progress.@set(progressStart);


			int pages = 0;
			int page = 0;
			// Moves to the next phase's progress range and resets the page counters of the
			// do-while loops. If a response gives no pages, pages stays 0 and that phase's loop
			// runs once. Phases span 1-5%, 5-20%, 20-35%, 35-55%, 55-60% and 60-99%.
			Action<float> progressEnter = (float end) =>
			{
				progressStart = progressEnd;
				progressEnd = end;
				if (updateProgress == true)
					progress.@set(progressStart);
				pages = 0;
				page = 0;
			};
			// With more than one page, the step is the phase range divided by the page count,
			// fixed at page 0. For example, 4 pages over 5-20% add 0.0375 each.
			Action progressPage = () =>
			{
				if (updateProgress == true && pages > 1)
				{
					if (page == 0)
					{
						progressStep = (progressEnd - progressStart) / pages;
					}

					progress.inc(progressStep);
				}
			};

			// project revision

			do
			{
				if (checkProgressCancel())
					return result;

				List<ProjectRevJson> list;
				result = updateV4_RequestPage<ProjectRevJson>(Params.bucketName, Web.Methods.projectGetRevisions, fromRevisionNum, toRevisionNum, page, ref pages, out list);
				if (result.res != Result.OK)
					return result;
				if (list != null)
				{
					result = this.try_transaction_commit((dbc) =>
					{
						// If the local EDIT branch has the same uuid as an incoming revision, it
						// gets a new uuid. Later uuid lookups then find only the incoming row.
						var rev = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.EDIT).FirstOrDefault();

						foreach (var revJson in list)
						{
							var prevRev = revJson.get();
							prevRev.branch_type = ProjectBranchType.UPDATED;
							if (rev != null && String.Equals(rev.uuid, prevRev.uuid))
							{
								updateRevisionFields(dbc, rev, delegate(ProjectRev rev2)
								{
									rev2.uuid = System.Guid.NewGuid().ToString("N");
								});
							}
							dbc.Insert(prevRev);
						}
						return ResultInfo.Ok;
					});
					if (result.res != Result.OK)
					{
						updateV4_rollback();
						return result;
					}
				}

				progressPage();
			} while (++page < pages);

			progressEnter(0.2f); // 20 %

			// content

			do
			{
				if (checkProgressCancel())
					return result;

				List<ContentJson> list;
				result = updateV4_RequestPage<ContentJson>(Params.bucketName, Web.Methods.projectGetContents, fromRevisionNum, toRevisionNum, page, ref pages, out list);
				if (result.res != Result.OK)
					return result;
				if (list != null)
				{
					result = this.try_transaction_commit((dbc) =>
					{
						foreach (var contentJson in list)
						{
							var _content = contentJson.get();
							// Each content row is linked to its revision by uuid;
							// registerCloudContent then records its cloud files.
							ralveto.db.ProjectRev prevRev = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.uuid == contentJson.revision_uuid).First();
							_content.project_revision_id = prevRev.id;
							dbc.Insert(_content);

							// gc
							if (_content.location != null)
								registerCloudContent(dbc, this.createContent(_content));
						}
						return ResultInfo.Ok;
					});
					if (result.res != Result.OK)
					{
						updateV4_rollback();
						return result;
					}
				}

				progressPage();
			} while (++page < pages);

			progressEnter(0.35f); // 35 %

			// documents

			do
			{
				if (checkProgressCancel())
					return result;

				List<DocumentJson> list;
				result = updateV4_RequestPage<DocumentJson>(Params.bucketName, Web.Methods.projectGetDocuments, fromRevisionNum, toRevisionNum, page, ref pages, out list);
				if (result.res != Result.OK)
					return result;
				if (list != null)
				{
					result = this.try_transaction_commit((dbc) =>
					{
						foreach (var documentJson in list)
						{
							var _doc = documentJson.get();

							ralveto.db.ProjectRev createRev = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.uuid == documentJson.revision_uuid).First();
							_doc.created_project_revision_id = createRev.id;

							dbc.Insert(_doc);
						}
						return ResultInfo.Ok;
					});
					if (result.res != Result.OK)
					{
						updateV4_rollback();
						return result;
					}
				}

				progressPage();
			} while (++page < pages);

			progressEnter(0.55f); // 55 %

			// document content

			do
			{
				if (checkProgressCancel())
					return result;

				List<DocumentContentJson> list;
				result = updateV4_RequestPage<DocumentContentJson>(Params.bucketName, Web.Methods.projectGetDocumentContents, fromRevisionNum, toRevisionNum, page, ref pages, out list);
				if (result.res != Result.OK)
					return result;
				if (list != null)
				{
					result = this.try_transaction_commit((dbc) =>
					{
						foreach (var documentContentJson in list)
						{
							var dc = documentContentJson.get();

							ralveto.db.Document doc = dbc.Table<ralveto.db.Document>().Where(row => row.uuid == documentContentJson.document_uuid).First();
							ralveto.db.ProjectRev prevRev = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.uuid == documentContentJson.revision_uuid).First();
							dc.document_id = doc.id;
							dc.project_revision_id = prevRev.id;

							dbc.Insert(dc);

							// gc
							if (dc.location != null)
								registerCloudContent(dbc, this.createDocumentContent(dc, doc.type));
						}
						return ResultInfo.Ok;
					});
					if (result.res != Result.OK)
					{
						updateV4_rollback();
						return result;
					}
				}

				progressPage();
			} while (++page < pages);

			progressEnter(0.6f); // 60 %

			// document parts
			do
			{
				if (checkProgressCancel())
					return result;

				List<DocumentPartJson> list;
				result = updateV4_RequestPage<DocumentPartJson>(Params.bucketName, Web.Methods.projectGetDocumentParts, fromRevisionNum, toRevisionNum, page, ref pages, out list);
				if (result.res != Result.OK)
					return result;
				if (list != null)
				{
					result = this.try_transaction_commit((dbc) =>
					{
						foreach (var documentPartJson in list)
						{
							var dp = documentPartJson.get();

							var doc = dbc.Table<ralveto.db.Document>().Where(row => row.uuid == documentPartJson.document_uuid).First();
							var createRev = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.uuid == documentPartJson.revision_uuid).First();
							dp.document_id = doc.id;
							dp.created_project_revision_id = createRev.id;

							dbc.Insert(dp);
						}
						return ResultInfo.Ok;
					});
					if (result.res != Result.OK)
					{
						updateV4_rollback();
						return result;
					}
				}

				progressPage();
			} while (++page < pages);
			
			progressEnter(0.99f); // 99 %

			// document part content

			do
			{
				if (checkProgressCancel())
					return result;

				List<DocumentPartContentJson> list;
				result = updateV4_RequestPage<DocumentPartContentJson>(Params.bucketName, Web.Methods.projectGetDocumentPartContents, fromRevisionNum, toRevisionNum, page, ref pages, out list);
				if (result.res != Result.OK)
					return result;
				if (list != null)
				{
					result = this.try_transaction_commit((dbc) =>
					{
						foreach (var documentPartContentJson in list)
						{
							var dpc = documentPartContentJson.get();

							var dp = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.uuid == documentPartContentJson.document_part_uuid).First();
							var prevRev = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.uuid == documentPartContentJson.revision_uuid).First();
							dpc.document_part_id = dp.id;
							dpc.project_revision_id = prevRev.id;

							dbc.Insert(dpc);

							// gc
							if (dpc.location != null)
								registerCloudContent(dbc, this.createDocumentPartContent(dpc, dp.type));
						}
						return ResultInfo.Ok;
					});
					if (result.res != Result.OK)
					{
						updateV4_rollback();
						return result;
					}
				}

				progressPage();
			} while (++page < pages);

			// Every UPDATED revision becomes COMMIT, and the highest number above the cached last
			// revision is tracked. Unless the user changed the home viewpoint, that revision's
			// home viewpoint is applied. It goes to the open edit branch when that branch's number
			// is at or below the new revision, or otherwise to the stored EDIT row. The cache is
			// then set to the highest number.
			result = (this.try_transaction_commit((dbc) =>
			{
				// update status for items from main
				int cacheLastRevision = Prj4_PropAsInt(ralveto.db.ProjectPropType.CACHE_LAST_REVISION);
				var resRevs = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.UPDATED);
				ProjectRev lastInserted = null;

				if (resRevs != null)
				{
					foreach (var prjRev in resRevs)
					{
						prjRev.branch_type = ProjectBranchType.COMMIT;
						dbc.Update(prjRev);

						if (cacheLastRevision < prjRev.number)
						{
							cacheLastRevision = prjRev.number;
							lastInserted = prjRev;
						}
					}
				}

				// update homeViewpoint if not changed by user
				if (lastInserted != null)
				{
					if (!Prj4_PropAsBool(ralveto.db.ProjectPropType.CHANGES_IS_HOME_VIEWPOINT))
					{
						if (!Prj4_IsEmpty() && this.currentProjectRev.branch_type == ProjectBranchType.EDIT)
						{
							if (lastInserted.number >= this.currentProjectRev.number)
							{
								// all changes done, set homevp
								this.HomeViewPointSet(lastInserted.home_viewpoint_uuid);
							}
						}
						else
						{
							var resRev = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.EDIT).FirstOrDefault();
							if (resRev != null &&
								lastInserted.number >= resRev.number &&
								!string.Equals(lastInserted.home_viewpoint_uuid, resRev.home_viewpoint_uuid))
							{
								resRev.home_viewpoint_uuid = lastInserted.home_viewpoint_uuid;
								dbc.Update(resRev);
							}
						}
					}
				}
				// update cache number
				return Prj4_PropSet(ralveto.db.ProjectPropType.CACHE_LAST_REVISION, cacheLastRevision);
			}));

			if (result.res != Result.OK)
			{
				updateV4_rollback();
				return result;
			}

			if (updateProgress == true)
				progress.@set(1f); // 100 %

			return ResultInfo.Ok;
		}

		/// <summary>
		/// Writes the properties for a freshly fetched project from the header and Params. It
		/// points the current id and the last-revision cache at the newest revision. It replaces
		/// any EDIT branch with a new one built from that revision, with the same number, version
		/// and home viewpoint.
		/// </summary>
		public ResultInfo fillProjectPropsV4(BelbevikProjectInfo belbevikProjectInfo)
		{
			var res = this.try_transaction_commit((dbc) =>
			{
				ralveto.db.Responce resLastRev = this.queryLastRevision();
				if (resLastRev == null)
					return new ResultInfo(Result.ErrorDatabase);

				dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.PROJECT_CREATED, asBool = true });
				
				dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.ZENROVEX_BUCKET_NAME, asString = belbevikProjectInfo.bucketName });

				// Requires a logged-in user: CurrentUser is read here without a null check.
				if (vim.UserInfo.CurrentUser.ServerRegion != null)
					dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.ZENROVEX_URL_REGION, asString = vim.UserInfo.CurrentUser.ServerRegion.id });

				dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.ZENROVEX_TITLE, asString = belbevikProjectInfo.Name });
				dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.ZENROVEX_ABBREVIATE, asString = belbevikProjectInfo.abbreviate });
				dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.ZENROVEX_API, asString = (this.Params.cloudStorage != null) ? this.Params.cloudStorage.api : null });
				dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.LOCAL_STORAGE, asString = this.Params.GetLocalStoragePath() });
				dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.CON_CURRENT_ID, asInt = resLastRev.id });
				dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.CACHE_LAST_REVISION, asInt = resLastRev.number });

				if (belbevikProjectInfo.Permisions != null)
					dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.ZENROVEX_PERMISSION, asBlob = vim.SPermissions.SerializeToBytes(belbevikProjectInfo.Permisions) });
				if (belbevikProjectInfo.ExternalLinks != null)
					dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.EXTERNAL_LINKS, asBlob = vim.ProjectExternalLinks.SerializeToBytes(belbevikProjectInfo.ExternalLinks) });

				// remove old temp branch
				ralveto.db.ProjectRev revTmp = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.branch_type == ProjectBranchType.EDIT).FirstOrDefault();
				if (revTmp != null)
				{
					dbc.Delete<ralveto.db.ProjectRev>(revTmp.id);
				}

				// create new temp branch
				ralveto.db.ProjectRev curPrjRev = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.id == resLastRev.id).First();
				revTmp = new ralveto.db.ProjectRev()
				{
					uuid = System.Guid.NewGuid().ToString("N"),
					branch_type = ProjectBranchType.EDIT,
					branch_folder = null,

					author = vim.UserInfo.CurrentUserEMail,
					created = DateTime.Now.ToUniversalTime(),

					project_version = curPrjRev.project_version,
					home_viewpoint_uuid = curPrjRev.home_viewpoint_uuid,

					number = curPrjRev.number,
				};
				dbc.Insert(revTmp);

				return new ResultInfo(Result.OK);
			});
			return res;
		}

		/// <summary>
		/// Points CON_CURRENT_ID at the last revision.
		/// </summary>
		public ResultInfo updateProjectPropLastRevisionV4()
		{
				var resInfo = this.try_transaction_commit((dbc) =>
				{
					var resLastRev = this.queryLastRevision();
					if (resLastRev == null)
						return new ResultInfo(Result.ErrorDatabase);

					dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.CON_CURRENT_ID, asInt = resLastRev.id });
					return ResultInfo.Ok;
				});
				return resInfo;
			}

		public ResultInfo updateNewProjectPropsV4()
		{
			this.projectReference = null;

			ResultInfo res = this.try_transaction_commit((dbc) =>
			{
				dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.ZENROVEX_BUCKET_NAME, asString = this.Params.bucketName });

				if (vim.UserInfo.CurrentUser.ServerRegion != null)
					dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.ZENROVEX_URL_REGION, asString = vim.UserInfo.CurrentUser.ServerRegion.id });

				if (this.Params.cloudStorage != null)
				{
					dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.ZENROVEX_API, asString = this.Params.cloudStorage.api });
					dbc.Update(new ralveto.db.ProjectProp() { id = ralveto.db.ProjectPropType.LOCAL_STORAGE, asString = this.Params.cloudStorage.localDir });
				}
				return ResultInfo.Ok;
			});
			return res;
		}
		#endregion UpdateV4

		#region S3 client
		/// <summary>
		/// Each read builds a new client for the project's user, and callers own and dispose it. A
		/// negative GetUser result gives null.
		/// </summary>
		private WebStorage.Client s3client
		{
			get
			{
				WebStorage.User user;
				Result res = WebStorage.User.GetUser(null, out user, false, this.Params.bucketName);
				if ((int)res >= 0)
				{
					return WebStorage.ClientFactory.New(user, this);
				}
				return null;
			}
		}
		#endregion S3 client

		#region UploadPresignedUrl
		/// <summary>
		/// Returns a presigned URL valid for lifeTimeMinutes, or null when no client could be made.
		/// The temporary client is disposed afterwards.
		/// </summary>
		private string getS3PresignedUrl(string cloud_path, int lifeTimeMinutes = 120)
		{
			base.ThrowIfDisposed();

			using (var _client = this.s3client)
			{
				if (_client == null)
					return null;

				return _client.GetPreSignedUrl(cloud_path, lifeTimeMinutes, false);
			}
		}
		#endregion

		/// <summary>
		/// Requests one subtype of a content. The answer is posted to MainThreadActions, so it runs
		/// there and not on the download thread. Foreign content, an unknown subtype or a missing
		/// location answers at once with an error. Links carry no cloud or local path; the core
		/// RequestContent handles them by provider.
		/// </summary>
		public void RequestContent(
			ralveto.Project.IContent content,
			ralveto.Project.ContentSubtype subtype,
			Action<ResultInfo, string> answer, 
			ralveto.ProgressAsyncInterface progress = null, 
			int numAttemps = -1, 
			int priority = 1)
		{
			if (answer != null)
			{
				if (content.project != this)
				{
					answer(new ResultInfo(Result.ErrorInvalidArgument, "content does not belong to this project"), null);
					return;
				}
				int indx = content.GetIndexBySubtype(subtype);
				if (indx < 0)
				{
					answer(new ResultInfo(Result.ErrorInternal), null);
					return;
				}
				ralveto.Project.RequestContentItem reqItem = new ralveto.Project.RequestContentItem
				{
					location = content.GetLocation(indx),
					content = content,
				};
				if (reqItem.location == null)
				{
					answer(new ResultInfo(Result.ErrorInternal), null);
					return;
				}
				if (!content.IsZENROVEXLinkByIndex(indx))
				{
					reqItem.cloudPath = content.CloudPathByIndex(indx);
					reqItem.localPath = content.FullLocalPathByIndex(indx, null);
				}

				RequestContent(reqItem, 0,
					(ResultInfo resInfo, string filename) =>
					{
						MainThreadActions.Add
						( 
							() => 
							{
								answer(resInfo, filename);
							}
						);
					},
					progress: progress,
					numAttemps: numAttemps,
					priority: priority,
					convertZENROVEXLinkResult: false
				);
			}
		}

		/// <summary>
		/// Same as the subtype overload, but selects the path by index, and empty paths are
		/// rejected.
		/// </summary>
		public void RequestContent(
			ralveto.Project.IContent content,
			int indx,
			Action<ResultInfo, string> answer,
			ralveto.ProgressAsyncInterface progress = null,
			int numAttemps = -1,
			int priority = 1)
		{
			if (answer != null)
			{
				if (content.project != this)
				{
					answer(new ResultInfo(Result.ErrorInvalidArgument, "content does not belong to this project"), null);
					return;
				}
				if (content.IsEmpty(indx))
				{
					answer(new ResultInfo(Result.ErrorInternal, "RequestContent is empty"), null);
					return;
				}
				ralveto.Project.RequestContentItem reqItem = new ralveto.Project.RequestContentItem
				{
					location = content.GetLocation(indx),
					content = content,
				};
				if (reqItem.location == null)
				{
					answer(new ResultInfo(Result.ErrorInternal, "RequestContent location is empty"), null);
					return;
				}
				if (!content.IsZENROVEXLinkByIndex(indx))
				{
					reqItem.cloudPath = content.CloudPathByIndex(indx);
					reqItem.localPath = content.FullLocalPathByIndex(indx, null);
				}

				RequestContent(reqItem, 0,
					(ResultInfo resInfo, string filename) =>
					{
						MainThreadActions.Add
						( 
							() => 
							{
								answer(resInfo, filename);
							}
						);
					},
					progress: progress,
					numAttemps: numAttemps,
					priority: priority,
					convertZENROVEXLinkResult: false
				);
			}
		}

		/// <summary>
		/// Builds request items for one subtype of every content. The first invalid content aborts
		/// the whole batch with an error before any download starts.
		/// </summary>
		public void RequestContent(
			List<ralveto.Project.IContent> contents,
			ralveto.Project.ContentSubtype subtype,
			Action<ResultInfo> answer, 
			ralveto.ProgressAsyncInterface progress = null, 
			int numAttemps = -1, 
			int priority = 1,
			Action<ralveto.Project, ralveto.Project.IContent, vim.ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
		{
			List<ralveto.Project.RequestContentItem> items = new List<ralveto.Project.RequestContentItem>(contents.Count);
			foreach (var content in contents)
			{
				if (content.project != this)
				{
					answer(new ResultInfo(Result.ErrorInvalidArgument, "content does not belong to this project"));
					return;
				}
				int indx = content.GetIndexBySubtype(subtype);
				if (indx < 0)
				{
					answer(new ResultInfo(Result.ErrorInternal));
					return;
				}
				ralveto.Project.RequestContentItem reqItem = new ralveto.Project.RequestContentItem
				{
					location = content.GetLocation(indx),
					content = content,
				};
				if (reqItem.location == null)
				{
					answer(new ResultInfo(Result.ErrorInternal));
					return;
				}
				if (!content.IsZENROVEXLinkByIndex(indx))
				{
					reqItem.cloudPath = content.CloudPathByIndex(indx);
					reqItem.localPath = content.FullLocalPathByIndex(indx, null);
				}

				items.Add(reqItem);
			}
			RequestContent(items, answer, progress, numAttemps, priority, skipRequest);
		}

		/// <summary>
		/// Downloads every non-empty path of the project's content. Links are always included.
		/// Cloud files are included only when CLOUD_EXIST is set and a local path is known, so
		/// files never uploaded are not requested. A null location aborts with ErrorInternal.
		/// </summary>
		public void RequestAllContent(
			Action<ResultInfo> answer,
			ralveto.ProgressAsyncInterface progress = null,
			bool checkSkipCadBody = true,
			int numAttemps = -1,
			int priority = 1,
			Action<ralveto.Project, ralveto.Project.IContent, vim.ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
		{
			if (answer == null)
				return;

			var all_content = this.Prj4_AllContent(checkSkipCadBody);
			if (all_content == null)
			{
				answer(new ResultInfo(Result.ErrorDatabase));
				return;
			}

			List<ralveto.Project.RequestContentItem> items = new List<ralveto.Project.RequestContentItem>(all_content.Count);
			foreach (ralveto.Project.IContent content in all_content)
			{
				int pathes = content.Pathes();
				for (int i = 0; i < pathes; i++)
				{
					if (content.IsEmpty(i))
						continue;

					ralveto.Project.RequestContentItem reqItem = new ralveto.Project.RequestContentItem
					{
						location = content.GetLocation(i),
						content = content,
					};
					if (reqItem.location == null)
					{
						answer(new ResultInfo(Result.ErrorInternal));
						return;
					}
					if (content.IsZENROVEXLinkByIndex(i))
					{
						items.Add(reqItem);
						continue;
					}

					reqItem.cloudPath = content.CloudPathByIndex(i);
					reqItem.localPath = content.FullLocalPathByIndex(i, null);

					if ((reqItem.location.cloud_flags & (int)vim.ItemLocation.Flags.CLOUD_EXIST) != 0 &&
						!String.IsNullOrEmpty(reqItem.localPath)) // skip empty localPath (not yet opened OTP virtual content)
						items.Add(reqItem);
				}
			}
			RequestContent(items, answer, progress, numAttemps, priority, skipRequest);
		}

		/// <summary>
		/// Same selection as RequestAllContent, limited to CAD content and without a skip callback.
		/// </summary>
		public void RequestAllCadsContent(
			Action<ResultInfo> answer,
			ralveto.ProgressAsyncInterface progress = null,
			int numAttemps = -1,
			int priority = 1)
		{
			if (answer == null)
				return;

			var all_content = this.Prj4_AllCadsContent();
			if (all_content == null)
			{
				answer(new ResultInfo(Result.ErrorDatabase));
				return;
			}

			List<ralveto.Project.RequestContentItem> items = new List<ralveto.Project.RequestContentItem>(all_content.Count);
			foreach (ralveto.Project.IContent content in all_content)
			{
				int pathes = content.Pathes();
				for (int i = 0; i < pathes; i++)
				{
					if (content.IsEmpty(i))
						continue;

					ralveto.Project.RequestContentItem reqItem = new ralveto.Project.RequestContentItem
					{
						location = content.GetLocation(i),
						content = content,
					};
					if (reqItem.location == null)
					{
						answer(new ResultInfo(Result.ErrorInternal));
						return;
					}
					if (content.IsZENROVEXLinkByIndex(i))
					{
						items.Add(reqItem);
						continue;
					}

					reqItem.cloudPath = content.CloudPathByIndex(i);
					reqItem.localPath = content.FullLocalPathByIndex(i, null);

					if ((reqItem.location.cloud_flags & (int)vim.ItemLocation.Flags.CLOUD_EXIST) != 0 &&
						!String.IsNullOrEmpty(reqItem.localPath)) // skip empty localPath (not yet opened OTP virtual content)
						items.Add(reqItem);
				}
			}
			RequestContent(items, answer, progress, numAttemps, priority, null);
		}

		/// <summary>
		/// Overload of the list download with no timeout.
		/// </summary>
		internal void RequestContent(
			List<ralveto.Project.RequestContentItem> items, 
			Action<ResultInfo> answer, 
			ralveto.ProgressAsyncInterface progress = null, 
			int numAttemps = -1, 
			int priority = 1,
			Action<ralveto.Project, ralveto.Project.IContent, vim.ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
		{
			RequestContent(items, 0, answer, progress, numAttemps, priority, skipRequest);
		}

		/// <summary>
		/// List download that sums item progress itself instead of going through
		/// TaskDownloadContents. It answers OK at once when every cloud item already has a local
		/// file. Otherwise it starts all items and answers once: OK when all complete, or the first
		/// error after cancelling the rest.
		/// </summary>
		internal void RequestContent_(
			List<ralveto.Project.RequestContentItem> items, 
			int timeout, 
			Action<ResultInfo> answer, 
			ralveto.ProgressAsyncInterface progress = null, 
			int numAttemps = -1, 
			int priority = 1)
		{
			if (answer == null)
				return;

			bool all_update = true;
			bool all_exist = true;
			long all_size = 0;

			// Any link forces a download and equal weighting; a size of 0 forces equal weighting;
			// a missing local file forces a download.
			foreach (var item in items) // search for not downloaded or not exists in cache items, dispose download queue
			{
				if (item.location.IsZENROVEXLink)
				{
					all_update = false;
					all_exist = false;
				}
				else
				{
					all_size += item.location.cloud_size;
					if (item.location.cloud_size == 0) // no size => no progress
						all_update = false;
					if (!String.IsNullOrEmpty(item.localPath) && !File.Exists(item.localPath))
						all_exist = false;
				}
			}

			if (all_exist)
			{
				if (progress != null)
					progress.set(1);
				answer(ResultInfo.Ok);
				return;
			}

			// Weights: sizes of 10 and 30 MB give 0.25 and 0.75. If any item is a link or has size
			// 0, each of n items gets 1/n.
			int size = items.Count;

			List<float> items_scale = new List<float>(size);
			if (all_update)
			{
				// scale equal by size - used for big and unequal files (revit for instance, where geometry, metadata and viewer differ a lot)
				foreach (var item in items)
				{
					items_scale.Add(item.location.cloud_size * 1.0f / all_size);
				}
			}
			else
			{
				// scale equal by count - used for items with size==0 (before first download)
				float scale = 1.0f / size;
				foreach (var item in items)
				{
					items_scale.Add(scale);
				}
			}

			var items_complete = new List<bool>(size);
			var items_progress = new List<ralveto.ProgressAsync>(size);

			// cancelAll and isAllComplete are called only under lock(items).
			Action cancelAll = () =>
			{
				for (int i = 0; i < size; i++)
				{
					if (!items_complete[i])
					{
						items_complete[i] = true;
						items_progress[i].CancelRequest();
					}
				}
			};
			Func<bool> isAllComplete = () =>
			{
				for (int i = 0; i < size; i++)
				{
					if (!items_complete[i])
						return false;
				}
				return true;
			};
			
			if (progress != null)
			{
				progress.AddCancelRequestListener(() =>
				{
					lock (items)
					{
						if (!isAllComplete())
						{
							cancelAll();
							answer(new ResultInfo(Result.ErrorCanceled));
						}
					}
				});
			}

			float value_reported = -1;
			for (int i = 0; i < size; i++) // assign progress, doPostUI for every item
			{
				items_complete.Add(false);

				ralveto.ProgressAsync items_progress_item = new ralveto.ProgressAsync(
					(ralveto.ProgressAsyncInterface pr) =>
					{
						if (progress == null)
							return;

						lock (items) // wait for postUI blocking 
						{
							if (progress.isCancelRequest())
							{
								if (!isAllComplete())
								{
									cancelAll();
									answer(new ResultInfo(Result.ErrorCanceled));
								}
								return;
							}

							// current progress
							float value = 0;
							long passed = 0;
							long total = 0;
							int op = 0;
							for (int indx = 0; indx < size; indx++)
							{
								// calculate current progress as a sum of part numbers
								value += items_progress[indx].Get() * items_scale[indx];

								long _p, _t;
								op = items_progress[indx].GetOperation(out _p, out _t);
								passed += _p;
								total += _t;
							}

							// Progress is reported only when it moves by more than 0.01, to limit
							// UI updates.
							if (Math.Abs(value_reported - value) > 0.01f)
							{
								value_reported = value;
								progress.setOperation(op, passed, total);
								progress.set(value);
							}
							return;
						}
					}, false);
				items_progress.Add(items_progress_item);
			}

			lock (items)
			{
				for (int i = 0; i < size; i++)
				{
					int indx = i;
					if (items_complete[indx])
						return;

					// The callback marks its item complete. A later callback for an item already
					// cancelled is ignored, so answer runs once.
					RequestContent(items[indx], timeout,
						(ResultInfo resInfo, string filename) =>
						{
							lock (items)
							{
								if (items_complete[indx])
								{
									// already aborted
									return;
								}
								items_complete[indx] = true;

								if (resInfo.res == Result.OK)
								{
									if (isAllComplete())
										answer(resInfo);
								}
								else
								{
									cancelAll();
									answer(resInfo);
								}
							}
						},
						progress: items_progress[indx],
						numAttemps: numAttemps,
						priority: priority, convertZENROVEXLinkResult: true);
				} //for
			} // lock
		}
				
		/// <summary>
		/// Runs TaskDownloadContents on the thread pool and passes its result to answer. Exceptions
		/// from the task or from answer are logged, not rethrown.
		/// </summary>
		internal void RequestContent(
			List<ralveto.Project.RequestContentItem> items,
			int timeout,
			Action<ResultInfo> answer,
			ralveto.ProgressAsyncInterface progress = null,
			int numAttemps = -1,
			int priority = 1,
			Action<ralveto.Project, ralveto.Project.IContent, vim.ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
		{
			if (answer == null)
				return;

			System.Threading.Tasks.Task.Run(() =>
			{
				System.Threading.Tasks.Task<ResultInfo> task = new TaskDownloadContents(this).DoAsync(items, progress, timeout, numAttemps, priority, skipRequest);
				task.ContinueWith(t =>
				{
					try
					{
						ResultInfo resInfo = t.Result;
						answer(resInfo);
					}
					catch (Exception ex)
					{
						Log.Write("{0}", ex.ToString());
					}
				});
			});
		} //end of RequestContent

		/// <summary>
		/// Downloads a list of items at once and reduces their events to one result. Every download
		/// callback, progress tick and user cancel becomes a message in one BlockingCollection read
		/// by DoAsync, so all bookkeeping happens in that loop. A failed item can be handed to the
		/// skip callback, which may accept the failure, retry the item, or let it fail.
		/// </summary>
		internal class TaskDownloadContents
		{
			BelbevikProject project;
			Action<ralveto.Project, ralveto.Project.IContent, vim.ItemLocation, ResultInfo, Action<bool?>> requestSkip;
			ralveto.ProgressAsyncInterface progress;

			/// <summary>
			/// Only the latest pending skip question is tracked. cancel_request answers it with
			/// false and makes later questions answer false at once.
			/// </summary>
			TaskCompletionSource<bool?> tcs_current;
			object tcs_access = new object();
			bool cancel_request;

			public TaskDownloadContents(BelbevikProject project)
			{
				this.project = project;
			}

			/// <summary>
			/// Asks the caller whether to skip a failed item and returns a task for the reply: true
			/// accepts, null retries, false fails. RunContinuationsAsynchronously keeps the
			/// awaiting loop from resuming inside the caller's callback. A reply is used only while
			/// its question is still current, so late replies after a cancel are dropped.
			/// </summary>
			System.Threading.Tasks.Task<bool?> requestSkipAsync(ralveto.Project.IContent content, vim.ItemLocation item_location, ResultInfo resInfo)
			{
				var tcs = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
				lock (tcs_access)
				{
					if (cancel_request)
					{
						tcs.SetResult(false);
						return tcs.Task;
					}
					tcs_current = tcs;
				}

				requestSkip(
					project as ralveto.Project,
					content,
					item_location,
					resInfo,
					(bool? skip) =>
					{
						lock (tcs_access)
						{
							if (tcs_current == tcs)
							{
								tcs_current = null;
								tcs.TrySetResult(skip);
							}
						}
					});

				return tcs.Task;
			}

			/// <summary>
			/// Starts one download per item, then takes messages until every item has ended. The
			/// first error is kept in resInfo and cancels every item's progress; a user cancel
			/// records ErrorCanceled and does the same. Overall progress weights each item 1/count.
			/// An empty list returns OK.
			/// </summary>
			public async System.Threading.Tasks.Task<ResultInfo> DoAsync(
				List<ralveto.Project.RequestContentItem> request_items, 
				ralveto.ProgressAsyncInterface _progress = null,
				int timeout = 0, 
				int numAttemps = -1, 
				int priority = 1,
				Action<ralveto.Project, ralveto.Project.IContent, vim.ItemLocation, ResultInfo, Action<bool?>> _requestSkip = null)
			{
				requestSkip = _requestSkip;
				progress = _progress;

				ResultInfo resInfo = ResultInfo.Ok;

				int count = request_items.Count;
				if (count == 0)
				{
					return resInfo;
				}

				float scale = 1f / count;

				// Data driven for the Wait/Response/Progress triad.
				var items = new List<ListItem>(count);

				// Queue source into which the background tasks all dump a message.
				using (var queue = new BlockingCollection<QueueItem>())
				{
					// Fill the Wait/Response/Progress stuff, and wire the 
					// response progress.
					if (progress != null)
					{
						progress.set(0);

						progress.AddCancelRequestListener(() =>
						{
							lock (tcs_access)
							{
								cancel_request = true;
								if (tcs_current != null)
								{
									tcs_current.TrySetResult(false);
									tcs_current = null;
								}
							}

							// User cancel processing.
							try
							{
								// The queue may already be disposed when a cancel arrives after
								// DoAsync returned. Add then throws, and the exception is
								// swallowed.
								queue.Add(new QueueItem { op = QueueItem.Op.UserCancel });
							}
							catch { }
						});
					}

					// Populate our internal list of struct components.
					int indxItem = 0;
					foreach (var item in request_items)
					{
						int indx = indxItem;
						items.Add(
							new ListItem
							{
								request_item = item,
								progress = new ralveto.ProgressAsync(pr => { queue.Add(new QueueItem { op = QueueItem.Op.Progress, indx = indx }); }, false),
							});

						indxItem++;
					} //end of foreach (var item in request_items)

					// Startup the requests at the long request end, this came in from above.
					// That is where the user and the tasks wait for conclusion.
					for (int iList = 0; iList < items.Count; iList++)
					{
						int indxList = iList;
						var lstitm = items[indxList];

						project.RequestContent(
							lstitm.request_item,
							timeout,
							(ResultInfo _resInfo, string filename) =>
							{
								queue.Add(new QueueItem { op = QueueItem.Op.End, indx = indxList, resInfo = _resInfo });
							},
							progress: lstitm.progress,
							numAttemps: numAttemps,
							priority: priority,
							convertZENROVEXLinkResult: true);
					} //request for

					// We dispatched one task for every request, we now wait here for those to complete.

					// go false processing and abort when end is signaled.
					bool go = true;
					while (go)
					{
						QueueItem msg = queue.Take();

						switch (msg.op)
						{
							#region End Operation.
							// When a request (there were N of these "Tasks" 
							// doing open loops on queue.Take()), any success
							// or null result (cancel, skip, etc). sets the 
							// final for the UI?answer call that comes from 
							// RequestContent above here.
							case QueueItem.Op.End:
							{
								var lstitem = items[msg.indx];
								lstitem.ended = true;

								if (!msg.resInfo.IsOk) // request error
								{
									// Cancellations are not offered to the skip callback.
									if (msg.resInfo.res != Result.ErrorCanceled && requestSkip != null)
									{
										bool? skip = await requestSkipAsync(lstitem.request_item.content, lstitem.request_item.location, msg.resInfo);
										if (skip == true)
										{
											msg.resInfo = ResultInfo.Ok;
											lstitem.progress.set(1f);
										}
										else if (skip == null)
										{
											// Retry!
											int indx = msg.indx; //fo closure capture
											var item = items[indx];
											// A retry marks the item as not ended and restarts it,
											// so the check below ignores its old error.
											item.ended = false;
											item.progress.set(0);
											item.progress.TaskEnded = false;

											project.RequestContent(
												item.request_item,
												timeout,
												(ResultInfo _resInfo, string filename) =>
												{
													queue.Add(new QueueItem { op = QueueItem.Op.End, indx = indx, resInfo = _resInfo });
												},
												progress: item.progress,
												numAttemps: numAttemps,
												priority: priority,
												convertZENROVEXLinkResult: true);
										}
									}

									// do cancelAll whet request error
									if (items[msg.indx].ended) // ignore previous attemp restarted request error
									{
										// Only the first error is kept, and it cancels every item;
										// errors ending later do not change the result.
										if (resInfo.IsOk) // save first error result
										{
											resInfo = msg.resInfo;

											if (!resInfo.IsOk)
											{
												foreach (var itm in items)
												{
													itm.progress.CancelRequest();
												}
											}
										}
									}
								}
								else // Request was succesful
								{
									lstitem.progress.set(1f);
								}

								// Terminate if all avtivity ended.
								int ended = 0;
								foreach (var itm in items)
								{
									if (itm.ended)
										ended++;
								} //end of foreach (ListItem itm in items)
								
								// The loop ends only when every item has ended, cancelled ones
								// included, so their End messages must still arrive.
								if (ended == items.Count)
									go = false;
							} //End operation case
							break;
							#endregion End Operation.

							#region Progress Operation. Download progress by any one of the N "Tasks".
							case QueueItem.Op.Progress:
							{
								if (resInfo.IsOk && progress != null)
								{
									// current progress
									float value = 0;
									long passed = 0;
									long total = 0;
									int op = 0;
									for (int indx = 0, cc = items.Count; indx < cc; indx++)
									{
										// calculate current progress as a sum of part numbers
										value += items[indx].progress.Get() * scale;

										long _p, _t;
										op = items[indx].progress.GetOperation(out _p, out _t);
										passed += _p;
										total += _t;
									} //end of sum loop ont the N "Tasks" for progress update
									
									// only report net change...while ignoring small fluxuation changes.
									if (Math.Abs(progress.Get() - value) > 0.01f)
									{
										progress.setOperation(op, passed, total);
										progress.set(value);
									}
								}
							} //end of progress update case
							break;
							#endregion Progress Operation. Download progress by any one of the N "Tasks".

							#region User (talking to UI) initiated cancel operation..
							case QueueItem.Op.UserCancel:
							{
								// A user cancel counts only if no error came before it.
								if (resInfo.IsOk)
								{
									resInfo = new ResultInfo(Result.ErrorCanceled); // save first error result (user cancel is bigger than http error from cancel)
									foreach (var itm in items)
									{
										itm.progress.CancelRequest();
									}
								}								
							} //end of user cancel case
							break;
							#endregion User (talking to UI) initiated cancel operation..
						} //end of switch (msg.op) zoo!
					} //end of while (go) loop searching for all tasks done.
					return resInfo;
				} //using var queue to handle all Tasks (response/request) come back in
			} //DoAsync

			class QueueItem
			{
				public enum Op
				{
					Progress,
					UserCancel,
					End,
				}

				public Op op;
				public int indx = -1;
				public ResultInfo resInfo;
			}

			class ListItem
			{
				public ralveto.Project.RequestContentItem request_item;
				public ralveto.ProgressAsync progress;
				public bool ended = false;
			}
		} //TaskDownloadContents

		/// <summary>
		/// Overload with no timeout that converts link results.
		/// </summary>
		internal void RequestContent(
			ralveto.Project.RequestContentItem item,
			Action<ResultInfo, string> answer,
			ralveto.ProgressAsyncInterface progress = null,
			int numAttemps = -1,
			int priority = 1)
		{
			RequestContent(item, 0, answer, progress, numAttemps, priority, true);
		}

		/// <summary>
		/// Fetches one item into its local path, sharing one download among concurrent callers with
		/// the same key. The key is provider plus file id for links, or the lower-cased local path.
		/// A local file is used without network when its hash equals location.hash, or when
		/// location.hash is 0; a mismatching file is deleted first. Cloud files need CLOUD_EXIST
		/// and either no compression bit or exactly DEFLATE or LZMA2. They are downloaded through a
		/// presigned URL to localPath + "_tmp_", verified, decompressed and moved into place.
		/// </summary>
		internal void RequestContent(
			ralveto.Project.RequestContentItem item,
			int timeout,
			Action<ResultInfo, string> answer,
			ralveto.ProgressAsyncInterface progress = null,
			int numAttemps = -1,
			int priority = 1,
			bool convertZENROVEXLinkResult = true)
		{
			Action<ResultInfo, string> doAnswer;
			string keyRequest = null;
			
			if (answer == null)
				return;

			#region Сheck files and compose (validate) request
			if (item.location.IsZENROVEXLink)
			{
				keyRequest = string.Format("{0}{1}", item.location.zenrovex_provider, item.location.zenrovex_file_id);
			}
			else
			{
				if (string.IsNullOrEmpty(item.localPath))
				{
					Log.Write("RequestContentItem.localPath == null, Cancel");
					answer(new ResultInfo(Result.ErrorInvalidArgument, "RequestContentItem.localPath == null"), null);
					return;
				}

				keyRequest = item.localPath.ToLowerInvariant();
			}

			// Removes the key's callback list under the lock, then calls each callback outside it.
			// A callback that requests the same key again therefore registers a fresh download.
			// Callback exceptions are logged and do not stop the others.
			doAnswer = (resInfo, path) =>
			{
				List<Action<ResultInfo, string>> answerList = null;
				lock (requestsContent)
				{
					if (requestsContent.ContainsKey(keyRequest))
					{
						answerList = requestsContent[keyRequest];
						requestsContent.Remove(keyRequest);
					}
				}
				if (answerList != null)
				{
					foreach (var itm in answerList)
					{
						try
						{
							itm(resInfo, path);
						}
						catch (Exception ex)
						{
							Log.Write("{0}", ex.ToString());
						}
					}
				}
			};

			#region Сheck local files before request
			if (!item.location.IsZENROVEXLink)
			{
				if (File.Exists(item.localPath))
				{
					if (item.location.hash != 0)
					{
						ulong cloud_hash = vim.Hash.file(0, item.localPath, -1, new byte[16 * 1024]);
						if (cloud_hash == item.location.hash)
						{
							if (progress != null)
							{
								progress.setOperation(0, item.location.cloud_size, item.location.cloud_size);
								progress.set(1);
							}
							answer(ResultInfo.Ok, item.localPath);
							return;
						}

						// If a download for this key is already running, the caller waits for it
						// instead of deleting the file and starting another.
						lock (requestsContent)
						{
							if (requestsContent.ContainsKey(keyRequest))
							{
								requestsContent[keyRequest].Add(answer);
								return;
							}
						}

						try
						{
							File.Delete(item.localPath);
							Log.Write("Bad hash. delete file {0}", item.localPath);
						}
						catch (Exception ex)
						{
							Log.Write("{0}", ex.ToString());
							answer(new ResultInfo(Result.ErrorInternal, ex.Message, ex), null);
							return;
						}
					}
					else
					{
						if (progress != null)
						{
							progress.setOperation(0, item.location.cloud_size, item.location.cloud_size);
							progress.set(1);
						}
						answer(ResultInfo.Ok, item.localPath);
						return;
					}
				}

				// Cloud files need a connection; links are left to the provider helpers.
				if (!Web.LastConnected)
				{
					answer(new ResultInfo(Result.ErrorConnection), null);
					return;
				}
			}
			#endregion Сheck local files before request

			#region Make request
			lock (requestsContent)
			{
				if (requestsContent.ContainsKey(keyRequest))
				{
					requestsContent[keyRequest].Add(answer);
					return;
				}

				var answerList = new List<Action<ResultInfo, string>>();
				answerList.Add(answer);
				requestsContent.Add(keyRequest, answerList);
			}
			#endregion Make request
			#endregion Сheck files and compose (validate) request
			
			
			// With convertZENROVEXLinkResult, any non-OK result that still returned a path is
			// turned into OK.
			if (item.location.IsZENROVEXLink) // request zenrovex link
			{
				var zenrovexLink = new ZENROVEXLink(this, item.location);
				this.RequestContent(zenrovexLink, ZENROVEXLink.FileDownloadSrc.DstContentDirectFromCloud, timeout,
					(resInfo, path, fileExt) => 
					{
						if (!String.IsNullOrEmpty(path) && convertZENROVEXLinkResult)
						{
							resInfo.res = Result.OK;
						}
						doAnswer(resInfo, path);
					}
					, progress: progress
					, numAttemps: numAttemps
					, priority: priority
					, max_size: -1
				); //end of this.RequestContent(ZENROVEXLink...)

				return;
			} //end request zenrovex link

			#region Request content cache!!
			// A location without CLOUD_EXIST was never uploaded, so there is nothing to fetch.
			if ((item.location.cloud_flags & (int)vim.ItemLocation.Flags.CLOUD_EXIST) == 0) // true at initial createContent processing!
			{
				Log.Write("RequestContentItem {0}, no CLOUD_EXIST flag, Cancel", item.localPath);
				doAnswer(new ResultInfo(Result.ErrorInternal, "RequestContent : no CLOUD_EXIST flag"), null);
				return;
			}

			if ((item.location.cloud_flags & (int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
											       vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
											       vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)) != 0) 
			{
				int indx = item.location.cloud_flags & (int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
															 vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
															 vim.ItemLocation.Flags.CLOUD_CMP_LZMA2);
				switch (indx)
				{														
					case (int)vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE:
					case (int)vim.ItemLocation.Flags.CLOUD_CMP_LZMA2:
						break;
					default:
						Log.Write("RequestContentItem {0}, unknown compress method {1}, Cancel", item.localPath, indx);
						doAnswer(new ResultInfo(Result.ErrorUnsupported, "unknown compress method"), null);
						return;
				}
			}

			// The presigned URL must outlive the timeout. For example, 90000 ms gives
			// 90000/60/1000 + 1 = 2 minutes. With no timeout, the URL lives 120 minutes and the
			// download timeout becomes 7,200,000 ms.
			int _numMinutesLife = 120;
			if (timeout > 0)
			{
				_numMinutesLife = timeout / 60 / 1000;
				_numMinutesLife++;
			}
			else
			{
				timeout = _numMinutesLife * 60 * 1000;
			}
			var getUrl = getS3PresignedUrl(item.cloudPath, _numMinutesLife);
			if (getUrl == null)
			{
				doAnswer(new ResultInfo(Result.ErrorInternal, "RequestContent : empty getS3PresignedUrl"), null);
				return;
			}

			string downloadPath = item.localPath + "_tmp_";
			Web.DownloadFileTry(getUrl, downloadPath, timeout,
					(resInfo, tmp0, tmp1) =>
					{
						if (resInfo.res != Result.OK)
						{
							doAnswer(resInfo, null);
							return;
						}

						// Checks the download by hash. A file equal to location.hash is already
						// uncompressed, so the compression bits are cleared and it is moved as it
						// is. One equal to cloud_hash goes on to decompression, and anything else
						// is deleted as a CRC error. With cloud_hash 0, no check is made.
						if (item.location.cloud_hash != 0)
						{
							ulong hash = vim.Hash.file(0, downloadPath, -1, new byte[16 * 1024]);
							if (hash == item.location.hash) //already located after load uncompressor
							{
								item.location.cloud_flags &= ~(int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
																    vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
																    vim.ItemLocation.Flags.CLOUD_CMP_LZMA2);
							}
							else if (hash != item.location.cloud_hash)
							{
								try
								{
									File.Delete(downloadPath);
								}
								catch { }
								Log.Write("RequestContentItem {0}, crc error, Cancel", item.localPath);
								doAnswer(new ResultInfo(Result.ErrorFile, "download file crc error"), null);
								return;
							}
						}

						// Moves the finished file into localPath. On failure it deletes both files
						// and reports ErrorFile.
						Action<string> end = (string downloadedPath) =>
						{
							try
							{
								File.Move(downloadedPath, item.localPath);
							}
							catch (Exception ex)
							{
								Log.Write("Bad move. delete file {0}", item.localPath);
								try
								{
									File.Delete(item.localPath);
								}
								catch { }

								try
								{
									File.Delete(downloadedPath);
								}
								catch { }

								doAnswer(new ResultInfo(Result.ErrorFile, ex.Message), null);
								return;
							}

							doAnswer(ResultInfo.Ok, item.localPath);
						};

						if ((item.location.cloud_flags & (int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
														       vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
														       vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)) != 0) // skip uncompress if not need flag set.
						{
							// Decompression writes to localPath + "_tm2_", so localPath only ever
							// receives a complete file.
							string downloadPath2 = item.localPath + "_tm2_";
							if ((item.location.cloud_flags & (int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
															       vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
															       vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)) == (int)vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE)
							{
								try
								{
									using (var stream = File.OpenRead(downloadPath))
									{
										using (var outfile = File.Create(downloadPath2))
										{
											ralveto.Utils.Decompress2Stream(stream, null, outfile);
										}
									}
									File.Delete(downloadPath);
								}
								catch (Exception ex)
								{
									try
									{
										File.Delete(downloadPath2);
									}
									catch { }

									try
									{
										File.Delete(downloadPath);
									}
									catch { }

									Log.Write("{0}", ex.ToString());
									Log.Write("RequestContentItem {0}, decompress exeption, Cancel", item.localPath);
									doAnswer(new ResultInfo(Result.ErrorFile, ex.Message), null);
									return;
								}
								end(downloadPath2);
							}
							else if ((item.location.cloud_flags & (int)(vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE |
																        vim.ItemLocation.Flags.CLOUD_CMP_DEFLATE2 |
																        vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)) == (int)vim.ItemLocation.Flags.CLOUD_CMP_LZMA2)
							{
								// LZMA2 decompression completes asynchronously, and its callback
								// finishes the request.
								ralveto.LZMA.RequestLzma2Uncompress(downloadPath, downloadPath2,
										res =>
										{
											if (res.IsOk)
											{
												try
												{
													File.Delete(downloadPath);
												}
												catch { }
												end(downloadPath2);
											}
											else
											{
												try
												{
													File.Delete(downloadPath2);
												}
												catch { }

												try
												{
													File.Delete(downloadPath);
												}
												catch { }

												Log.Write("RequestContentItem {0}, decompress lzma error {1}, Cancel", item.localPath, res);
												doAnswer(res, null);
											}
										}, progress: null, disposeProgress: false);
							}
						}
						else
						{
							end(downloadPath);
						}
					}, //end of DownloadFileTry(___,_Callback_,____)
					progress,
					numAttemps,
					priority
			); //end of Web.DownloadFileTry(___,___,___,__Callback__,___);
			#endregion Request content cache!!
		} //func RequestContent (5 parameters)

		/// <summary>
		/// Sends a project statistics event without waiting for or checking the answer. It then
		/// schedules postStatisticProject on MainThreadActions with a delay of 3600 plus a random
		/// value from -5 to 4. Once a statistics action is scheduled, Open events are ignored;
		/// disposed projects send nothing.
		/// </summary>
		internal void PostStatisticProject(StatisticProjectEvent event_id, DateTime dateTime)
		{
			if (IsDisposed)
				return;

			if (postStatisticProjectAction != null && event_id == StatisticProjectEvent.Open)
				return;

			var method = Web.Methods.projectUploadStatistic;
			Action<ResultInfo, JsonData, bool> answer = (ResultInfo resInfo, JsonData jdata, bool CompletedSynchronously) => { return; };
			Web.RequestTry(method, answer,
				new string[] {
					amazon.lib.Web.PROJECT_ID_TAG, this.GetProjectReference().BucketName,
					"event_id", ((int)event_id).ToString(),
					"datetime", RevisionControl.ConvertToUnixTimestamp(dateTime).ToString()
				});

			postStatisticProjectAction = postStatisticProject;
			if (statsRandom == null)
				statsRandom = new Random();
			MainThreadActions.Add(3600 + statsRandom.Next(-5, 5), postStatisticProjectAction);
		}

		/// <summary>
		/// Removes the scheduled statistics action before base disposal, so the main-thread queue
		/// no longer holds one for this project.
		/// </summary>
		protected override void doDispose()
		{
			if (postStatisticProjectAction != null)
			{
				vim.MainThreadActions.Rem(postStatisticProjectAction);
				postStatisticProjectAction = null;
			}
			base.doDispose();
		}

		private void postStatisticProject()
		{
			PostStatisticProject(StatisticProjectEvent.Continue, DateTime.UtcNow);
		}
		/// <summary>
		/// Shared by all projects and created on first use.
		/// </summary>
		private static Random statsRandom = null;

		/// <summary>
		/// Collects garbage. It stops when base.gc_branches returns false, then cleans folders
		/// against all current content and unloads closed issue content when configured. It gathers
		/// provider cache files that are no longer linked. When a temp size limit is enabled, those
		/// files are sorted newest first by last open time and deleted once the running total
		/// passes the limit. ZENROVEXTmp is cleaned last.
		/// </summary>
		public override void Prj4_GC()
		{
			if (!base.gc_branches())
				return;

			var all_content = this.Prj4_AllContent(false);
			base.gc_folders(all_content, ".zenrovex");

			// gc last_open_files

			var load_setting = ralveto.WorkingFolderDB.ReadLoadFullCahceAndGCSettings();
			if (load_setting.UnloadClosedIssuesContent)
				Marker.api.UnloadClosedIssuesContent();

			var gc_unlinked_files = Procore.GC(this, Marker.api, load_setting, all_content);
			// gc_unlinked is the procore list itself, and the box and forge results are appended
			// to it.
			var gc_unlinked = gc_unlinked_files;
			var gc_unlinked_files_box = Box.GC(this, Marker.api, load_setting, all_content);
			foreach (var fileToDel in gc_unlinked_files_box)
			{
				gc_unlinked.Add(fileToDel);
			}
			var gc_unlinked_files_forge = Forge.GC(this, Marker.api, load_setting, all_content);
			foreach (var fileToDel in gc_unlinked_files_forge)
			{
				gc_unlinked.Add(fileToDel);
			}

			#region MaxTempSize
			if (gc_unlinked.Count > 0 && load_setting.zenrovex.EnableMaxTempSize == true)
			{
				// MaxTempSizeMB is converted to bytes with long multiplication; for example, 500
				// becomes 524,288,000.
				long maxTempSize = load_setting.zenrovex.MaxTempSizeMB * 1024L * 1024L;
				gc_unlinked.Sort((GCLastOpenFile f0, GCLastOpenFile f1) =>
				{
					long diff = (f1.last_open - f0.last_open).Ticks;
					if (diff < 0)
						return -1;
					else if (diff > 0)
						return 1;
					return 0;
				});

				long totalSize = 0;
				foreach (var fileToDel in gc_unlinked)
				{
					totalSize += fileToDel.file.Length;

					// Files are summed newest first, and the newest ones are kept; every file
					// beyond the limit is deleted, e.g. a 500 MB limit keeps the most recent 500
					// MB.
					if (totalSize > maxTempSize)
					{
						try
						{
							fileToDel.file.Delete();
						}
						catch (Exception ex)
						{
							Log.Write(ex.ToString());
						}
					}
				}
			}
			#endregion MaxTempSize

			vim.ZENROVEXTmp.Clean();
		}

		#region WebUrl
		/// <summary>
		/// Always false for this project type.
		/// </summary>
		public override bool IsLocal { get { return false;} }
		#endregion
	}
}
