/*
 * Reads and writes a project's per-revision settings and scene description, cleans up branches and
 * stray files, extracts levels and grids from CAD data, and looks up folder and sheet documents.
 * Scene settings come from the first file of the settings content as JSON, and several boolean
 * getters re-read that JSON on every call. Scene descriptions are rows of scene_desc content tied
 * to a project revision; writes and removals go through try_transaction_commit and are refused on
 * the main revision. Garbage collection first deletes every branch other than main and viewer,
 * then deletes files under the project folder that no remaining content references. Clearing the
 * database can save import locations into a side table by document uuid, which
 * tryRestoreImportLocals later writes back.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;
using SQLite;
using System.Runtime.InteropServices;
using LitJson;
using ralveto.db;
using amazon.lib;
using Path = System.IO.Path;
using System.Linq.Expressions;
using ICSharpCode.SharpZipLib.Zip;

namespace ralveto
{
	public partial class Project : IEnumerable<ProjectEntry>, IDisposable
	{
		//Returns the Editor's Scene Settings JSON, with watermarkPath added when the watermark is enabled
		public JsonData Prj4_EditorSceneSettingsJson()
		{
			// A null result from GetContent means the project has no settings content, and the
			// method returns null rather than an empty object.
			var content = GetContent(ContentType.e_settings, null);
			if (content == null) return null;

			// Only the first file slot of the settings content is read.
			var file_index = 0;
			try
			{
				// A settings file that is not on disk yields null without logging.
				if (!content.IsLocalExistByIndex(file_index))
					return null;
				var path = content.FullLocalPathByIndex(file_index);
				var data = File.ReadAllBytes(path);
				// Any read, decode or JSON parse failure lands in the catch below, which logs and
				// returns null.
				var str = Utils.EncodingUTF8.GetString(data, 0, data.Length);
				var jsn = JsonMapper.ToObject(str);
				JsonData jsn_settings;
				// The settings object sits under the SettingsFileName key of the root; when that
				// key is absent, the root is returned untouched.
				if(jsn.TryGetValue(SettingsFileName, out jsn_settings))
				{
					//if watermarkEnabled then need incert watermarkPath prop inside
					bool watermarkEnabled;
					// The watermark path is injected only when watermarkEnabled exists and is
					// true; a missing flag counts as disabled.
					if(jsn_settings.TryGetValue("watermarkEnabled", out watermarkEnabled) && watermarkEnabled)
					{
						//we need watermarkPath from g_watermarks
						var content_watermark = GetContent(ContentType.e_watermark, null);
						// A missing watermark content makes the whole method return null, even
						// though the settings were already parsed.
						if (content_watermark == null) return null;
						// Uses the first watermark slot; an empty path leaves the settings without
						// a watermarkPath key.
						var p = content_watermark.FullLocalPathByIndex(0);
						if(!string.IsNullOrEmpty(p))
						{
							jsn_settings["watermarkPath"] = p;
							// Writes the modified settings object back under its key so the
							// returned root carries the watermark path.
							jsn[SettingsFileName] = jsn_settings;
						}
					}
				}
				return jsn;
			}
			catch (Exception ex)
			{
				Log.Write("ERROR at Prj4_EditorSceneSettingsJson [{0}]", ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// Looks up lm_settings on the root of the returned document, not inside the
		/// SettingsFileName object, and reads MakeColls from it. A null document, a missing
		/// lm_settings or a missing flag all give false.
		/// </summary>
		public bool Prj4_EditorSceneSettings_IsMakeColls()
		{
			var jsn = Prj4_EditorSceneSettingsJson();
			if (jsn == null)
			{
				Log.Write("Prj4_EditorSceneSettings_IsMakeColls : props null");
				return false;
			}
			JsonData lm_props;
			if(!jsn.TryGetValue("lm_settings", out lm_props))
				return false;
			bool v;
			if(!lm_props.TryGetValue("MakeColls", out v))
				return false;
			return v;
		}

		/// <summary>
		/// Same lookup as Prj4_EditorSceneSettings_IsMakeColls, reading isRealtimeShadows; every
		/// missing level gives false.
		/// </summary>
		public bool Prj4_EditorSceneSettings_RealtimeShadows()
		{
			var jsn = Prj4_EditorSceneSettingsJson();
			if (jsn == null)
			{
				Log.Write("Prj4_EditorSceneSettings_RealtimeShadows : props null");
				return false;
			}
			JsonData lm_props;
			if (!jsn.TryGetValue("lm_settings", out lm_props))
				return false;
			bool v;
			if (!lm_props.TryGetValue("isRealtimeShadows", out v))
				return false;
			return v;
		}

		/// <summary>
		/// Same lookup pattern, reading isDoubleSided from lm_settings.
		/// </summary>
		public bool Prj4_EditorSceneSettings_DoubleSided()
		{
			var jsn = Prj4_EditorSceneSettingsJson();
			if (jsn == null)
			{
				Log.Write("Prj4_EditorSceneSettings_DoubleSided : props null");
				return false;
			}
			JsonData lm_props;
			if (!jsn.TryGetValue("lm_settings", out lm_props))
				return false;
			bool v;
			if (!lm_props.TryGetValue("isDoubleSided", out v))
				return false;
			return v;
		}

		/// <summary>
		/// Same lookup pattern, reading isOcclusionCulling from lm_settings.
		/// </summary>
		public bool Prj4_EditorSceneSettings_OcclusionCulling()
		{
			var jsn = Prj4_EditorSceneSettingsJson();
			if (jsn == null)
			{
				Log.Write("Prj4_EditorSceneSettings_OcclusionCulling : props null");
				return false;
			}
			JsonData lm_props;
			if (!jsn.TryGetValue("lm_settings", out lm_props))
				return false;
			bool v;
			if (!lm_props.TryGetValue("isOcclusionCulling", out v))
				return false;
			return v;
		}

		public SceneDesc Prj4_GetSceneDesc()
		{
			// Scene descriptions are only read when the storage is a FolderStorage; any other
			// storage gives null.
			if (storage as FolderStorage == null) return null;
			var responce = queryContent(ContentType.scene_desc);
			// A response with a null location counts as no scene description. Removal writes
			// exactly such rows, and a null desc is stored the same way.
			if (responce == null || responce.location == null) return null;
			return new SceneDesc(this, responce);
		}

		public SceneDesc Prj4_GetOldestSceneDesc()
		{
			// The oldest revision's scene description is cached after the first successful lookup.
			// A null result is not cached, so the query runs again on the next call.
			if (oldestSceneDesc != null) return oldestSceneDesc;
			
			if (storage as FolderStorage == null) return null;
			var responce = queryContentOldestRevision(ContentType.scene_desc);
			if (responce == null || responce.location == null) return null;
			oldestSceneDesc = new SceneDesc(this, responce);
			return oldestSceneDesc;
		}

		public ResultInfo Prj4_UpdateSceneDesc(vim.SceneDescContent desc)
		{
			// The main revision cannot be changed here; the caller gets an SQLError result
			// instead.
			if (CurrentProjectRevIsMain()) return new ResultInfo(Result.SQLError, "currentProjectRevIsMain", null);

			var content = new db.Content
			{
				uuid = Guid.NewGuid().ToString("N"),
				project_revision_id = currentProjectRev.id,
				content_type = ContentType.scene_desc,
			};

			// A null desc stores a null location, which Prj4_GetSceneDesc then reports as no scene
			// description.
			content.location = desc != null ? vim.SceneDescContent.SerializeToBytes(desc) : null;

			var responceScheneDesc = new Responce
			{
				location = content.location,
				branch_folder = currentProjectRev.branch_folder
			};
			var obj_user_data = new SceneDesc(this, responceScheneDesc);

			Log.Write("Prj4_UpdateSceneDesc : [{0}]", desc != null ? JsonMapper.ToJson(desc) : "NULL");

			// If the visible scene_desc row already belongs to the current revision, its location
			// is overwritten in place. Otherwise, whether the row came from another revision or
			// none exists, a new row is inserted for the current revision.
			var ret = try_transaction_commit((dbc) =>
			{
				var responce = queryContent(content.content_type);
				if(responce != null && responce.location != null)
				{
					var rec_content = dbc.Table<db.Content>().Where(row => row.id == responce.content_id).First();
					if(rec_content.project_revision_id == currentProjectRev.id)
					{
						rec_content.location = content.location;
						dbc.Update(rec_content);
						return ResultInfo.Ok;
					}
				}
				dbc.Insert(content);
				return ResultInfo.Ok;
			});
			return ret;
		}
		
		/// <summary>
		/// Works on projectRev when it is given, otherwise on the current revision. It returns true
		/// when there was nothing to remove.
		/// </summary>
		public bool Prj4_RemoveSceneDesc(ProjectRev projectRev = null)
		{
			if (CurrentProjectRevIsMain()) return false;

			var contentType = ContentType.scene_desc;
			var responce = queryContent(contentType, projectRev);
			if (responce == null || responce.location == null) return true;
			var ret = try_transaction_commit((dbc) =>
			{
				ProjectRev cur = currentProjectRev;
				if (projectRev != null) cur = projectRev;

				// Only rows owned by the target revision are deleted. Then the lookup runs again
				// inside the transaction to see whether another revision still supplies a scene
				// description.
				if(responce.project_revision_id ==  cur.id)
				{
					var rows = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id && row.content_type == contentType);
					if (rows != null)
						foreach (var v in rows)
						{
							dbc.Delete<ralveto.db.Content>(v.id);
						}

					//try to find origin
					responce = queryContent(contentType, projectRev);
					// Nothing else is visible after the delete, so no marker row is needed.
					if (responce == null || responce.location == null) return ResultInfo.Ok;
				}

				// Inserts a row with no location for the target revision. Once this is the row a
				// lookup returns, it reads as no scene description.
				var t = new ralveto.db.Content
				{
					uuid = Guid.NewGuid().ToString("N"),
					project_revision_id = cur.id,
					content_type = contentType,
				};
				dbc.Insert(t);

				return ResultInfo.Ok;
			});

			return ret.IsOk;
		}

		/// <summary>
		/// Branches go first, and a failure stops the method before any file is touched. Content is
		/// listed only afterwards, so files used only by the deleted branches are no longer
		/// protected.
		/// </summary>
		public virtual void Prj4_GC()
		{
			//---REMOVE BRANCH(EXCEPT VIEWER AND MAIN) ---//

			if (!gc_branches()) return;

			//---REMOVE FILES---//

			var all_content = Prj4_AllContent(false);
			gc_folders(all_content);
		}
		protected bool gc_branches()
		{
			return try_transaction_commit((dbc) =>
			{
				// Selects every revision that is neither main nor viewer. The first DeleteBranch
				// failure returns SQLError and the commit does not succeed.
				var revs = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.branch_type != ralveto.db.ProjectBranchType.main && row.branch_type != ralveto.db.ProjectBranchType.viewer);
				if (revs != null)
				{
					foreach (var v in revs)
					{
						if (!DeleteBranch(v, true))
						{
							return new ResultInfo(Result.SQLError);
						}
					}
				}
				return ResultInfo.Ok;
			}).IsOk;
		}

		/// <summary>
		/// Collects the full, lower-cased paths of every file to keep, then walks the project
		/// folder and deletes every other file and every folder left empty. A subfolder whose name
		/// equals excludeDir is skipped at any depth.
		/// </summary>
		protected void gc_folders(List<IContent> all_content, string excludeDir = null)
		{
			HashSet<string> needed_files = new HashSet<string>();

			// Declared before it is assigned so the lambda can call itself for subfolders.
			System.Func<DirectoryInfo, bool> clear = null;

			  clear = (DirectoryInfo folder) =>
			{
				// Stays true only if every file and subfolder in this folder was removed. The
				// caller uses it to decide whether to delete the folder itself.
				var isEmpty = true;
				FileInfo[] files = folder.GetFiles();
				if (files != null)
				{
					foreach (var fi in files)
					{
						var n = fi.Name;
						if (".".Equals(n) || "..".Equals(n)) continue;

						// Both this path and the kept paths are lower-cased, so the match ignores
						// case.
						var full_lower = Path.GetFullPath(fi.FullName).ToLowerInvariant();
						if (needed_files.Contains(full_lower))
						{
							isEmpty = false;
							continue;
						}
						try
						{
							fi.Delete();
						}
						catch
						{
							// A file that cannot be deleted marks the folder non-empty instead of
							// stopping the walk.
							isEmpty = false;
						}
					}
				}

				DirectoryInfo[] dirs = folder.GetDirectories();
				if (dirs != null)
				{
					foreach (var d in dirs)
					{
						var name = d.Name;
						if (".".Equals(name) || "..".Equals(name)) continue;

						// A skipped folder does not set isEmpty to false. The parent's
						// non-recursive Delete then throws because the folder still exists, and
						// that catch marks the parent non-empty.
						if (!string.IsNullOrEmpty(excludeDir) && excludeDir.Equals(name)) continue;

						if (clear(d))
						{
							//empty => delete
							try
							{
								// DirectoryInfo.Delete() without arguments is non-recursive, so it
								// only succeeds because clear(d) already emptied d.
								d.Delete();
							}
							catch
							{
								isEmpty = false;
							}
						}
						else
						{
							isEmpty = false;
						}
					}
				}
				return isEmpty;
			};

			try
			{
				//keep the project DB files and every content file, delete the rest
				if (all_content != null)
				{
					// Keeps the SQLite database file in the project folder root together with its
					// shm, wal and journal companions.
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), $".db")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), $".db-shm")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), $".db-wal")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), $".db-journal")).ToLowerInvariant());

					foreach (var content in all_content)
					{
						int n = content.Pathes();
						for(int i = 0; i < n; ++i)
						{
							// Empty slots and ZENROVEX links contribute no local path to protect.
							if (content.IsEmpty(i) || content.IsZENROVEXLinkByIndex(i))
								continue;
							var full = content.FullLocalPathByIndex(i);
							if (!string.IsNullOrEmpty(full))
							{
								full = Path.GetFullPath(full).ToLowerInvariant();
								if (!needed_files.Contains(full))
									needed_files.Add(full);
							}
						}						
					}

					DirectoryInfo directorySelected = new DirectoryInfo(Prj4_FolderPath());
					// The return value is ignored, so the project folder itself is never deleted,
					// only its contents.
					clear(directorySelected);
				}
			}
			catch (Exception ex)
			{
				// An exception from listing a folder ends the whole walk; files already deleted
				// stay deleted.
				Log.Write(ex.ToString());
			}
		}

		/// <summary>
		/// Scans every CAD link tree for the node with scene_unique_id and reads the LevelData and
		/// GridData tables of that node's local SQLite file. It returns true when either list was
		/// created, and that can be true even when a list is empty.
		/// </summary>
		public bool Prj4_GetSceneLevelsAndGrids(ulong scene_unique_id, out List<vim.LevelDef> levels, out List<vim.GridDef> grids)
		{
			List<vim.LevelDef> levels_ = null;
			List<vim.GridDef> grids_ = null;

			SceneDesc scene_desc = Prj4_GetSceneDesc();

			foreach (var cad in Prj4_GetCads(null))
			{
				// CADs whose link tree is not loaded are skipped.
				if (cad.link == null || cad.link.root == null) continue;

				vim.ModelBasePoints cadBasePoints = cad.BasePoints;
				vim.Transform_d cadTransform = new vim.Transform_d(cad.link.root.transform);
				vim.SceneDescContent sceneDescContent;
				float farOffsetY;
				// When the scene description applies the project location, the CAD transform gets
				// the far offset applied, and the project elevation, or 0 when there is no project
				// location, is kept for the survey offset.
				if (scene_desc != null && scene_desc.Data.apply_project_location)
				{
					sceneDescContent = scene_desc.Data;
					farOffsetY = (float)(sceneDescContent.project_location != null ? sceneDescContent.project_location.Elevation : 0.0);
					sceneDescContent.ApplyProjectLocationAsFarOffset(cadTransform, true);
				}
				else
				{
					sceneDescContent = null;
					farOffsetY = 0;
				}

				// The callback returns true to keep going and false on the matching node. When
				// traverseChilds returns false, the CAD loop ends, so only the first matching node
				// is read.
				if (!cad.link.root.traverseChilds((node) =>
				{
					if (node.unique_id != scene_unique_id) return true;

					vim.Transform_d tran = new vim.Transform_d(node.transform);
					if (sceneDescContent != null) sceneDescContent.ApplyProjectLocationAsFarOffset(tran, true);

					// The node's index selects the slot in the CAD property content that holds its
					// database file.
					var local_fullpath = cad.property.FullLocalPathByIndex(node.index);
					if(local_fullpath != null && File.Exists(local_fullpath))
					{
					// The node's database is opened read-only.
					using (var mem = new SQLiteConnection(local_fullpath, SQLiteOpenFlags.ReadOnly, true))
					{
						// The list is created as soon as the file opens, so a file with no
						// LevelData table still yields an empty, non-null level list.
						levels_ = new List<vim.LevelDef>();
						var tableInfo = mem.GetTableInfo("LevelData");
						if (tableInfo != null && tableInfo.Count > 0)
						{
							var levelRows = mem.Table<LevelData>();
							if (levelRows.Table.Columns != null)
							{
								foreach (var e in levelRows)
								{
									var def = new vim.LevelDef();
									vim.LevelDef.Deserialize(e.data, def);
									//  according to the Editor
									double offset = def.project_elevation;
									// With base points, the elevation is project_elevation plus
									// the CAD origin y. For example, project_elevation 3, origin y
									// 10, base point y 2 and survey elevation 50 give elevation
									// 13, offsetToBase -12 and offsetToSurvey 40.
									if (cadBasePoints != null)
									{
										vim.SProjectLocation survey_point = cadBasePoints.survey_point;
										vim.Vector3d project_base_point = cadBasePoints.project_base_point;

										offset += cadTransform.Orig.y;
										def.offsetToBase = -(float)(project_base_point.y + cadTransform.Orig.y);
										def.offsetToSurvey = (float)(survey_point.Elevation - cadTransform.Orig.y);
									}
									else
									{
										// Without base points, the node origin is used. For
										// example, stored elevation 5, project_elevation 3 and
										// node y 1 give offset 4, so offsetToBase is 1 and the
										// elevation becomes 4.
										offset += tran.Orig.y;
										def.offsetToBase = (float)(def.elevation - offset);
										def.offsetToSurvey = farOffsetY;
									}

									def.elevation = (float)offset;
									levels_.Add(def);
								}
							}
						}
						else
						{
							Log.Write("no LevelData table");
						}

						tableInfo = mem.GetTableInfo("GridData");
						if (tableInfo != null && tableInfo.Count > 0)
						{
							grids_ = new List<vim.GridDef>();

							var gridRows = mem.Table<GridData>();
							foreach (var e in gridRows)
							{
								var def = vim.GridDef.Deserialize(e.data);
								def.name = e.name;
								// X is negated on both start and direction before the node
								// transform. The start is transformed as a point, including
								// translation, and the direction as a vector, without it.
								def.start.x *= -1;
								def.start = tran.TransformPoint(def.start);
								def.dir.x *= -1;
								def.dir = tran.TransformVector(def.dir);
								grids_.Add(def);
							}
						}
						else
						{
							Log.Write("no GridData table");
						}
					}
					}
					else
						Log.Write(string.Format("Prj4_GetSceneLevelsAndGrids for scene_unique_id:{0}: file not found : {1}", scene_unique_id, local_fullpath));
					// False is returned whether or not the file existed, so a missing file also
					// ends the search.
					return false;
				}))
				{
					break;
				}
			}

			levels = levels_;
			grids = grids_;
			return levels != null || grids != null;
		}

		/// <summary>
		/// The setter stores the value first and queues the notification on the main thread only if
		/// a handler exists. The handler and IsDisposed are checked again when the queued action
		/// runs, because either may have changed by then.
		/// </summary>
		public DateTime LastDateLoadFullCache 
		{
			get
			{
				return Prj4_PropAsDateTime(ProjectPropType.lastDateLoadFullCache);
			}
			set
			{
				Prj4_PropSet(ProjectPropType.lastDateLoadFullCache, value);
				if(OnLastDateLoadFullCache != null)
				{
					vim.MainThreadActions.Add(() =>
					{
						if (OnLastDateLoadFullCache != null && !IsDisposed)
							OnLastDateLoadFullCache(this);
					});
				}
			}
		}

		/// <summary>
		/// Same store-then-queue pattern as LastDateLoadFullCache, for the database update time.
		/// </summary>
		public DateTime LastDateUpdateDB
		{
			get
			{
				return Prj4_PropAsDateTime(ProjectPropType.lastDateUpdateDB);
			}
			set
			{
				Prj4_PropSet(ProjectPropType.lastDateUpdateDB, value);
				if (OnLastDateUpdateDB != null)
				{
					vim.MainThreadActions.Add(() =>
					{
						if (OnLastDateUpdateDB != null && !IsDisposed)
							OnLastDateUpdateDB(this);
					});
				}
			}
		}

		public ResultInfo clearViewerRevision()
		{
			// Acts only on a project that was created and not yet cleared; any other state returns
			// Ok without changes.
			if (Prj4_PropAsBool(ProjectPropType.project_created) && 
				!Prj4_PropAsBool(ProjectPropType.project_cleared) )
			{
				var ret = try_transaction_commit((dbc) =>
				{
					// First() expects exactly one viewer revision to exist.
					var viewer = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.viewer).First();
					if (!DeleteBranch(viewer))
						return new ResultInfo(Result.SQLError);
					return ResultInfo.Ok;
				});
				return ret;
			}
			return ResultInfo.Ok;
		}

		public ResultInfo clearImportLocals()
		{
			if (Prj4_PropAsBool(ProjectPropType.project_created) && 
				!Prj4_PropAsBool(ProjectPropType.project_cleared))
			{
				var ret = try_transaction_commit((dbc) =>
				{
					// Removes every ImportLocal row in one statement, inside the transaction.
					dbc.DeleteAll<ImportLocal>();
					return ResultInfo.Ok;
				});
				return ret;
			}
			return ResultInfo.Ok;
		}

		public ResultInfo clearDB(bool keepImportLocals)
		{
			if (Prj4_PropAsBool(ProjectPropType.project_created) &&
				!Prj4_PropAsBool(ProjectPropType.project_cleared) )
			{
				var ret = try_transaction_commit((dbc) =>
				{
					// Copies each ImportLocal into ImportLocalSave keyed by document uuid rather
					// than id. tryRestoreImportLocals later resolves that uuid back to whatever id
					// the document then has.
					if(keepImportLocals)
					{
						dbc.CreateTable<ImportLocalSave>(CreateFlags.None);
						foreach (var import in dbc.Table<ImportLocal>())
						{
							var doc = dbc.Table<db.Document>().Where(row => row.id == import.document_id).FirstOrDefault();
							// Imports whose document row is gone are not saved.
							if (doc == null) continue;

							var iSave = new ImportLocalSave { document_uuid = doc.uuid, location = import.location };
							dbc.Insert(iSave);
						}
					}

					// Resets the revision, permission, preference and date properties. Setting
					// project_cleared to true makes later calls to this method and the two above
					// no-ops.
					Prj4_PropSet(ProjectPropType.title_changed, false);
					Prj4_PropSet(ProjectPropType.last_revision_id, 0);
					Prj4_PropSet(ProjectPropType.last_update_revision_number, 0);
					Prj4_PropSet(ProjectPropType.revisionBeforeDetaching, (string)null);
					Prj4_PropSet(ProjectPropType.bucketNameBeforeDetaching, (string)null);
					Prj4_PropSet(ProjectPropType.home_viewpoint_changed, false);
					Prj4_PropSet(ProjectPropType.permissions, (byte[])null);
					Prj4_PropSet(ProjectPropType.thumb_url, (string)null);
					Prj4_PropSet(ProjectPropType.prefs, (byte[])null);
					Prj4_PropSet(ProjectPropType.abbreviate, (string)null);
					Prj4_PropSet(ProjectPropType.external_links, (byte[])null);
					Prj4_PropSet(ProjectPropType.lastDateLoadFullCache, default(DateTime));
					Prj4_PropSet(ProjectPropType.lastDateUpdateDB, default(DateTime));
					Prj4_PropSet(ProjectPropType.project_cleared, true);
					(storage as FolderStorage).deleteDbTables();
					return ResultInfo.Ok;
				});
				if(ret.IsOk)
				{
					//Essentially, Vacuum may reduce the number of pages of a database. 
					//It will do so if pages are found to be unused, either because they are part of tables that used to have content but have been emptied with the DELETE FROM command, or because they are part of indices that once held data but have been emptied.

					sqliteConnection.Execute("VACUUM");
				}
				return ret;

			}
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Writes each saved location back to ImportLocal for the document with the matching uuid,
		/// updating an existing row or inserting one. It then drops the save table and clears
		/// project_cleared whatever the transaction result.
		/// </summary>
		public void tryRestoreImportLocals()
		{
			try_transaction_commit((dbc) =>
			{
				if (dbc.Table<ImportLocalSave>() != null)
				{
					foreach (var iSave in dbc.Table<ImportLocalSave>())
					{
						var doc = dbc.Table<db.Document>().Where(row => row.uuid == iSave.document_uuid).FirstOrDefault();
						if (doc == null) continue;

						var import = dbc.Table<ImportLocal>().Where(row => row.document_id == doc.id).FirstOrDefault();
						if (import == null)
						{
							import = new ImportLocal { document_id = doc.id, location = iSave.location };
							dbc.Insert(import);
						}
						else
						{
							import.location = iSave.location;
							dbc.Update(import);
						}
					}
				}
				dbc.DropTable<ImportLocalSave>();
				return ResultInfo.Ok;
			});
			Prj4_PropSet(ProjectPropType.project_cleared, false);
		}

		//Folder
		public List<Folder> GetFolders()
		{
			// Builds the memDB document view for the current revision before querying it. Each
			// folder comes from the document cache when present; otherwise a new Folder is created
			// and added to the cache.
			var lst = new List<Folder>();

			memDB.MakeViewDocumentContent(currentProjectRev);
			try_transaction_rollback((dbc) =>
			{
				var docs = queryViewDocuments(DocumentType.folder, DocumentContentType.path, null);
				if (docs != null)
				{
					foreach (var v in docs)
					{
						// Documents whose path content has no location are left out of the list.
						if (v.location == null) continue;
						var doc = documentsCacheGet(v.external_uuid);
						if (doc != null)
						{
							lst.Add(doc as Folder);
							continue;
						}
						var folder = new Folder(this, v);
						lst.Add(folder);
						documentsCacheAdd(v.external_uuid, folder, false);
					}
				}
				return ResultInfo.Ok;
			});

			return lst;
		}

		public Folder GetFolder(string external_uuid, ProjectRev revision = null)
		{
			// The document cache is read and filled only for the current revision; an explicit
			// revision always queries the database and leaves the cache alone.
			var rev = currentProjectRev;
			if (revision == null)
			{
				var _doc = documentsCacheGet(external_uuid);
				if (_doc != null)
				{
					return _doc as Folder;
				}
			}
			else
			{
				rev = revision;
			}

			Folder result = null;
			try_transaction_rollback((dbc) =>
			{
				var doc = queryDocumentContentExternal(external_uuid, DocumentContentType.path, rev);
				if (doc != null && doc.location != null)
				{
					var folder = new Folder(this, doc);
					result = folder;
					if (revision == null)
						documentsCacheAdd(doc.external_uuid, folder, false);
					return ResultInfo.Ok;
				}

				return ResultInfo.Ok;
			});

			return result;
		}

		public Folder AddFolder(List<string> path, Folder.SubTypeEnum subType = Folder.SubTypeEnum.View)
		{
			// A null or empty path, or the main revision, gives null without touching the
			// database.
			if (path == null || path.Count == 0) return null;
			if (CurrentProjectRevIsMain()) return null;

			// The same fresh GUID serves as both uuid and external_uuid, so the cache key and the
			// database key are the same.
			var guid = Guid.NewGuid().ToString("N");
			var doc = new ralveto.db.Document
			{
				uuid = guid,
				external_uuid = guid,
				type = DocumentType.folder,
				created_project_revision_id = currentProjectRev.id,
			};
			var st = DocumentContentSubType._default;
			// Only the Sheet subtype maps to sheet_tiles; every other value keeps the default
			// content subtype.
			if (subType == Folder.SubTypeEnum.Sheet)
				st = DocumentContentSubType.sheet_tiles;
			
			var path_content = new DocumentContent
			{
				uuid = Guid.NewGuid().ToString("N"),
				project_revision_id = currentProjectRev.id,
				type = ralveto.db.DocumentContentType.path,
				location = vim.PathLocation.SerializeToBytes(new vim.PathLocation { items = path }),
				sub_type = st,
			};

			Folder result = null;

			var ret = try_transaction_commit((dbc) =>
			{
				// A uuid that already exists aborts the transaction with UnexpectedError, and null
				// is returned.
				var dbDoc = dbc.Table<ralveto.db.Document>().Where(row => row.uuid == doc.uuid).FirstOrDefault();
				if (dbDoc != null)
				{
					//uuid must be unique
					var strErr = string.Format("Folder NOT added - guid:{0} already exist", doc.uuid);
					Log.Write(strErr);
					return new ResultInfo(Result.UnexpectedError, strErr);
				}
				dbc.Insert(doc);

				// Relies on Insert having filled doc.id, because the path content must point at
				// the new document row.
				path_content.document_id = doc.id;
				dbc.Insert(path_content);

				// The Folder is built from the content read back from the database rather than
				// from the local objects.
				var contentEon = queryDocumentContent(doc.id, DocumentContentType.path);
				result = new Folder(this, contentEon);
				return ResultInfo.Ok;
			});

			// The new folder is cached only when the commit succeeded.
			if(ret.res == Result.Ok) 
				documentsCacheAdd(doc.external_uuid, result, true);
			return result;
		}

		//Sheet

		public Sheet GetSheetByContent(SheetContent content)
		{
			// content_id points into DocumentPartContent when isPart is set and into
			// DocumentContent otherwise. Either chain resolves to an external uuid for GetSheet,
			// and any missing row leaves the result null.
			Sheet result = null;
			var ret = try_transaction_rollback((dbc) =>
			{
				if (content.isPart)
				{
					var recContent = dbc.Table<ralveto.db.DocumentPartContent>().Where(row => row.id == content.content_id).FirstOrDefault();
					if (recContent != null)
					{
						var recPart = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.id == recContent.document_part_id).FirstOrDefault();
						if (recPart != null)
							result = GetSheet(recPart.external_uuid);
					}
				}
				else
				{
					var recContent = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.id == content.content_id).FirstOrDefault();
					if (recContent != null)
					{
						var recDoc = dbc.Table<ralveto.db.Document>().Where(row => row.id == recContent.document_id).FirstOrDefault();
						if (recDoc != null)
							result = GetSheet(recDoc.external_uuid);
					}
				}
				return new ResultInfo(Result.Ok);
			});
			return result;
		}
	}
}
