/*
 * Clears a project's local cache folder, declares the SQLite row types for cached cloud folder,
 * file and item data, and supports project documents and their stored contents. CDEsCache.Clear
 * walks the cache folder and deletes either the database files, the other content, or both. DB
 * wraps the project's SQLite connection to add Document and DocumentContent rows, or to overwrite
 * existing ones after SetReferenceMode or UsePrevLinks has pointed linkLoc at the current cad's
 * link. MemDB attaches an in-memory database and builds per-revision tables of the newest
 * DocumentContent and DocumentPartContent rows, and an update-row hook marks those tables stale.
 * ZipEnumerator exposes zip entries as ProjectEntry values, and MiscFileItem holds one view,
 * sheet, track or screenshot entry with cloud checks and tolerance-based equality helpers.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Collections.Concurrent;

using ralveto.db;
using ralveto.scene;
using vim;
using System.Security.Cryptography;
using SQLite;
using System.Collections;

namespace ralveto
{
	public partial class Project : System.Collections.Generic.IEnumerable<ProjectEntry>, System.IDisposable
	{
		#region CDEsCache
		/// <summary>
		/// タイルキャッシュの管理用データベース
		/// </summary>
		public partial class CDEsCache
		{
			/// <summary>
			/// キャッシュフォルダを手動でクリア
			/// </summary>
			/// <param name="projectReference"></param>
			/// <param name="isClearDb"></param>
			/// <param name="isClearContent"></param>
			/// <param name="resClearDb"></param>
			/// <param name="resClearContent"></param>
			public static void Clear(ProjectReference projectReference, bool isClearDb, bool isClearContent, out ResultInfo resClearDb, out ResultInfo resClearContent)
			{
				// Both results start as Ok, so each early return below reports success.
				resClearDb = ResultInfo.Ok;
				resClearContent = ResultInfo.Ok;
				// When neither part is requested, nothing on disk is touched.
				if (!isClearDb && !isClearContent) return;

				#region .belbevik/.cdeのクリア
				// Any exception thrown outside the per-file handlers lands in the outer catch,
				// which reports the same IOError for both results.
				try
				{
					// A reference with no folder name has no cache to clear and counts as success.
					if (string.IsNullOrEmpty(projectReference.FolderName)) return;

					var localFolder = ProjectReference.MakeProjectDir(projectReference.FolderName);
					// The cache lives in the sub_folder directory under the project's local
					// folder.
					var zenrovexFolder = Path.Combine(localFolder, Project.CDEsCache.sub_folder);
					// A missing cache folder is treated as already cleared.
					if (!Directory.Exists(zenrovexFolder)) return;

					Log.Write("CDEsCache.Clear {0}/{1}: {2}", isClearDb, isClearContent, zenrovexFolder);
					// Clearing both parts removes the whole tree in one recursive call. Any
					// failure there goes to the outer catch and is reported on both results.
					if (isClearDb && isClearContent)
					{
						// 全削除
						Directory.Delete(zenrovexFolder, true);
					}
					else
					{
						// Holds lower-cased full paths of the database file and its SQLite
						// companion files. The lambda captures the set, which is filled before the
						// first call, so membership tests see every entry.
						var db_path_files = new HashSet<string>();
						var _resClearDb = ResultInfo.Ok;
						var _resClearContent = ResultInfo.Ok;
						// Declared as null first so the lambda can call itself for subfolders.
						Func<DirectoryInfo, bool> clear = null;
						// Returns true only when every file and subfolder of folder was deleted,
						// so the caller may remove the folder itself. Files kept on purpose or
						// failed deletes make it return false.
						clear = (folder) =>
						{
							bool del_folder = true;
							var files = folder.GetFiles();
							if (files != null)
							{
								foreach (var file in files)
								{
									var filename = file.Name;
									if (".".Equals(filename) || "..".Equals(filename))
									{
										continue;
									}
									// Lower-casing the full path matches how db_path_files entries
									// were built, so the lookup ignores case.
									var file_full_path = Path.GetFullPath(file.FullName).ToLowerInvariant();
									var db_file = db_path_files.Contains(file_full_path);
									// In content mode database files are kept. In database-only
									// mode every other file is kept. For example, in database-only
									// mode a folder holding ".db" and "tile.png" loses ".db",
									// keeps "tile.png", and so reports false.
									if (isClearContent)
									{
										if (db_file)
										{
											del_folder = false;
											continue;
										}
									}
									else if (isClearDb)
									{
										if (!db_file)
										{
											del_folder = false;
											continue;
										}
									}

									try
									{
										file.Delete();
									}
									catch (Exception ex)
									{
										// Each failure is recorded against the mode being cleared,
										// and a later failure replaces an earlier one. The folder
										// is then marked as not removable.
										Log.Write(ex.ToString());
										var ri = new ResultInfo(Result.IOError, ex.Message, ex);
										if (isClearContent)
											_resClearContent = ri;
										else if (isClearDb)
											_resClearDb = ri;
										del_folder = false;
									}
								}
							}

							// Subfolders are handled depth-first after the files, so a child is
							// emptied before anyone tries to remove it.
							var folders = folder.GetDirectories();
							if (folders != null)
							{
								foreach (var sub_folder in folders)
								{
									var filename = sub_folder.Name;
									if (".".Equals(filename) || "..".Equals(filename))
									{
										continue;
									}
									// A subfolder is removed only after its own walk emptied it.
									// DirectoryInfo.Delete() without arguments is not recursive.
									if (clear(sub_folder))
									{
										try
										{
											sub_folder.Delete();
										}
										catch (Exception ex)
										{
											Log.Write(ex.ToString());
											var ri = new ResultInfo(Result.IOError, ex.Message, ex);
											if (isClearContent)
												_resClearContent = ri;
											else if (isClearDb)
												_resClearDb = ri;
											del_folder = false;
										}
									}
									else
									{
										// A subfolder that still has content keeps its parent as
										// well.
										del_folder = false;
									}
								}
							}

							return del_folder;
						};
						// The database paths are built from the top cache folder only, so only
						// files directly inside it count as database files.
						db_path_files.Add(Path.GetFullPath(Path.Combine(zenrovexFolder, ".db")).ToLowerInvariant());
						db_path_files.Add(Path.GetFullPath(Path.Combine(zenrovexFolder, ".db-shm")).ToLowerInvariant());
						db_path_files.Add(Path.GetFullPath(Path.Combine(zenrovexFolder, ".db-wal")).ToLowerInvariant());
						db_path_files.Add(Path.GetFullPath(Path.Combine(zenrovexFolder, ".db-journal")).ToLowerInvariant());
						// The result for the top folder is ignored, so on this path the cache
						// folder itself always remains.
						clear(new DirectoryInfo(zenrovexFolder));
						// A lambda cannot assign out parameters, so failures are gathered in
						// locals and copied out here.
						resClearDb = _resClearDb;
						resClearContent = _resClearContent;
						// In database-only mode the walk above keeps non-database files, so the
						// SubFolderForge subfolder is removed here as a whole. A failure there
						// overwrites both results.
						if (isClearDb && !isClearContent)
						{
							// Forge Cacheも削除
							string forgeCacheFolder = Path.Combine(zenrovexFolder, SubFolderForge);
							try
							{
								if (Directory.Exists(forgeCacheFolder))
									Directory.Delete(forgeCacheFolder, true);
							}
							catch (Exception ex)
							{
								Log.Write(ex.ToString());
								var ri = new ResultInfo(Result.IOError, ex.Message, ex);
								resClearDb = ri;
								resClearContent = ri;
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Logged, and then reported identically on both results.
					Log.Write(ex.ToString());
					var ri = new ResultInfo(Result.IOError, ex.Message, ex);
					resClearDb = ri;
					resClearContent = ri;
				}
				#endregion
			}

			#region テーブル
			/// <summary>
			/// Procoreのフォルダ情報
			/// </summary>
			public class FolderExt
			{
				/// <summary>
				/// フォルダが存在しないことをマークするなら true
				/// </summary>
				public bool mao { get; set; }

				/// <summary>
				/// キャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }
			}
			/// <summary>
			/// Procoreのファイル情報
			/// </summary>
			public class FileExt
			{
				/// <summary>
				/// ファイルが存在しないことをマークするなら true
				/// </summary>
				public bool mao { get; set; }

				/// <summary>
				/// キャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }

				/// <summary>
				/// ファイルが変更されたサーバ日時
				/// </summary>
				public DateTime synced_at { get; set; }

				/// <summary>
				/// ファイルが開かれたファイル日時
				/// </summary>
				public DateTime opened_at { get; set; }
			}
			/// <summary>
			/// This row class becomes a table through the SQLite attributes. Only the
			/// auto-increment id is a key, so company_id, project_id and folder_id are plain
			/// columns with no uniqueness set by these attributes.
			/// </summary>
			public class procoreFolderInfo
			{
				/// <summary>
				/// ID
				/// </summary>
				[PrimaryKey, AutoIncrement]
				public int id { get; set; }

				/// <summary>
				/// 会社ID
				/// </summary>
				public long company_id { get; set; }

				/// <summary>
				/// プロジェクトID
				/// </summary>
				public long project_id { get; set; }

				/// <summary>
				/// フォルダID
				/// </summary>
				public long folder_id { get; set; }

				/// <summary>
				/// JSONの内容
				/// </summary>
				public string body { get; set; }

				/// <summary>
				/// フォルダが存在しないことをマークするなら true
				/// </summary>
				public bool mao { get; set; }

				/// <summary>
				/// キャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }
			}
			/// <summary>
			/// Same layout as procoreFolderInfo, keyed by file_id, plus synced_at and opened_at for
			/// the server change time and the local open time.
			/// </summary>
			public class procoreFileInfo
			{
				/// <summary>
				/// ID
				/// </summary>
				[PrimaryKey, AutoIncrement]
				public int id { get; set; }

				/// <summary>
				/// 会社ID
				/// </summary>
				public long company_id { get; set; }

				/// <summary>
				/// プロジェクトID
				/// </summary>
				public long project_id { get; set; }

				/// <summary>
				/// ファイルID
				/// </summary>
				public long file_id { get; set; }

				/// <summary>
				/// JSONの内容
				/// </summary>
				public string body { get; set; }

				/// <summary>
				/// ファイルが存在しないことをマークするなら true
				/// </summary>
				public bool mao { get; set; }

				/// <summary>
				/// キャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }

				/// <summary>
				/// ファイルが変更されたサーバ日時
				/// </summary>
				public DateTime synced_at { get; set; }

				/// <summary>
				/// ファイルが開かれたファイル日時
				/// </summary>
				public DateTime opened_at { get; set; }
			}

			/// <summary>
			/// The string folder_id is the primary key, so the table holds at most one row per
			/// folder id.
			/// </summary>
			public class boxFolderInfo
			{
				/// <summary>
				/// フォルダID
				/// </summary>
				[PrimaryKey]
				public string folder_id { get; set; }

				/// <summary>
				/// JSONの内容
				/// </summary>
				public string body { get; set; }

				/// <summary>
				/// フォルダが存在しないことをマークするなら true
				/// </summary>
				public bool mao { get; set; }

				/// <summary>
				/// キャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }
				
			}

			/// <summary>
			/// Keyed by the string file_id, so there is at most one row per file. It adds the same
			/// synced_at and opened_at times as the other file tables.
			/// </summary>
			public class boxFileInfo
			{
				/// <summary>
				/// ファイルID
				/// </summary>
				[PrimaryKey]
				public string file_id { get; set; }

				/// <summary>
				/// JSONの内容
				/// </summary>
				public string body { get; set; }

				/// <summary>
				/// ファイルが存在しないことをマークするなら true
				/// </summary>
				public bool mao { get; set; }

				/// <summary>
				/// キャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }

				/// <summary>
				/// ファイルが変更されたサーバ日時
				/// </summary>
				public DateTime synced_at { get; set; }

				/// <summary>
				/// ファイルが開かれたファイル日時
				/// </summary>
				public DateTime opened_at { get; set; }
			}

			/// <summary>
			/// Box File Version
			/// https://developer.box.com/reference/get-files-id-versions/
			/// </summary>
			public class boxFileVersions
			{
				/// <summary>
				/// ファイルID
				/// </summary>
				[PrimaryKey]
				public string file_id { get; set; }

				/// <summary>
				/// JSONの内容
				/// </summary>
				public string body { get; set; }

				/// <summary>
				/// キャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }
			}

			#region Forge キャッシュ
			/// <summary>
			/// Rows are keyed by an auto-increment id, and hub_id and project_id are plain columns.
			/// </summary>
			public class forgeTopFolders
			{
				/// <summary>
				/// ハブキャッシュID
				/// </summary>
				[PrimaryKey, AutoIncrement]
				public int id { get; set; }

				/// <summary>
				/// ハブID
				/// </summary>
				public string hub_id { get; set; }

				/// <summary>
				/// プロジェクトID（AECはない）
				/// </summary>
				public string project_id { get; set; }

				/// <summary>
				/// JSONの内容
				/// </summary>
				public string body { get; set; }

				/// <summary>
				/// キャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }
			}

			/// <summary>
			/// Keyed by an auto-increment id. project_id and folder_id together name the folder,
			/// and mao marks a cached absence.
			/// </summary>
			public class forgeFolderInfo
			{
				/// <summary>
				/// ID
				/// </summary>
				[PrimaryKey, AutoIncrement]
				public int id { get; set; }

				/// <summary>
				/// プロジェクトID
				/// </summary>
				public string project_id { get; set; }

				/// <summary>
				/// フォルダID
				/// </summary>
				public string folder_id { get; set; }

				/// <summary>
				/// JSONの内容
				/// </summary>
				public string body { get; set; }

				/// <summary>
				/// フォルダが存在しないことをマークするなら true
				/// </summary>
				public bool mao { get; set; }

				/// <summary>
				/// キャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }
			}

			/// <summary>
			/// Holds a folder's contents body per project_id and folder_id, keyed by an
			/// auto-increment id.
			/// </summary>
			public class forgeFolderContents
			{
				/// <summary>
				/// フォルダキャッシュ（表示範囲指定つき）のID
				/// </summary>
				[PrimaryKey, AutoIncrement]
				public int id { get; set; }

				/// <summary>
				/// プロジェクトID
				/// </summary>
				public string project_id { get; set; }

				/// <summary>
				/// フォルダID
				/// </summary>
				public string folder_id { get; set; }

				/// <summary>
				/// JSONの内容
				/// </summary>
				public string body { get; set; }

				/// <summary>
				/// キャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }
			}

			/// <summary>
			/// Item row with the same timestamps as the file tables, plus thumbnail_opened_at,
			/// which is tracked apart from opened_at.
			/// </summary>
			public class forgeItemInfo
			{
				/// <summary>
				/// ID
				/// </summary>
				[PrimaryKey, AutoIncrement]
				public int id { get; set; }

				/// <summary>
				/// プロジェクトID
				/// </summary>
				public string project_id { get; set; }

				/// <summary>
				/// アイテムID
				/// </summary>
				public string item_id { get; set; }

				/// <summary>
				/// JSONの内容
				/// </summary>
				public string body { get; set; }

				/// <summary>
				/// アイテムが存在しないことをマークするなら true
				/// </summary>
				public bool mao { get; set; }

				/// <summary>
				/// アイテムキャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }

				/// <summary>
				/// ファイルが変更されたサーバ日時
				/// </summary>
				public DateTime synced_at { get; set; }

				/// <summary>
				/// ファイルが開かれた日時
				/// </summary>
				public DateTime opened_at { get; set; }

				/// <summary>
				/// サムネールが開かれた日時
				/// </summary>
				public DateTime thumbnail_opened_at { get; set; }
			}
			/// <summary>
			/// Holds an item's versions body per project_id and item_id, keyed by an auto-increment
			/// id.
			/// </summary>
			public class forgeItemVersions
			{
				/// <summary>
				/// バージョンキャッシュ（表示範囲指定つき）のID
				/// </summary>
				[PrimaryKey, AutoIncrement]
				public int id { get; set; }

				/// <summary>
				/// プロジェクトID
				/// </summary>
				public string project_id { get; set; }

				/// <summary>
				/// アイテムID
				/// </summary>
				public string item_id { get; set; }

				/// <summary>
				/// JSONの内容
				/// </summary>
				public string body { get; set; }

				/// <summary>
				/// バージョンアイテムキャッシュ更新時間
				/// </summary>
				public DateTime updated_at { get; set; }
			}

			/// <summary>
			/// ファイルに付けるべきファイル名を保存
			/// フォルダ階層をキャッシュに保存するとき、各ファイルにそれをつけて保存
			/// CDEsHttpHelper.forgeCashed_FileInfo（現在値）では保存していない
			/// </summary>
			public class forgeFileName
			{
				/// <summary>
				/// バージョンキャッシュ（表示範囲指定つき）のID
				/// </summary>
				[PrimaryKey, AutoIncrement]
				public int id { get; set; }

				/// <summary>
				/// プロジェクトID
				/// </summary>
				public string project_id { get; set; }

				/// <summary>
				/// アイテムID
				/// </summary>
				public string item_id { get; set; }

				/// <summary>
				/// 確定済みバージョンID
				/// </summary>
				public string version_id { get; set; }

				/// <summary>
				/// サムネールならば、true
				/// </summary>
				public bool thumbnail { get; set; }
			}
			#endregion
			#endregion
		}
		#endregion

		/// <summary>
		/// キャッシュ用データベースファイルが見つからないときに投げられる
		/// </summary>
		public class DBNotFoundException : Exception
		{
			/// <summary>
			/// Passes the message straight to Exception.
			/// </summary>
			public DBNotFoundException(string message) : base(message)
			{

			}
		}

		/// <summary>
		/// Holds two string lists and has no logic of its own.
		/// </summary>
		public class DiffInfo
		{
			public List<string> localCopyVims;
			public List<string> projectVims;
		}

		/// <summary>
		/// vimed/linked(LinkLocation) または、
		/// 元データ(ItemLocation) の書き込み/読み込みを行うためのラップ。
		/// </summary>
		/// <remarks>
		/// 通常は、linkLoc = currentCad.link で vimedデータと同じリンクデータになっているが、
		/// 「IsReferenceMode」に設定すると、元データに書き換えられる。
		/// 「IsReferenceMode」は、参照Callerを停止すると false に戻る
		/// </remarks>
		protected class DB
		{
			/// <summary>
			/// 読み込みlinkループから vim_id を探し出す。
			/// vim_id がない場合、root.vimed_id を仮に入れて戻る（すべての要素が mountTree にあつまる。ただし、vimed_id の付け直しは発生しない）
			/// </summary>
			private vim.LinkLocation _linkLoc;
			/// <summary>
			/// A read before any assignment creates a LinkLocation whose root has a fresh GUID as
			/// vimed_id. That object is kept, so later reads return the same one and never null.
			/// </summary>
			public vim.LinkLocation linkLoc
			{
				get
				{
					if (_linkLoc == null)
					{
						_linkLoc = new vim.LinkLocation() { root = new vim.VimedTreeNode() { vimed_id = Guid.NewGuid().ToString() } };
					}
					return _linkLoc;
				}
				set
				{
					_linkLoc = value;
				}
			}

			/// <summary>
			/// Created empty on first read. SetReferenceMode appends the current cad's property
			/// locations to it.
			/// </summary>
			public vim.VimedsLocation propsLocs
			{
				get
				{
					if (_propsLocs == null)
					{
						_propsLocs = new vim.VimedsLocation() { list = new List<vim.ItemLocation>() };
					}
					return _propsLocs;
				}
			}

			#region vcad
			private vim.VimedsLocation _propsLocs;
			/// <summary>
			/// Set by InsertDoc or by the CurrentDocumentId setter, and stamped on new
			/// DocumentContent rows.
			/// </summary>
			private int documentId;
			/// <summary>
			/// Found by the CurrentDocumentId setter. While it is null, most lookups here return
			/// null.
			/// </summary>
			private Cad currentCad;

			/// <summary>
			/// 每回 BeginTransaction でないと正しく動かない SQLiteConnection
			/// </summary>
			private SQLite.SQLiteConnection sqliteConnection
			{
				// Reads the project's connection on every access, so a replaced connection is
				// picked up without any reset.
				get
				{
					return prj.sqliteConnection;
				}
			}

			private Project prj;

			// このDocumentの最下流のrev(revTop)
			private int projectRevId
			{
				// Reads the project's current revision on every access, so rows inserted later
				// carry whatever revision is current at that moment.
				get
				{
					return prj.currentProjectRev.id;
				}
			}
			/// <summary>
			/// Depth-first pre-order search with three match rules. Without merge_data, both
			/// source_id and transform must match. With a nonzero unique_id, only unique_id is
			/// compared. Otherwise the node's pre-order position is compared. traverse_index is
			/// passed by ref so counting continues across siblings. Example: root is 0, its first
			/// child 1, that child's child 2, and root's second child 3, so traverse_index 3
			/// returns the second child.
			/// </summary>
			private vim.VimedTreeNode findVimedTreeNodeTr(vim.VimedTreeNode node, string sceneId, vim.Transform_d trans, vim.CadModelMergeData merge_data, ref int traverse_index)
			{
				if (merge_data == null)
				{
					if (node.source_id == sceneId && Transform_d.transformsEqual(node.transform, trans))
						return node;
				}
				else
				{
					if (merge_data.unique_id != 0)
					{
						if (merge_data.unique_id == node.unique_id)
							return node;
					}
					else if (merge_data.traverse_index == traverse_index)
						return node;
				}
				traverse_index++;
				if (node.childs != null)
				{
					foreach (var child in node.childs)
					{
						var rc = findVimedTreeNodeTr(child, sceneId, trans, merge_data, ref traverse_index);
						if (rc != null)
							return rc;
					}
				}

				return null;
			}
			/// <summary>
			/// Matches on source_id alone and returns the first hit in pre-order.
			/// </summary>
			private vim.VimedTreeNode findVimedTreeNode(vim.VimedTreeNode node, string sceneId)
			{
				// root は sceneId を持たないことがある
				if (node.source_id == sceneId)
					return node;

				if (node.childs != null)
				{
					foreach (var child in node.childs)
					{
						var rc = findVimedTreeNode(child, sceneId);
						if (rc != null)
							return rc;
					}
				}

				return null;
			}

			/// <summary>
			/// Number of property locations in propsLocs after SetReferenceMode has appended to it.
			/// </summary>
			public int MasterScenesCount { get; private set; }

			/// <summary>
			/// 元ファイルを編集するように切り替える。taskProc 関数から抜けたとき、元に戻る
			/// </summary>
			internal vim.VimedTreeNode SetReferenceMode()
			{
				// Without a current cad or link, no mode is switched.
				if (currentCad == null || currentCad.link == null)
					return null;

				// linkLoc now is the cad's own link object, so IsUpdateContent becomes true and
				// InsertDocContent overwrites existing rows.
				linkLoc = currentCad.link;
				// Appends each property location of the cad in index order.
				for (int i = 0; i < currentCad.property.Pathes(); i++)
				{
					propsLocs.list.Add(currentCad.property.GetLocation(i));
				}
				MasterScenesCount = propsLocs.list.Count;

				return currentCad.link.root;
			}

			public bool IsUsePrevLinks { get; private set; }

			/// <summary>
			/// リンク編集時に、すでに存在するリンクを編集する（リンク番号が変わらないように）
			/// </summary>
			internal vim.VimedTreeNode UsePrevLinks()
			{
				// Same precondition as SetReferenceMode. Unlike it, this does not copy property
				// locations.
				if (currentCad == null || currentCad.link == null)
					return null;

				IsUsePrevLinks = true;
				linkLoc = currentCad.link;

				return currentCad.link.root;
			}

			/// <summary>
			/// A reference comparison between linkLoc and currentCad.link. It needs currentCad to
			/// be set, because reading link on null throws.
			/// </summary>
			public bool IsUpdateContent { get { return linkLoc == currentCad.link; } }

			// sceneId/merge_id に対応する Node を見つける
			// merge_id がある場合
			// ① node.unique_id == merge_id
			// ② ①がない場合、rvtSearcher.GetLocationFromMergeTable
			// 以上を諦めたら、一番最初にこちらへ飛んでくる
			internal vim.VimedTreeNode findVimedTreeNode(string sceneId, vim.Transform_d tr, vim.CadModelMergeData merge_data)
			{
				if (currentCad == null || currentCad.link == null)
					return null;

				// The root counts as position 0 for the positional match in findVimedTreeNodeTr.
				int traverse_index = 0;
				var rc = findVimedTreeNodeTr(currentCad.link.root, sceneId, tr, merge_data, ref traverse_index);

				return rc;
			}

			// sceneId に対応するItemLocation.file_name
			public string FindDBPath(string sceneId)
			{
				// Returns null when there is no cad, no link, no property or no property paths.
				if (currentCad == null || currentCad.link == null
					|| currentCad.property == null || currentCad.property.Pathes() == 0)
					return null;

				var node = findVimedTreeNode(currentCad.link.root, sceneId);
				if (node == null)
					return null;

				// The node's index selects the property location. A missing location yields null.
				var loc = currentCad.property.GetLocation(node.index);
				return loc == null ? null : loc.file_name;
			}

			public int CurrentDocumentId
			{
				get
				{
					return documentId;
				}
				set
				{
					// The id is looked up among the cads returned for a null revision. When none
					// matches, currentCad becomes null, and the id is still stored below.
					var cads = prj.Prj4_GetCads(null as ProjectRev);
					currentCad = cads == null ? null : cads.Find(c => c.id == value);
					Log.Write("setting CurrentDocumentId : {0} cads, cad with id='{1}' {2} found", cads == null ? 0 : cads.Count, value, currentCad == null ? "not" : "");
					if (currentCad != null)
					{
						Log.Write("currentCad.link = {0}", currentCad.link == null ? "null" : currentCad.link.root == null ? "null root" : currentCad.link.root.source_id);
						// Reading linkLoc creates the default one if needed, so base points are
						// never lost for lack of a link.
						linkLoc.base_points = currentCad.BasePoints;
					}
					documentId = value;
				}
			}

			/// <summary>
			/// Document（vimedファイル）と紐づけると、SetReferenceMode, UsePrevLinks が使えるようになる
			/// </summary>
			/// <param name="proj"></param>
			public DB(Project proj)
			{
				// Only the project is stored. A document is attached later through
				// CurrentDocumentId or InsertDoc.
				prj = proj;
			}

			public void InsertDoc()
			{
				Log.Write("InsertDoc");
				// Both uuids are new GUIDs in "N" format, 32 hex digits without hyphens, and the
				// row is stamped with the current revision.
				var doc = new ralveto.db.Document() { uuid = Guid.NewGuid().ToString("N"), external_uuid = Guid.NewGuid().ToString("N"), type = DocumentType.cad, created_project_revision_id = projectRevId };
				sqliteConnection.Insert(doc);
				// The id is read from the inserted object, so later InsertDocContent rows point at
				// this new document.
				documentId = doc.id;
			}

			/// <summary>
			/// Picks the stored content id from the cad's link or property response according to
			/// type, and throws for any other type. Only location is overwritten, so the row keeps
			/// its uuid and revision.
			/// </summary>
			private void UpdateContent(DocumentContentType type, byte[] loc)
			{
				Log.Write("UpdateContent : " + type);
				int content_id;
				if (type == DocumentContentType.link)
					content_id = currentCad.link_responce.content_id;
				else if (type == DocumentContentType.property)
					content_id = currentCad.property_responce.content_id;
				else
					throw new System.ArgumentException("unexpectd type: " + type);
				var content = sqliteConnection.Get<ralveto.db.DocumentContent>(content_id);
				content.location = loc;
				sqliteConnection.Update(content);
			}

			/// <summary>
			/// In update mode the existing content row is rewritten. Otherwise a new row is tied to
			/// documentId and the current revision.
			/// </summary>
			public void InsertDocContent(DocumentContentType type, byte[] loc)
			{
				if (IsUpdateContent)
					UpdateContent(type, loc);
				else
					sqliteConnection.Insert(new ralveto.db.DocumentContent()
					{
						uuid = Guid.NewGuid().ToString("N"),
						document_id = documentId,
						type = type,
						location = loc,
						project_revision_id = projectRevId
					});
			}
			#endregion
		}

		#region コンテナ用 List, Enumerator class

		/// <summary>
		/// ファイルを.zipだと思って１項目ずつ列挙していくためのEnumerator
		/// </summary>
		/// <see cref="IEnumerator"/>
		private class ZipEnumerator : IEnumerator<ProjectEntry>
		{
			/// <summary>
			/// Wraps the enumerator of zf.zipManager. Moving, resetting and disposing are all
			/// passed through to it.
			/// </summary>
			private IEnumerator<ZipEntry> zipEnumerator;

			public ZipEnumerator(ZipStorage zf)
			{
				zipEnumerator = zf.zipManager.GetEnumerator();
			}

			public bool MoveNext()
			{
				return zipEnumerator.MoveNext();
			}

			public void Reset()
			{
				zipEnumerator.Reset();
			}

			/// <summary>
			/// Builds a new ProjectEntry on every read, copying name, CRC and time. Every entry is
			/// marked as a file, and a null current entry gives null.
			/// </summary>
			public ProjectEntry Current
			{
				get
				{
					ZipEntry c = zipEnumerator.Current;
					if (c == null) return null;
					else
						return new ProjectEntry() { Name = c.Name, Crc = c.Crc, DateTime = c.DateTime, IsFile = true };
				}
			}

			/// <summary>
			/// Disposes the wrapped zip enumerator.
			/// </summary>
			void IDisposable.Dispose()
			{
				zipEnumerator.Dispose();
			}

			object IEnumerator.Current
			{
				get { return Current; }
			}
		}
		#endregion

		#region "内部データ"
		/// <summary>
		/// Attaches a ":memory:" database to the project's connection and builds revision-filtered
		/// tables in it. The rev* fields record which revision each table was built for, and the
		/// update-row hook resets them when the base tables change, so the next call rebuilds.
		/// </summary>
		private class MemDB
		{
			private Project project;
			private SQLite.SQLiteConnection dbc;
			/// <summary>
			/// Chooses the schema alias, so two instances can attach to the same connection under
			/// different names.
			/// </summary>
			private bool second;
			string db_name
			{
				get { return second ? "memDB2" : "memDB"; }
			}
			/// <summary>
			/// While true, row changes no longer mark the tables stale.
			/// </summary>
			public bool IsIgnoreChanges { get; set; }

			/// <summary>
			/// Null-terminated UTF-8 table names, compared with the native table-name pointer in
			/// onUpdateRow.
			/// </summary>
			byte[] pContent;
			byte[] pDocumentContent;
			byte[] pDocumentPartContent;
			/// <summary>
			/// Revision each table was built for. Null means the table must be rebuilt.
			/// </summary>
			ralveto.db.ProjectRev revViewContent = null;
			ralveto.db.ProjectRev revViewDocumentContent = null;
			ralveto.db.ProjectRev revViewDocumentPartContent = null;

			/// <summary>
			/// Forces a rebuild on the next Make call.
			/// </summary>
			public void InvalidAll()
			{
				revViewContent = null;
				revViewDocumentContent = null;
				revViewDocumentPartContent = null;
			}
			/// <summary>
			/// メモリDBの作成
			/// </summary>
			/// <returns></returns>
			public bool checkInit()
			{
				// Returns false for a disposed project, so callers treat the tables as invalid.
				if (project.IsDisposed) return false;

				// Reattaches only when the project's connection object has changed since the last
				// attach.
				if (dbc != project.sqliteConnection)
				{
					if (dbc != null)
					{
						// Unhooks the old connection so its row changes stop clearing this cache.
						dbc.RemoveUpdateRowHandler(onUpdateRow);
						dbc = null;
					}
					if (project.sqliteConnection != null)
					{
						// Locking the connection keeps the check and the attach together. The
						// attach is skipped while a transaction is open, and returning false lets
						// the caller retry later.
						lock (project.sqliteConnection)
						{
							if (project.sqliteConnection.IsInTransaction)
								return false;

							try
							{
								// メモリに一時テーブルを作ってIdを絞る(叩く回数が減って速い)
								string sql = string.Format("ATTACH DATABASE ':memory:' AS {0}", db_name);
								project.sqliteConnection.Execute(sql);
								dbc = project.sqliteConnection;
								// The hook is added only after a successful attach.
								dbc.AddUpdateRowHandler(onUpdateRow);
							}
							catch (System.Exception ex)
							{
								Log.Write("{0}", ex.ToString());
								// dbc stays null, so the next call tries to attach again.
								return false;
							}
						}
					}
				}
				return true;
			}

			public void MakeViewDocumentContent(ralveto.db.ProjectRev projectRev)
			{
				if (!checkInit())
				{
					revViewDocumentContent = null;
					return;
				}
				// A table already built for the same number and branch_type is reused.
				if (isEquals(revViewDocumentContent, projectRev)) return;

				// 今回取得したいリビジョン以前のトップリビジョンを取得するview
				using (new Utils.LogStopwatch(string.Format("{0}.MakeViewDocumentContent", db_name), null))
				{
					var rs = project.try_transaction_commit((_dbc) =>
					{
						// ViewDC ビューのドロップ
						string sql = string.Format("DROP TABLE IF EXISTS {0}.ViewDC", db_name);
						dbc.Execute(sql);

						// id_id インデックスがあれば削除
						sql = string.Format("DROP INDEX IF EXISTS {0}.ViewDCid_id", db_name);
						dbc.Execute(sql);

						// The maxres subquery finds, for each document and content type, the
						// highest number+branch_type among revisions with branch_type at most
						// query_branch_type(projectRev), or with id equal to projectRev.id, and
						// with number at most projectRev.number. The outer query keeps the content
						// rows at that maximum. Example: contents at ranks 3 and 7 with
						// projectRev.number 6 leave only the rank-3 row.
						sql = string.Format("CREATE TABLE {0}.ViewDC "
							+ "AS SELECT (pr.number+pr.branch_type) as number, dc.type as type, dc.project_revision_id as r_id, "
							+ "dc.id as dc_id, d.id as d_id, d.type as d_type "
							+ "FROM DocumentContent dc, "
							+ "(SELECT max(Tpr.number+Tpr.branch_type) as number, Tdc.document_id as dc_document_id, Tdc.type as dc_type "
							+ "FROM DocumentContent Tdc INNER JOIN Document Td "
							+ "ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr "
							+ "ON Tdc.project_revision_id == Tpr.id "
							+ "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? GROUP BY Tdc.document_id, Tdc.type) maxres "
							+ "INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr "
							+ "ON dc.project_revision_id == pr.id WHERE "
							+ "(pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND (pr.number+pr.branch_type) = maxres.number "
							+ "AND dc.document_id = maxres.dc_document_id AND dc.type = maxres.dc_type", db_name);

						// Six placeholders are bound in order, with the same three values used for
						// the subquery and then the outer query.
						dbc.Execute(sql, project.query_branch_type(projectRev), projectRev.id, projectRev.number, project.query_branch_type(projectRev), projectRev.id, projectRev.number);

						// Indexed on d_id for lookups by document.
						sql = string.Format("CREATE INDEX {0}.ViewDCid_id ON ViewDC(d_id)", db_name);
						dbc.Execute(sql);

						// Prj4_AllContent's names for these rows: each content with its revision, and the revision's rank.
						sql = string.Format("CREATE VIEW IF NOT EXISTS {0}.MaxViewDC AS SELECT r_id as id, dc_id FROM ViewDC", db_name);
						dbc.Execute(sql);
						// IF NOT EXISTS makes repeated builds harmless. The TEMP view belongs to
						// the temp schema of this connection.
						dbc.Execute("CREATE TEMP VIEW IF NOT EXISTS MaxViewDocumentContentResponceUetails AS SELECT id, number, branch_type FROM ProjectRev");

						// Only number and branch_type are stored, which is all isEquals compares.
						// If the lambda throws before this line, the table stays marked stale.
						revViewDocumentContent = new ralveto.db.ProjectRev() { number = projectRev.number, branch_type = projectRev.branch_type };
						return ResultInfo.Ok;
					});
				}
			}

			public void MakeViewDocumentPartContent(ralveto.db.ProjectRev projectRev)
			{
				if (!checkInit())
				{
					revViewDocumentPartContent = null;
					return;
				}
				else if (isEquals(revViewDocumentPartContent, projectRev))
					return;

				// 今回取得したいリビジョン以前のトップリビジョンを取得するview
				using (new Utils.LogStopwatch(string.Format("{0}.MakeViewDocumentPartContent", db_name), null))
				{
					var rs = project.try_transaction_commit((_dbc) =>
					{
						// ViewDPC ビューのドロップ
						string sql = string.Format("DROP TABLE IF EXISTS {0}.ViewDPC", db_name);
						dbc.Execute(sql);

						// idp_id インデックスがあれば削除
						sql = string.Format("DROP INDEX IF EXISTS {0}.ViewDPCidp_id", db_name);
						dbc.Execute(sql);

						// ViewDPC作成
						sql = string.Format("CREATE TABLE {0}.ViewDPC "
							+ "AS SELECT (pr.number+pr.branch_type) as number, dpc.document_part_id as dp_id, "
							+ "dpc.type as type, dpc.project_revision_id as r_id, dpc.id as dpc_id, d.id as d_id "
							+ "FROM DocumentPartContent dpc, "
							+ "(SELECT max(Tpr.number+Tpr.branch_type) as number, Tdpc.document_part_id as dpc_document_part_id, Tdpc.type as dpc_type "
							+ "FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN Document Td "
							+ "ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id "
							+ "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? GROUP BY Tdpc.document_part_id, Tdpc.type) maxres "
							+ "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id "
							+ "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
							+ "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND (pr.number+pr.branch_type) = maxres.number "
							+ "AND dpc.document_part_id = maxres.dpc_document_part_id AND dpc.type = maxres.dpc_type", db_name);

						// Same filter as ViewDC, grouped per document part and type. The join
						// through DocumentPart also provides d_id.
						dbc.Execute(sql, project.query_branch_type(projectRev), projectRev.id, projectRev.number, project.query_branch_type(projectRev), projectRev.id, projectRev.number);

						// ViewDPC.dp_idにインデックスを作成
						sql = string.Format("CREATE INDEX {0}.ViewDPCidp_id ON ViewDPC(dp_id)", db_name);
						dbc.Execute(sql);
						// Created once per attached database, and selects revision id and content
						// id from ViewDPC.
						sql = string.Format("CREATE VIEW IF NOT EXISTS {0}.MaxViewDPC AS SELECT r_id as id, dpc_id FROM ViewDPC", db_name);
						dbc.Execute(sql);
						dbc.Execute("CREATE TEMP VIEW IF NOT EXISTS MaxViewDocumentPartContentResponceUetails2 AS SELECT id, number, branch_type FROM ProjectRev");

						// Marks ViewDPC as built for this revision's number and branch_type.
						revViewDocumentPartContent = new ralveto.db.ProjectRev() { number = projectRev.number, branch_type = projectRev.branch_type };

						return ResultInfo.Ok;
					});
				}
			}

			/// <summary>
			/// True only when the stored revision matches both number and branch_type.
			/// </summary>
			public bool IsValidViewContent(ralveto.db.ProjectRev projectRev)
			{
				return isEquals(revViewContent, projectRev);
			}
			public bool IsValidViewDocumentContent(ralveto.db.ProjectRev projectRev)
			{
				return isEquals(revViewDocumentContent, projectRev);
			}
			public bool IsValidViewDocumentPartContent(ralveto.db.ProjectRev projectRev)
			{
				return isEquals(revViewDocumentPartContent, projectRev);
			}
			/// <summary>
			/// A null stored revision means stale. check is read without a null test.
			/// </summary>
			bool isEquals(ralveto.db.ProjectRev cur, ralveto.db.ProjectRev check)
			{
				if (cur == null)
					return false;
				return cur.number == check.number && cur.branch_type == check.branch_type;
			}
			/// <summary>
			/// Compares bytes up to the managed array's null terminator and returns false at the
			/// first difference. The array is pinned with fixed so it cannot move while its pointer
			/// is read.
			/// </summary>
			unsafe bool isEquals(byte[] pstr, IntPtr pnative)
			{
				fixed (byte* pstr2 = pstr)
				{
					byte* pstr3 = pstr2;
					byte* ptr = (byte*)(void*)pnative;
					while (*pstr3 != 0)
					{
						if (*pstr3++ != *ptr++)
							return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Row-change callback with the operation, database name, table name and row id. Only
			/// the table name is checked, so a change to a matching table in any attached database
			/// clears that table's cached revision.
			/// </summary>
			void onUpdateRow(int op, IntPtr pbase_name, IntPtr ptable_name, long rowid)
			{
				if (IsIgnoreChanges)
					return;

				if (ptable_name != IntPtr.Zero)
				{
					if (isEquals(pContent, ptable_name))
					{
						revViewContent = null;
					}
					else if (isEquals(pDocumentContent, ptable_name))
					{
						revViewDocumentContent = null;
					}
					else if (isEquals(pDocumentPartContent, ptable_name))
					{
						revViewDocumentPartContent = null;
					}
				}
			}

			/// <summary>
			/// The table names are encoded once here, so the hook does no allocation per changed
			/// row.
			/// </summary>
			public MemDB(Project project, bool second)
			{
				this.project = project;
				this.second = second;
				pContent = SQLiteConnectionExtensions.GetNullTerminatedUtf8("Content");
				pDocumentContent = SQLiteConnectionExtensions.GetNullTerminatedUtf8("DocumentContent");
				pDocumentPartContent = SQLiteConnectionExtensions.GetNullTerminatedUtf8("DocumentPartContent");
			}
		}
		#endregion

		#region エクスポートしてないクラス

		[global::System.Serializable]
		public partial class MiscFileItem
		{
			/// <summary>
			/// ビュー・シート・トラック（・絵）・動画 の判定をするなら、
			/// guid と Id どちらを使っても良いです。
			/// </summary>
			public string guid;
			public string title;
			public string previewImageLink;
			public string fullImageLink;
			public string soundLink;
			public int durationMS;
			public string firstFrame;

			/// <summary>
			/// ビューのデータ
			/// </summary>
			[Hidden]
			public FileType type;
			[Hidden]
			public SViewPoint viewpoint;

			/// <summary>
			/// 一応、日時データを持つ
			/// </summary>
			[Hidden]
			public DateTime dateCreated
			{
				get;
				private set;
			}

			/// <summary>
			/// sound データがある
			/// </summary>
			[Hidden]
			public bool hasSound
			{
				get
				{
					// True when soundLink is neither null nor empty.
					return !string.IsNullOrEmpty(soundLink);
				}
			}

			/// <summary>
			/// このオブジェクトを、ビルド時にビルドされた絵・動画か、
			/// フィールド調査で保存したビューのサムネールか、を識別するのに使うキー。
			/// </summary>
			[Hidden]
			public string Key
			{
				// Views are identified by guid and every other type by title.
				get
				{
					return type == FileType.Views ? guid : title;
				}
			}

			#region CloudDrive
			/// <summary>
			/// 契約しているCloudDriveのAPIのアイテム
			/// </summary>
			public int id = -1;

			/// <summary>
			/// An absolute URI with a scheme other than file counts as cloud at once. Otherwise,
			/// after both paths use the platform separator, the link counts as cloud when it starts
			/// with the local storage path. Example on Windows: "C:/store/a.png" under "C:\store"
			/// matches.
			/// </summary>
			public static bool IsCloudPreviewLink(string previewImageLink, Project project, Project.FileType type)
			{
				if (string.IsNullOrEmpty(previewImageLink))
					return false;
				Uri uri;
				if (Uri.TryCreate(previewImageLink, UriKind.Absolute, out uri))
				{
					// ネットワークを利用したプレビュー
					if (uri.Scheme != Uri.UriSchemeFile)
						return true;
				}

				// ローカルプレビュー
				var localstroagepath = project.Params.GetLocalStoragePath();
				if (!string.IsNullOrEmpty(localstroagepath))
				{
					localstroagepath = localstroagepath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
					var previewPath = previewImageLink.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
					if (previewPath.StartsWith(localstroagepath))
						return true;
				}
				return false;
			}

			/// <summary>
			/// CloudDrive からのアイテムか
			/// </summary>
			/// <param name="project"></param>
			/// <returns></returns>
			public bool IsCloudItem(Project project)
			{
				// Screenshots and views count as cloud items when they have an id of 0 or more.
				// Tracks and sheets count when the preview is in the cloud or the project's misc
				// files still list the guid. Other types never count.
				if (type == FileType.Screenshot || type == FileType.Views)
					return id >= 0;
				else if (type == FileType.Track || type == FileType.Sheets)
				{
					// プレビューがネットワーク上にあるので、clouditem
					if (IsCloudPreviewLink(previewImageLink, project, type))
						return true;
					// ローカルにあっても、APIのアイテムまで消えているなら、その状態を尊重するべき
					return project.ContainsInMiscFiles(type, guid);
				}
				else
					return false;
			}
			#endregion
			/// <summary>
			/// The creation time is set here and can only be changed from inside the class.
			/// </summary>
			public MiscFileItem() { dateCreated = DateTime.Now; }
			public MiscFileItem(SMiscFileItem sm)
			{
				guid = sm.Id;
				title = sm.Title;
				// The serialized type value is mapped through getFileType and not copied directly.
				type = getFileType(sm.type);
				id = sm.belbevik_id;
				previewImageLink = sm.previewImageLink;
				fullImageLink = sm.fullImageLink;
				soundLink = sm.soundLink;
				dateCreated = sm.created;
				durationMS = sm.durationSec;
				firstFrame = sm.firstFrame;
				viewpoint = sm.viewpoint;
			}

			/// <summary>
			/// Strict comparison: with eps 0.0001, 1.0 and 1.00005 are equal, while 1.0 and 1.0002
			/// are not.
			/// </summary>
			private static bool floatEq(float a, float b, float eps = 0.0001f)
			{
				return Math.Abs(a - b) < eps;
			}
			private static bool vec3Equals(Vector3 a, Vector3 b, float eps = 0.0001f)
			{
				return floatEq(a.x, b.x, eps) && floatEq(a.y, b.y, eps) && floatEq(a.z, b.z, eps);
			}
			/// <summary>
			/// Position allows a difference of 0.01, while direction, fov and scale allow 0.0001.
			/// Camera type must match exactly.
			/// </summary>
			private static bool cam3Equals(CameraTransform a, CameraTransform b)
			{
				return vec3Equals(a.position, b.position, 0.01f)
					&& vec3Equals(a.forward, b.forward)
					&& vec3Equals(a.up, b.up)
					&& floatEq(a.fov, b.fov)
					&& floatEq(a.viewToWorldScale, b.viewToWorldScale)
					&& a.type == b.type;
			}
			/// <summary>
			/// Null and empty lists count as equal. Otherwise the counts must match and items are
			/// compared in order, recursing through childs.
			/// </summary>
			private static bool listVisGroupEquals(List<VisGroup> a, List<VisGroup> b)
			{
				if (a == b)
					return true;
				var aNullOrEmpty = a == null || a.Count == 0;
				var bNullOrEmpty = b == null || b.Count == 0;
				if (aNullOrEmpty && bNullOrEmpty)
					return true;
				else if (a == null || b == null)
					return false;
				else if (a.Count != b.Count)
					return false;
				else
				{
					for (int i = 0; i < a.Count; i++)
					{
						if (!visGroupEquals(a[i], b[i]))
							return false;
					}
					return true;
				}
			}
			/// <summary>
			/// Equal when the references are the same or when name, flags, type and child lists all
			/// match.
			/// </summary>
			private static bool visGroupEquals(VisGroup a, VisGroup b)
			{
				if (a == b)
					return true;
				else if (a == null || b == null)
					return false;
				else
					return string.Equals(a.name, b.name) && a.flags == b.flags && listVisGroupEquals(a.childs, b.childs) && a.type == b.type;
			}
			/// <summary>
			/// Equal when a == b holds or when dist and normal match within 0.0001.
			/// </summary>
			private static bool planesEquals(SPlane a, SPlane b)
			{
				if (a == b)
					return true;
				else if (a == null || b == null)
					return false;
				else
					return floatEq(a.dist, b.dist) && vec3Equals(a.normal, b.normal);
			}
		}
		#endregion
	}
}
