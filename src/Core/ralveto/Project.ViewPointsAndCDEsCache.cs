/*
 * Reads and writes view points of a project revision, keeps the project's home view point, and
 * holds a per-project SQLite cache of cloud file and folder metadata. View point reads run inside
 * rollback-only transactions and go through the documents cache when no revision is given. Writes
 * run inside commit transactions and then refresh that cache. The nested link class carries a
 * provider name and file, company, project and version ids. The cache class opens its database
 * when it is constructed, and it matches link providers against its own sub-folder constants to
 * choose a table.
 */
using System;
using System.Collections.Generic;
using amazon;
using amazon.lib;
using AResultInfo = amazon.lib.ResultInfo;
using System.IO;
using System.Linq;

namespace ralveto
{
	public partial class Project : IEnumerable<ralveto.ProjectEntry>, IDisposable
	{
		/// <summary>
		/// Returns the view point whose external uuid matches, or null. With no revision given the
		/// current one is used and the documents cache is checked first; an explicit revision
		/// bypasses the cache.
		/// </summary>
		public ViewPoint GetViewPoint(string external_uuid, ralveto.db.ProjectRev revision = null)
		{
			// The current revision is read once up front, so every query in the lambda sees the
			// same revision even if the current one changes meanwhile.
			var rev = currentProjectRev;
			if (revision == null)
			{
				var c = (IDocument)documentsCacheGet(external_uuid);
				if (c != null) return c as ViewPoint;
			}
			else rev = revision;
			ViewPoint viewPoint = null;
			// The rollback wrapper discards anything the lambda writes, so this lookup only reads;
			// the result leaves through the captured viewPoint.
			try_transaction_rollback((dbc) =>
			{
				// The first pass treats the uuid as a whole document. If a path exists but the
				// body is missing, control falls through to the part lookup below rather than
				// returning.
				var path_content = queryDocumentContentExternal(external_uuid, ralveto.db.DocumentContentType.path, rev);
				if (path_content != null && path_content.location != null)
				{
					var point = new ViewPoint(this, path_content);
					var body_content = queryDocumentContent(point.id, ralveto.db.DocumentContentType.body, rev);
					if (body_content != null && body_content.location != null)
					{
						point.body_responce = body_content;
						point.SetLink(queryDocumentContent(point.id, ralveto.db.DocumentContentType.link, rev));
						viewPoint = point;
						if (revision == null)
							documentsCacheAdd(path_content.external_uuid, point, false);
						return AResultInfo.Ok;
					}
				}
				// The second pass treats the uuid as a document part. The body comes from the part
				// (part_id), but the link is still read from the owning document (point.id).
				path_content = queryDocumentPartContentExternal(external_uuid, ralveto.db.DocumentContentType.path, rev);
				if (path_content != null && path_content.location != null)
				{
					var point = new ViewPoint(this, path_content);
					var body_content = queryDocumentPartContent(point.part_id, ralveto.db.DocumentContentType.body, rev);
					if (body_content != null && body_content.location != null)
					{
						point.body_responce = body_content;
						point.SetLink(queryDocumentContent(point.id, ralveto.db.DocumentContentType.link, rev));
						viewPoint = point;
						if (revision == null)
							documentsCacheAdd(path_content.part_external_uuid, point, false);
					}
				}
				return AResultInfo.Ok;
			});
			// This is null when neither pass found both a path and a body, or when the transaction
			// failed.
			return viewPoint;
		}

		public string HomeViewPointUUID { get { return currentProjectRev.home_viewpoint_uuid; } }
		public ralveto.Project.ViewPoint HomeViewPoint
		{
			get
			{
				var rev = currentProjectRev;
				// An empty or null uuid means no home view point is set. A uuid that no longer
				// resolves also yields null, through GetViewPoint.
				if (!string.IsNullOrEmpty(rev.home_viewpoint_uuid)) return GetViewPoint(rev.home_viewpoint_uuid);
				return null;
			}
			set
			{
				// The project property is set and the change is signalled only when
				// HomeViewPointSet reports that it stored a new value. Assigning null clears the
				// home view point.
				if (HomeViewPointSet(value == null ? null : value.UUID)) { Prj4_PropSet(ralveto.db.ProjectPropType.home_viewpoint_changed, true); opHomeViewPointChanged(true); }
			}
		}

		/// <summary>
		/// Returns true only when the uuid actually changed and was committed. It returns false
		/// when the value is unchanged (null while already empty, or an equal uuid), when the
		/// current revision is main, or when the commit fails.
		/// </summary>
		public bool HomeViewPointSet(string uuid)
		{
			var cur = currentProjectRev;
			if (uuid == null) { if (string.IsNullOrEmpty(cur.home_viewpoint_uuid)) return false; }
			else { if (string.Equals(cur.home_viewpoint_uuid, uuid)) return false; }
			if (CurrentProjectRevIsMain()) return false;
			var res = try_transaction_commit((dbc) =>
			{
				// The update goes through updateRevisionFields on the revision captured before the
				// checks, so the comparison and the write use the same revision row.
				updateRevisionFields(dbc, cur, (rev) =>
				{
					rev.home_viewpoint_uuid = uuid;
				});

				return AResultInfo.Ok;
			}).res == Result.Ok;
			return res;
		}

		/// <summary>
		/// Throws if there is no data or CurrentDocumentId is 0. On any branch other than import it
		/// does nothing. Each view point gets its path from pathGenerator, and one adder handles
		/// the whole list in order.
		/// </summary>
		public void AddCadViewPoints(List<vim.SViewPoint> viewPoints, PathGeneratorFunc pathGenerator)
		{
			if (data == null || data.CurrentDocumentId == 0) throw new InvalidOperationException("Invalid data or CurrentDocumentId");
			if (currentProjectRev.branch_type != db.ProjectBranchType.import) return;
			var adder = new CadViewpointsAdder(this);
			foreach (var vp in viewPoints)
			{
				var path = pathGenerator(vp);
				adder.Process(path, vp);
			}
		}

		/// <summary>
		/// Returns a new view point expressed in project coordinates; the input is left untouched.
		/// </summary>
		public vim.SViewPoint ConvertViewpointToProjectCoordinates(vim.SViewPoint input)
		{
			// A serialize and deserialize round trip gives a deep copy, so the inverse transforms
			// below change only the output.
			var output = vim.SViewPoint.Deserialize(vim.SViewPoint.SerializeToBytes(input)); //clone
			var cadNode = Prj4_GetBind3d(input.sceneBind);
			// When input.sceneBind resolves to no node, the identity is used, so only the project
			// location offset applied below moves the view point.
			vim.Transform_d transform = cadNode == null ? vim.Transform_d.CreateIdentity() : new vim.Transform_d(cadNode.transform);
			var sceneDesc = Prj4_GetSceneDesc();
			if (sceneDesc != null) sceneDesc.Data.ApplyProjectLocationAsFarOffset(transform, true);
			// The camera, the section planes and the sheet position all go through the inverse of
			// the same transform, so they stay consistent with one another.
			ViewPoint.transformCameraInv(transform, output.camera);
			if (output.sections != null && output.sections.planes != null)
				output.sections.planes.ForEach(p => ViewPoint.transformSectionPlaneInv(transform, p));
			// sheetPosition itself is kept, and its inverse-transformed copy is stored in
			// sheetPositionBind.
			output.sheetPositionBind = transform.TransformPointInv(new vim.Vector3d(output.sheetPosition.x, output.sheetPosition.y, output.sheetPosition.z));
			output.existBind = true;
			output.owningSourceId = string.Empty;
			return output;
		}

		/// <summary>
		/// Returns null without writing when the guid is empty, when the path is empty, or when the
		/// current revision is main. The caller's guid becomes external_uuid, while a fresh GUID
		/// becomes the document's own uuid.
		/// </summary>
		public ViewPoint AddUserViewPoint(List<string> path, vim.SViewPoint sViewPoint)
		{
			if (sViewPoint == null || string.IsNullOrEmpty(sViewPoint.guid)) return null;
			if (path == null || path.Count == 0) return null;
			if (CurrentProjectRevIsMain()) return null;
			// Coordinates are converted before serializing, so the stored body is always in
			// project space.
			sViewPoint = ConvertViewpointToProjectCoordinates(sViewPoint);
			var doc = new db.Document
			{
				uuid = Guid.NewGuid().ToString("N"),
				external_uuid = sViewPoint.guid,
				type = db.DocumentType.view,
				created_project_revision_id = currentProjectRev.id,
			};

			var path_content = new db.DocumentContent
			{
				uuid = Guid.NewGuid().ToString("N"),
				project_revision_id = currentProjectRev.id,
				type = db.DocumentContentType.path,
				location = vim.PathLocation.SerializeToBytes(new vim.PathLocation { items = path }),
			};

			var body_content = new db.DocumentContent
			{
				uuid = Guid.NewGuid().ToString("N"),
				project_revision_id = currentProjectRev.id,
				type = db.DocumentContentType.body,
				location = vim.SViewPoint.SerializeToBytes(sViewPoint),
			};

			ViewPoint viewPoint = null;
			var res = try_transaction_commit((dbc) =>
			{
				// The transaction aborts with UnexpectedError if a document already holds the
				// freshly generated uuid.
				var responce = dbc.Table<db.Document>().Where(row => row.uuid == doc.uuid).FirstOrDefault();
				if (responce != null)
				{
					var msg = string.Format("ViewPoint NOT added - guid:{0} already exist", doc.uuid);
					Log.Write(msg);
					return new AResultInfo(Result.UnexpectedError, msg);
				}
				// The document is inserted first because both content rows take doc.id as their
				// document_id after this insert.
				dbc.Insert(doc);
				path_content.document_id = doc.id;
				dbc.Insert(path_content);
				body_content.document_id = doc.id;
				dbc.Insert(body_content);
				// The rows are read back, not wrapped directly, so the view point holds the same
				// responses that GetViewPoint would load. These queries pass no revision.
				var path_responce = queryDocumentContent(doc.id, db.DocumentContentType.path);
				var point = new ViewPoint(this, path_responce);
				var body_content_responce = queryDocumentContent(point.id, db.DocumentContentType.body);
				point.body_responce = body_content_responce;
				point.SetLink(null);
				viewPoint = point;
				return AResultInfo.Ok;
			});

			// The view point is cached only after a successful commit, so a rolled-back insert
			// never reaches the cache. On failure viewPoint may still be non-null, because it is
			// set inside the lambda.
			if (res.res == Result.Ok) documentsCacheAdd(doc.external_uuid, viewPoint, true);
			return viewPoint;
		}

		public static bool IsVimEntry(string entryName)
		{
			// The comparison is ordinal and case-sensitive. For example, "model.vim" and "a.vimed"
			// match, but "MODEL.VIM" does not.
			var ext = Path.GetExtension(entryName);
			return ext == ".vim" || ext == ".vimed";
		}

		#region Temp
		public class ZENROVEXLink
		{
			public const string ProviderBox = "box";
			public const string ProviderProcore = "procore";
			public const string ProviderForge = "forge";
			/// <summary>
			/// Builds a new list on every call, in the order procore, box, forge, so callers may
			/// change it freely.
			/// </summary>
			public static List<string> Providers
			{
				get
				{
					var s = new List<string>();
					s.Add(ProviderProcore);
					s.Add(ProviderBox);
					s.Add(ProviderForge);
					return s;
				}
			}

			public string Provider { get; protected set; }
			public string FileId { get; protected set; }
			public string CompanyId { get; protected set; }
			public string ProjectId { get; protected set; }
			public string Name { get; protected set; }
			public string Url { get; protected set; }
			public string VersionId { get; protected set; }

			/// <summary>
			/// Two nulls are equal; one null is not. Company and project ids count only when both
			/// sides are vim.Marker.ZENROVEXLink; for other links only provider, file and version are
			/// compared.
			/// </summary>
			public static bool IsEquals(ZENROVEXLink c0, ZENROVEXLink c1)
			{
				if (c0 == null)
				{
					if (c1 == null) return true;
					return false;
				}
				else if (c1 == null)
				{
					return false;
				}
				if (!string.Equals(c0.Provider, c1.Provider)) return false;
				if (!string.Equals(c0.FileId, c1.FileId)) return false;
				if (!string.Equals(c0.VersionId, c1.VersionId)) return false;
				// Company and project ids are compared only between two marker links. Between
				// other links they are ignored even when they differ.
				if (c0 is vim.Marker.ZENROVEXLink && c1 is vim.Marker.ZENROVEXLink)
				{
					if (!string.Equals(c0.CompanyId, c1.CompanyId)) return false;
					if (!string.Equals(c0.ProjectId, c1.ProjectId)) return false;
				}
				return true;
			}

			/// <summary>
			/// Copies all seven properties into a new marker-side link object.
			/// </summary>
			public vim.SMarker.ZENROVEXLink create()
			{
				var cl = new vim.SMarker.ZENROVEXLink();
				cl.provider = Provider;
				cl.file_id = FileId;
				cl.name = Name;
				cl.url = Url;
				cl.company_id = CompanyId;
				cl.project_id = ProjectId;
				cl.version_id = VersionId;
				return cl;
			}

			public enum FileDownloadSrc
			{
				Regular,
				Sync,
				Link,
				User,
				Unknown,
				DstContentDirectFromCloud,
				Forge_Manual,
				Forge_Sync,
				Idle,
				WebBrowser
			}

			/// <summary>
			/// Provider and file id come from the item location, while Name, Url and VersionId stay
			/// null. Company and project ids are filled only for procore or forge, and only when
			/// the project's ExternalLinks entry for that provider exists.
			/// </summary>
			public ZENROVEXLink(Project project, vim.ItemLocation loc)
			{
				Provider = loc.zenrovex_provider;
				FileId = loc.zenrovex_file_id;
				if (project != null && Provider == ProviderProcore && project.Params != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.procore != null)
				{
					// Procore ids are numeric here and are turned into strings. The forge branch
					// below uses ready-made string ids.
					CompanyId = project.Params.ExternalLinks.procore.externalCompanyId.ToString();
					ProjectId = project.Params.ExternalLinks.procore.relatedId.ToString();
				}
				if (project != null && Provider == ProviderForge && project.Params != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.forge != null)
				{
					CompanyId = project.Params.ExternalLinks.forge.externalCompanyIdString;
					ProjectId = project.Params.ExternalLinks.forge.relatedIdString;
				}
			}

			/// <summary>
			/// Copies all seven properties; s must not be null.
			/// </summary>
			public ZENROVEXLink(ZENROVEXLink s)
			{
				Provider = s.Provider;
				FileId = s.FileId;
				Name = s.Name;
				Url = s.Url;
				CompanyId = s.CompanyId;
				ProjectId = s.ProjectId;
				VersionId = s.VersionId;
			}

			/// <summary>
			/// Fills the ids the same way as the item-location constructor, but takes the provider,
			/// file id and version directly.
			/// </summary>
			internal ZENROVEXLink(Project project, string provider, string FileId, string versionId = null)
			{
				Provider = provider;
				this.FileId = FileId;
				VersionId = versionId;
				if (project != null && Provider == ProviderProcore && project.Params != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.procore != null)
				{
					CompanyId = project.Params.ExternalLinks.procore.externalCompanyId.ToString();
					ProjectId = project.Params.ExternalLinks.procore.relatedId.ToString();
				}
				if (project != null && Provider == ProviderForge && project.Params != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.forge != null)
				{
					CompanyId = project.Params.ExternalLinks.forge.externalCompanyIdString;
					ProjectId = project.Params.ExternalLinks.forge.relatedIdString;
				}
			}

			protected ZENROVEXLink()
			{
			}
		}

		public partial class CDEsCache
		{
			/// <summary>
			/// These values match the link provider constants, and GetFileExt compares Provider
			/// against them to choose a table.
			/// </summary>
			public const string SubFolderBox = "box";
			public const string SubFolderProcore = "procore";
			public const string SubFolderForge = "forge";
			public const Int64 EmptyProcoreID = 0;
			public const string sub_folder = ".zenrovex";
			private ralveto.Project project;
			private string folder;
			public string Folder { get { return folder; } }

			/// <summary>
			/// Serialized on this instance. The call joins an open transaction or else begins its
			/// own, and in that case the finally block always rolls it back, so func is for reads.
			/// Exceptions are logged and turned into SQLError, IOError or UnexpectedError results
			/// instead of being thrown.
			/// </summary>
			public AResultInfo try_transaction_rollback(Func<SQLite.SQLiteConnection, AResultInfo> func)
			{
				lock (this)
				{
					var cnn = sqliteConnection;
					if (cnn == null) { Log.Write("CDEsCache: DB not opened"); return new AResultInfo(Result.UnexpectedError, "CDEsCache DB not opened"); }
					if (project == null || project.IsDisposed) { Log.Write("CDEsCache: project disposed"); return new AResultInfo(Result.UnexpectedError, "CDEsCache project disposed"); }
					bool was_in_transaction = cnn.IsInTransaction;
					try
					{
						if (!was_in_transaction) cnn.BeginTransaction();
						return func(cnn);
					}
					catch (SQLite.SQLiteException ex) { Log.Write(ex.ToString()); return new AResultInfo(Result.SQLError, ex.Result.ToString(), ex); }
					catch (IOException ex) { Log.Write(ex.ToString()); return new AResultInfo(Result.IOError, null, ex); }
					catch (Exception ex) { Log.Write(ex.ToString()); return new AResultInfo(Result.UnexpectedError, null, ex); }
					finally { if (!was_in_transaction) { try { cnn.Rollback(); } catch { } } }
				}
			}

			/// <summary>
			/// An owned transaction is committed only when func returns Ok; any other result,
			/// including NoChanges, rolls it back. When it joins an outer transaction it neither
			/// commits nor rolls back normally, but an exception still rolls back only what it
			/// owns.
			/// </summary>
			public AResultInfo try_transaction_commit(Func<SQLite.SQLiteConnection, AResultInfo> func)
			{
				lock (this)
				{
					var cnn = sqliteConnection;
					if (cnn == null) { Log.Write("CDEsCache: DB not opened"); return new AResultInfo(Result.UnexpectedError, "CDEsCache DB not opened"); }
					if (project == null || project.IsDisposed) { Log.Write("CDEsCache: project disposed"); return new AResultInfo(Result.UnexpectedError, "CDEsCache project disposed"); }
					bool was_in_transaction = cnn.IsInTransaction;
					try
					{
						if (!was_in_transaction) cnn.BeginTransaction();
						var ai = func(cnn);
						if (!was_in_transaction) { if (ai.res == Result.Ok) cnn.Commit(); else cnn.Rollback(); }
						return ai;
					}
					catch (SQLite.SQLiteException ex)
					{
						Log.Write(ex.ToString());
						if (!was_in_transaction) { try { cnn.Rollback(); } catch { } }
						// A full disk goes through AResultInfo.FromException; other SQLite errors
						// report their result code as the message.
						if (ex.Result == SQLite.SQLite3.Result.Full) return AResultInfo.FromException(ex);
						return new AResultInfo(Result.SQLError, ex.Result.ToString(), ex);
					}
					catch (IOException ex)
					{
						Log.Write(ex.ToString());
						if (!was_in_transaction) { try { cnn.Rollback(); } catch { } }
						return new AResultInfo(Result.IOError, null, ex);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						if (!was_in_transaction) { try { cnn.Rollback(); } catch { } }
						return new AResultInfo(Result.UnexpectedError, ex.Message, ex);
					}
				}
			}

			/// <summary>
			/// Maps a (project, item, version, thumbnail) tuple to a stable name, the decimal row
			/// id, and inserts a row the first time it is seen. Returning NoChanges for an existing
			/// row just rolls back a transaction that wrote nothing. The result is null if the
			/// transaction fails.
			/// </summary>
			public string ForgeFileName(string project_id, string item_id, string version_id, bool thumbnail)
			{
				string fileName = null;
				try_transaction_commit((dbc) =>
				{
					var f = dbc.Table<forgeFileName>().Where(row => row.project_id == project_id && row.item_id == item_id && row.version_id == version_id && row.thumbnail == thumbnail).FirstOrDefault();
					if (f != null)
					{
						fileName = f.id.ToString();
						return new AResultInfo(Result.NoChanges, null);
					}
					f = new forgeFileName { project_id = project_id, item_id = item_id, version_id = version_id, thumbnail = thumbnail };
					dbc.Insert(f);
					fileName = f.id.ToString();
					return AResultInfo.Ok;
				});
				return fileName;
			}

			/// <summary>
			/// Reverse of ForgeFileName: a name such as "42" looks up row 42. It returns false,
			/// with outs of null and false, when the name is not an integer or no such row exists.
			/// </summary>
			public bool ForgeFileNameInfo(string fileName, out string project_id, out string item_id, out string version_id, out bool thumbnail)
			{
				bool res = false;
				string _project_id = null;
				string _item_id = null;
				string _version_id = null;
				bool _thumbnail = false;
				try_transaction_rollback((dbc) =>
				{
					int id;
					if (int.TryParse(fileName, out id))
					{
						var f = dbc.Table<forgeFileName>().Where(row => row.id == id).FirstOrDefault();
						if (f != null)
						{
							_project_id = f.project_id;
							_item_id = f.item_id;
							_version_id = f.version_id;
							_thumbnail = f.thumbnail;
							res = true;
						}
					}
					return AResultInfo.Ok;
				});
				project_id = _project_id;
				item_id = _item_id;
				version_id = _version_id;
				thumbnail = _thumbnail;
				return res;
			}

			/// <summary>
			/// Any open connection is closed first, so calling this again reopens the database from
			/// scratch.
			/// </summary>
			private void openOrCreate()
			{
				Close();
				if (project.IsDisposed) return;
				// The cache lives beside the project file: for "dir/name.ext" it is
				// "dir/name/.zenrovex/.db".
				folder = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(project.ProjectPath), System.IO.Path.GetFileNameWithoutExtension(project.ProjectPath)), sub_folder);
				var path = System.IO.Path.Combine(folder, ".db");
				Action<SQLite.SQLiteConnection> createIfNotExist = (dbc) =>
				{
					dbc.CreateTable<forgeTopFolders>();
					dbc.CreateTable<forgeFolderInfo>();
					dbc.CreateTable<forgeFolderContents>();
					dbc.CreateTable<forgeItemInfo>();
					dbc.CreateTable<forgeItemVersions>();
					dbc.CreateTable<forgeFileName>();
					// The indexes are created through the field rather than dbc; both call sites
					// pass that same field.
					sqliteConnection.CreateIndex("forgeFolderInfoIndex", "forgeFolderInfo", new string[] { "project_id", "folder_id" }, false);
					sqliteConnection.CreateIndex("forgeFolderContentsIndex", "forgeFolderContents", new string[] { "project_id", "folder_id" }, false);
					sqliteConnection.CreateIndex("forgeItemInfoIndex", "forgeItemInfo", new string[] { "project_id", "item_id" }, false);
					sqliteConnection.CreateIndex("forgeItemVersionsIndex", "forgeItemVersions", new string[] { "project_id", "item_id" }, false);
					sqliteConnection.CreateIndex("forgeFileNameIndex", "forgeFileName", new string[] { "project_id", "item_id", "version_id", "thumbnail" }, false);
				};
				bool isNew = false;
				if (System.IO.File.Exists(path))
				{
					try
					{
						sqliteConnection = new SQLite.SQLiteConnection(path);
						// Checks whether the forgeTopFolders table is present. When it is missing
						// from an existing file, the forge tables and indexes are added to that
						// file, while the procore and box tables are left as they are.
						List<ralveto.db.Responce> list = sqliteConnection.Query<ralveto.db.Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name='forgeTopFolders'");
						bool need_recreate = list != null && list.Count > 0;
						if (!need_recreate)
						{
							createIfNotExist(sqliteConnection);
						}
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						// On failure the connection is dropped so a fresh database is created
						// below.
						if (sqliteConnection != null) { try { sqliteConnection.Close(); } catch { } sqliteConnection = null; }
					}
				}
				// This is reached for a missing file, or for an existing one that failed to open
				// or query above.
				if (sqliteConnection == null)
				{
					isNew = true;
					try
					{
						// A fresh database wipes the whole .zenrovex folder, so stray files from an
						// unreadable cache are dropped.
						if (Directory.Exists(folder)) Directory.Delete(folder, true);
						Directory.CreateDirectory(folder);
						sqliteConnection = new SQLite.SQLiteConnection(path);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						// If the folder or file cannot be created, the connection stays null, and
						// every transaction wrapper then returns "DB not opened".
						return;
					}
				}
				try
				{
					// A 10-second busy timeout lets a briefly locked database wait instead of
					// failing at once.
					sqliteConnection.BusyTimeout = TimeSpan.FromSeconds(10);
					sqliteConnection.ExecuteScalar<string>(string.Format("PRAGMA journal_mode = TRUNCATE"));
					if (isNew)
					{
						// All tables and indexes of a new database are created in one transaction,
						// so a failure leaves none of them committed.
						sqliteConnection.BeginTransaction();
						sqliteConnection.CreateTable<procoreFolderInfo>();
						sqliteConnection.CreateTable<procoreFileInfo>();
						sqliteConnection.CreateIndex("procoreFolderInfoIndex", "procoreFolderInfo", new string[] { "company_id", "project_id", "folder_id" }, false);
						sqliteConnection.CreateIndex("procoreFileInfoIndex", "procoreFileInfo", new string[] { "company_id", "project_id", "file_id" }, false);
						sqliteConnection.CreateTable<boxFolderInfo>();
						sqliteConnection.CreateTable<boxFileInfo>();
						sqliteConnection.CreateTable<boxFileVersions>();
						createIfNotExist(sqliteConnection);
						sqliteConnection.Commit();
					}
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
					return;
				}
			}

			/// <summary>
			/// Safe to call repeatedly; the lock keeps it from closing the connection under a
			/// running transaction wrapper.
			/// </summary>
			public void Close()
			{
				lock (this)
				{
					if (sqliteConnection != null)
					{
						sqliteConnection.Close();
						sqliteConnection = null;
					}
				}
			}

			/// <summary>
			/// Picks a table by provider and returns null for an unknown provider or when no row
			/// matches. Procore needs all three ids to parse as Int64, box matches on file id
			/// alone, and forge matches ProjectId together with FileId as the item id.
			/// </summary>
			public FileExt GetFileExt(ZENROVEXLink zenrovex_link)
			{
				FileExt fe = null;
				if (zenrovex_link.Provider == SubFolderProcore)
				{
					try_transaction_rollback((dbc) =>
					{
						Int64 company_id, project_id, file_id;
						if (zenrovex_link.CompanyId != null && zenrovex_link.ProjectId != null && zenrovex_link.FileId != null &&
							Int64.TryParse(zenrovex_link.CompanyId, out company_id) &&
							Int64.TryParse(zenrovex_link.ProjectId, out project_id) &&
							Int64.TryParse(zenrovex_link.FileId, out file_id))
						{
							var f = dbc.Table<procoreFileInfo>().Where(row => row.company_id == company_id && row.project_id == project_id && row.file_id == file_id).FirstOrDefault();
							if (f != null)
							{
								fe = new FileExt
								{
									mao = f.mao,
									updated_at = new DateTime(f.updated_at.Ticks, DateTimeKind.Utc),
									synced_at = new DateTime(f.synced_at.Ticks, DateTimeKind.Utc),
									opened_at = new DateTime(f.opened_at.Ticks, DateTimeKind.Utc),
								};
							}
						}
						return AResultInfo.Ok;
					});
				}
				else if (zenrovex_link.Provider == SubFolderBox)
				{
					try_transaction_rollback((dbc) =>
					{
						var f = dbc.Table<boxFileInfo>().Where(row => row.file_id == zenrovex_link.FileId).FirstOrDefault();
						if (f != null)
						{
							fe = new FileExt
							{
								mao = f.mao,
								updated_at = new DateTime(f.updated_at.Ticks, DateTimeKind.Utc),
								synced_at = new DateTime(f.synced_at.Ticks, DateTimeKind.Utc),
								opened_at = new DateTime(f.opened_at.Ticks, DateTimeKind.Utc),
							};
						}
						return AResultInfo.Ok;
					});
				}
				else if (zenrovex_link.Provider == SubFolderForge)
				{
					try_transaction_rollback((dbc) =>
					{
						var f = dbc.Table<forgeItemInfo>().Where(row => row.project_id == zenrovex_link.ProjectId && row.item_id == zenrovex_link.FileId).FirstOrDefault();
						if (f != null)
						{
							fe = new FileExt
							{
								mao = f.mao,
								updated_at = new DateTime(f.updated_at.Ticks, DateTimeKind.Utc),
								synced_at = new DateTime(f.synced_at.Ticks, DateTimeKind.Utc),
								opened_at = new DateTime(f.opened_at.Ticks, DateTimeKind.Utc),
							};
						}
						return AResultInfo.Ok;
					});
				}
				return fe;
			}

			/// <summary>
			/// This stays null until openOrCreate succeeds and again after Close; both transaction
			/// wrappers check for null.
			/// </summary>
			private SQLite.SQLiteConnection sqliteConnection;

			/// <summary>
			/// The database is opened or created right here, so a new cache is ready, or holds a
			/// null connection, by the time the constructor returns.
			/// </summary>
			public CDEsCache(ralveto.Project project)
			{
				this.project = project;
				openOrCreate();
			}
		}


		#endregion Temp

		#region static
		/// <summary>
		/// One entry for each listed FileType, giving its suffix and the ChangesFlags value for
		/// that kind of item.
		/// </summary>
		protected static readonly ItemInfo[] ItemsInfo = new ItemInfo[]
		{
			new ItemInfo(FileType.Unknown,    "",            false,  false,  ChangesFlags.NONE,        "", ""),
			new ItemInfo(FileType.VimTable,   ".vims",       false,  false,  ChangesFlags.SCENE,       "", ""),
			new ItemInfo(FileType.Screenshot, ".screenshots",true,   true,   ChangesFlags.SCREENSHOTS, ".jpg", ".jpg"),
			new ItemInfo(FileType.Marker,     ".markers",    true,   false,  ChangesFlags.MARKERS,     "", ""),
			new ItemInfo(FileType.Track,      ".tracks",     true,   true,   ChangesFlags.MOVIES,      "", ""),
			new ItemInfo(FileType.Sound,      ".sounds",     false,  false,  ChangesFlags.UNKNOWN,     "", ""),
			new ItemInfo(FileType.Sheets,     ".sheets" ,    true,   true,   ChangesFlags.SHEETS,      "", vim.SSheet.IMAGE_EXT),
			new ItemInfo(FileType.Views,      ".views" ,     true,   false,  ChangesFlags.VIEWS,       "", "")
		};

		private static bool viewer_branch_changed = false;
		/// <summary>
		/// Starts as a null key with hash 0.
		/// </summary>
		static private KeyValuePair<string, UInt64> _sheetHash = new KeyValuePair<string, ulong>(null, 0);

		#endregion static

		/// <summary>
		/// Gives every row of the revision, content, document, document content, part and part
		/// content tables a fresh GUID uuid. It then reloads the held current revision, because its
		/// in-memory copy still carries the old uuid.
		/// </summary>
		private AResultInfo rs(SQLite.SQLiteConnection dbc)
		{
			foreach (var c in dbc.Table<ralveto.db.ProjectRev>())
			{
				c.uuid = Guid.NewGuid().ToString("N");
				dbc.Update(c);
			}
			foreach (var c in dbc.Table<ralveto.db.Content>())
			{
				c.uuid = Guid.NewGuid().ToString("N");
				dbc.Update(c);
			}
			foreach (var c in dbc.Table<ralveto.db.Document>())
			{
				c.uuid = Guid.NewGuid().ToString("N");
				dbc.Update(c);
			}
			foreach (var c in dbc.Table<ralveto.db.DocumentContent>())
			{
				c.uuid = Guid.NewGuid().ToString("N");
				dbc.Update(c);
			}
			foreach (var c in dbc.Table<ralveto.db.DocumentPart>())
			{
				c.uuid = Guid.NewGuid().ToString("N");
				dbc.Update(c);
			}
			foreach (var c in dbc.Table<ralveto.db.DocumentPartContent>())
			{
				c.uuid = Guid.NewGuid().ToString("N");
				dbc.Update(c);
			}
			if (__currentProjectRev != null)
				__currentProjectRev = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.id == __currentProjectRev.id).First();
			return new AResultInfo(Result.Ok, null);
		}
	}
}
