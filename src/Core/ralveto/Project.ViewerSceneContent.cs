/*
 * Maps a scene's list of stored items onto local file paths and reads property data out of those
 * files as read-only SQLite databases. ViewerSceneContent keeps an ItemsLocation deserialized in
 * the responce setter, resolves each index to a path under a sub-folder, and writes a changed list
 * back to the Content table in a transaction; ViewerScenePropsContent uses the same logic with no
 * sub-folder. ViewerSceneProps treats the items as pairs per scene, a props database at 2×n and a
 * user-property database at 2×n+1, with an odd final item as the viewer database, and caches the
 * connections it opens. A property lookup merges an object's values with those of its ancestors,
 * then applies user overrides and source-file data, while a shared token lets a newer request
 * cancel an older one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization.Formatters.Binary;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using ralveto.db;
using vim;
using amazon;
using amazon.lib;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace ralveto
{
	public partial class Project : IEnumerable<ProjectEntry>, IDisposable
	{
		public class ViewerSceneContent : Content
		{
			/// <summary>
			/// Item list deserialized from responce; while it is null Pathes() reports 0 and every
			/// index lookup fails.
			/// </summary>
			ItemsLocation location;

			/// <summary>
			/// Bounds-checks against Pathes(): with 3 items, indexes 0..2 return the stored entry
			/// while 3 or -1 logs and returns null.
			/// </summary>
			private ItemLocation getPart(int indx)
			{
				int l = Pathes();
				if (0 > indx || indx >= l)
				{
					Log.Write("ViewerSceneContent.getPart : indx {0} not in range [0,{1}]", indx, l);
					return null;
				}
				return location.items[indx];
			}

			/// <summary>
			/// Folder put in front of each item's file name before base.localPath;
			/// ViewerScenePropsContent overrides it with an empty string so its files resolve
			/// without it.
			/// </summary>
			protected virtual string sub_folder
			{
				get { return ".scene/viewer"; }
			}

			public override int Pathes()
			{
				return location != null ? location.items.Count : 0;
			}

			protected override string localPath(string path, string branchFolder = null)
			{
				// A null path stays null, so an out-of-range index flows through the ByIndex chain
				// as null instead of throwing here.
				if (path == null)
					return null;

				// For example "props.db" becomes ".scene/viewer/props.db" here; an empty
				// sub_folder skips Path.Combine entirely.
				if (String.IsNullOrEmpty(sub_folder))
					return base.localPath(path, branchFolder);
				else
					return base.localPath(System.IO.Path.Combine(sub_folder, path), branchFolder);
			}

			public override string LocalPathByIndex(int indx, string branchFolder = null)
			{
				ItemLocation p = getPart(indx);
				if (p == null) return null;
				return localPath(p.file_name, branchFolder);
			}

			/// <summary>
			/// FullLocalPathByIndex, IsLocalExistByIndex and GetStreamByIndex all chain through
			/// LocalPathByIndex, so a bad index reaches fullLocalPath, isLocalExist or getStream as
			/// null.
			/// </summary>
			public override string FullLocalPathByIndex(int indx, string branchFolder = null)
			{
				return fullLocalPath(LocalPathByIndex(indx, branchFolder));
			}

			public override bool IsLocalExistByIndex(int indx, string branchFolder = null)
			{
				return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
			}

			public override Stream GetStreamByIndex(int indx, string branchFolder = null)
			{
				return getStream(FullLocalPathByIndex(indx, branchFolder));
			}

			/// <summary>
			/// The cloud path is the same relative path as the local one, sub_folder included,
			/// built without any branch folder.
			/// </summary>
			public override string CloudPathByIndex(int indx)
			{
				return LocalPathByIndex(indx);
			}

			public override ItemLocation GetLocation(int indx)
			{
				return getPart(indx);
			}

			/// <summary>
			/// An index counts as empty when it is out of range or its item has no file name.
			/// </summary>
			public override bool IsEmpty(int indx)
			{
				ItemLocation p = GetLocation(indx);
				if (p == null)
					return true;
				return string.IsNullOrEmpty(p.file_name);
			}

			/// <summary>
			/// Replaces the item in memory, then persists the whole list: reading responce
			/// re-serializes location, and that blob is written to the Content row with this
			/// content_id. An out-of-range index returns false without touching the database;
			/// otherwise the result is whether the transaction succeeded, and the in-memory
			/// replacement is kept either way.
			/// </summary>
			public override bool UpdateLocation(int indx, ItemLocation location)
			{
				int l = Pathes();
				if (0 > indx || indx >= l)
					return false;
				this.location.items[indx] = location;

				bool did = project.try_transaction_commit((SQLiteConnection dbc) =>
				{
					Responce res = responce;
					// First() expects the Content row for content_id to exist.
					ralveto.db.Content cont = dbc.Table<ralveto.db.Content>().Where(row => row.id == content_id).First();
					cont.location = res.location;
					dbc.Update(cont);

					return ResultInfo.Ok;
				}).IsOk;
				return did;
			}

			/// <summary>
			/// Null bytes compare the current location against null; bytes that fail to deserialize
			/// are logged and reported as not equal.
			/// </summary>
			public override bool IsLocalEquals(byte[] otherLocation)
			{
				ItemsLocation loc = null;
				if (otherLocation != null)
				{
					try
					{
						loc = ItemsLocation.Deserialize(otherLocation);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						return false;
					}
				}
				return ItemsLocation.IsLocalEquals(location, loc);
			}

			/// <summary>
			/// The getter serializes the current location into the base response on every read; the
			/// setter deserializes value.location only when present, so a response without a
			/// location keeps the previous list.
			/// </summary>
			public override Responce responce
			{
				get
				{
					Responce res = base.responce;
					if (location != null)
						res.location = ItemsLocation.SerializeToBytes(location);
					return res;
				}
				set
				{
					base.responce = value;
					if (value.location != null)
						location = ItemsLocation.Deserialize(value.location);
				}
			}

			/// <summary>
			/// Chains to the project-only constructor first, then assigns through the responce
			/// property so that location gets deserialized.
			/// </summary>
			public ViewerSceneContent(Project project, Responce responce) : this(project)
			{
				this.responce = responce;
			}
			public ViewerSceneContent(Project project) : base(project) { }
		}


		/// <summary>
		/// Same storage and index logic as ViewerSceneContent, but file names resolve without the
		/// ".scene/viewer" folder.
		/// </summary>
		public class ViewerScenePropsContent : ViewerSceneContent
		{
			protected override string sub_folder
			{
				get { return String.Empty; }
			}

			public ViewerScenePropsContent(Project project, Responce responce) : this(project)
			{
				this.responce = responce;
			}
			public ViewerScenePropsContent(Project project) : base(project) { }
		}

		public partial class ViewerSceneProps : IDisposable
		{
			const string SourceFileUIKey = "__SourceFileUIKey";

			private ViewerScenePropsContent content;

			/// <summary>
			/// Open props databases keyed by the props item index (2 × scene index); the dictionary
			/// is created on the first lookup that finds a path.
			/// </summary>
			Dictionary<int, DBData> dbPropsConnections = null;
			/// <summary>
			/// Viewer database connection, opened once by getDBViewer and then reused.
			/// </summary>
			SQLiteConnection dbViewerConnection = null;
			protected bool _disposed;

			/// <summary>
			/// Upper bound on relatives collected in one walk: 16 on iPad and Android runtimes,
			/// 1024 elsewhere.
			/// </summary>
			public static int MAX_RELATIVES
			{
				get { return (HostApp.runtime == HostApp.Runtime.IPad || HostApp.runtime == HostApp.Runtime.Android) ? 16 : 1024; }
			}

			// UserPropertyKeysValues functions
			private List<UserPropertyKeysValues> getUserProps(int sceneIndx)
			{
				// Reads every user property row for a scene from item 2×scene+1, for example item
				// 3 for scene 1, through a read-only connection closed before returning. Group and
				// value come from left joins, so either may be null, and a null Value later means
				// the key is removed. A missing path or any exception yields null.
				try
				{
					// HACK: промпная базы с данными о пользователях находится на следующей индексом после props.db [DB_SceneIndex]
					int userPropIndx = sceneIndx * 2 + 1;
					string dbPath = content.FullLocalPathByIndex(userPropIndx);
					if (string.IsNullOrEmpty(dbPath))
						return null;

					using (SQLiteConnection userPropsDB = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
					{
						string sql = "SELECT pv.Guid as Guid, dgr.Value as 'Group', dk.Value as Key, dv.Value as Value " +
						"FROM UserPropertyKeysValues pv " +
						"Inner join StringsDictionary dk on dk.Id = pv.KeyId " +
						"Left join StringsDictionary dv on dv.Id = pv.ValueId " +
						"Left join StringsDictionary dgr on dgr.Id = pv.GroupKeyId";

						return userPropsDB.Query<UserPropertyKeysValues>(sql);
					}
				}
				catch (Exception ex)
				{
					Log.Write("ERROR while getUserProps : {0}", ex);
				}

				return null;
			}

			/// <summary>
			/// Returns the cached props database for a scene or opens item 2×sceneIndx read-only,
			/// loads its user props, property version and source-file data, and caches the result;
			/// scene 0 uses items 0 and 1. Throws after disposal; an empty path or a failed open
			/// returns null and is not cached, so the next call tries again.
			/// </summary>
			private DBData getDB(int sceneIndx)
			{
				ThrowIfDisposed();
				int propsDbIdx = sceneIndx * 2;
				DBData dbData;
				if (dbPropsConnections != null && dbPropsConnections.TryGetValue(propsDbIdx, out dbData))
					return dbData;

				string dbPath = content.FullLocalPathByIndex(propsDbIdx);
				if (string.IsNullOrEmpty(dbPath))
				{
					Log.Write("getDB : empty path for idx {0}", propsDbIdx);
					return null;
				}

				if (dbPropsConnections == null)
					dbPropsConnections = new Dictionary<int, DBData>();
				try
				{
					dbData = new DBData()
					{
						db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true),
						userProps = getUserProps(sceneIndx)
					};
					dbData.propVer = ralveto.db.Utils.GetPropVer(dbData.db);
					dbData.GetSourceFileData(this, propsDbIdx);
					Log.Write("dbData.propVer = {0}", dbData.propVer);
					// Added only after every load step succeeded, so a partly loaded entry never
					// enters the cache.
					dbPropsConnections.Add(propsDbIdx, dbData);
					return dbData;
				}
				catch (Exception ex)
				{
					Log.Write("ERROR opening props db : {0}", ex.ToString());
				}
				return null;
			}
			private DBData getDB(ObjectPropertyDef obj)
			{
				return getDB(obj.DB_SceneIndex);
			}


			/// <summary>
			/// The viewer database is the last item, and only when the item count is odd: with 5
			/// items index 4 is used, with 4 items the method returns null.
			/// </summary>
			private SQLiteConnection getDBViewer()
			{
				ThrowIfDisposed();
				if (dbViewerConnection != null)
					return dbViewerConnection;

				int idx = content.Pathes() - 1;
				if (content.Pathes() % 2 != 1)
					return null;

				string dbViewerPath = content.FullLocalPathByIndex(idx);
				if (string.IsNullOrEmpty(dbViewerPath))
				{
					Log.Write("getDBViewer : empty path for idx {0}", idx);
					return null;
				}

				try
				{
					dbViewerConnection = new SQLiteConnection(dbViewerPath, SQLiteOpenFlags.ReadOnly, true);
					return dbViewerConnection;
				}
				catch (Exception ex)
				{
					Log.Write("ERROR opening props viewer db : {0}", ex.ToString());
				}
				return null;
			}


			/// <summary>
			/// Each call installs its own token before taking the lock, so an earlier call that is
			/// still waiting or walking sees the token change and returns false; only the latest
			/// request reports success. depth starts at 0 and is shared by the whole hierarchy
			/// walk.
			/// </summary>
			public bool GetProperties(ObjectPropertyDef obj, ObjectDescripData data, bool hier)
			{
				using (var lsw = new Utils.LogStopwatch("GetProperties"))
				{
					int depth = 0;
					Object myToken = new Object();
					activeToken = myToken;
					lock (this)
					{
						if (activeToken != myToken)
							return false;
						return getProperties(obj, data, hier, ref depth, myToken);
					}
				}
			}

			/// <summary>
			/// The hierarchy queries run inside a transaction that is always rolled back, with
			/// rollback errors swallowed, and results are dropped if a newer request replaced the
			/// token meanwhile.
			/// </summary>
			private bool getProperties(ObjectPropertyDef obj, ObjectDescripData data, bool hier, ref int depth, Object myToken)
			{
				DBData dbProps = getDB(obj);
				if (dbProps == null)
				{
					Log.Write("ERROR at GetProperties : db is null");
					return false;
				}

				using (var lsw = new Utils.LogStopwatch())
				{
					try
					{
						dbProps.db.BeginTransaction();
						getPropertiesHier(dbProps, obj, data, hier, ref depth, myToken);
					}
					finally
					{
						try
						{
							dbProps.db.Rollback();
						}
						catch { }
					}
					// without the lock, this allows the first task to return false, while the other gets true
					if (activeToken != myToken)
						return false;

					// Post-processing order: user overrides matched by the element's "Family Name"
					// replace or add group/key pairs and a null value deletes the pair, then
					// source-file data fills only pairs not yet present, then remaining null
					// values become empty strings.
					var attributes = data.descriptions;
					if (dbProps.userProps != null)
					{
						// An element without a "Family Name" attribute is looked up with an empty
						// name.
						EntryStringString family_name_el = attributes.Find(item => item.key == "Family Name");
						string familyName = family_name_el != null ? family_name_el.value : string.Empty;
						if (familyName != null)
						{
							List<UserPropertyKeysValues> uprs = dbProps.GetUserProps(familyName);
							if (uprs != null)
							{
								foreach (var user in uprs)
								{
									EntryStringString attr = attributes.Find(it => (it.key == user.Key) && (it.group == user.Group));
									if (user.Value == null)
									{
										// When the key is not present attr is null, and
										// List.Remove finds nothing to delete.
										attributes.Remove(attr);
									}
									else
									{
										if (attr != null)
											attr.value = user.Value;
										else
											attributes.Add(new EntryStringString { group = user.Group, key = user.Key, value = user.Value });
									}
								}
							}
						}

					}

					if (dbProps.SourceFileData != null)
						attributes = MergeData(attributes, dbProps.SourceFileData.descriptions);

					if (attributes == null)
					{
						Log.Write("GetProperties : result is empty");
						return false;
					}
					// Values left null by the joins are replaced with empty strings in place.
					foreach (var a in attributes)
					{
						if (a.value == null)
							a.value = String.Empty;
					}
				}
				return true;
			}

			/// <summary>
			/// Adds to src each entry of lst whose key and group are not already there, so entries
			/// already in src win; src {Dims/Width=2} with lst {Dims/Width=3, Dims/Height=5} gives
			/// Width=2 plus Height=5. A null src returns lst itself, a null lst returns src, and
			/// src is changed in place.
			/// </summary>
			private static List<EntryStringString> MergeData(List<EntryStringString> src, List<EntryStringString> lst)
			{
				if (lst == null)
				{
					return src;
				}
				else
				{
					if (src == null)
					{
						src = lst;
					}
					else
					{
						foreach (var item in lst)
						{
							var it2 = src.Find(x => ((x.key == item.key) && (x.group == item.group)));
							if (it2 == null)
								src.Add(item);
						}
					}
					return src;
				}
			}
			/// <summary>
			/// Merges the object's own properties first and then recurses into each parent from
			/// ObjectPropertiesHierarchy, so a child's values take precedence over inherited ones.
			/// depth is passed by ref and counts calls across the whole walk, not per branch: the
			/// first 11 calls run and every later parent is skipped.
			/// </summary>
			private void getPropertiesHier(DBData dbProps, ObjectPropertyDef obj, ObjectDescripData data, bool hier, ref int depth, Object myToken)
			{
				if (depth++ > 10)
				{
					Log.Write("GetProperties : recurse depth more than {0} obj.DB_PropsId = {1}", 10, obj.DB_PropsId);
					return;
				}

				if (activeToken != myToken)
					return;

				using (var lsw = new Utils.LogStopwatch())
				{
					// propVer selects the schema: 0 reads PropertyKeysValues by its Id, any other
					// version goes through Properties to PropertyKeysValues3 by PropId. Both
					// require key and value strings; the group is optional.
					string cmd = (dbProps.propVer == 0) ?
						"SELECT dk.Value as key, dv.Value as value, dgr.Value as 'group' " +
						"FROM PropertyKeysValues pv " +
						"Inner join StringsDictionary dk on dk.Id = pv.KeyId " +
						"Inner join StringsDictionary dv on dv.Id = pv.ValueId " +
						"Left join StringsDictionary dgr on dgr.Id = pv.GroupKeyId " +
						"where pv.Id = ?" :
						"SELECT dk.Value as key, dv.Value as value, dgr.Value as 'group' " +
						"from Properties pr, PropertyKeysValues3 pv on pv.Id = pr.gkvId " +
						"Inner join StringsDictionary dk on dk.Id = pv.KeyId " +
						"Inner join StringsDictionary dv on dv.Id = pv.ValueId " +
						"Left join StringsDictionary dgr on dgr.Id = pv.GroupKeyId " +
						"where pr.PropId = ?";
					var attributes = dbProps.db.Query<EntryStringString>(cmd, obj.DB_PropsId);
					data.descriptions = MergeData(data.descriptions, attributes);
					if (activeToken != myToken)
						return;

					if (hier)
					{
						// get parent Properties
						List<ralveto.db.ObjectPropertiesHierarchy> lst = dbProps.db.Query<ObjectPropertiesHierarchy>("select * from ObjectPropertiesHierarchy where id = ?", obj.DB_PropsId);
						if (lst != null)
						{
							foreach (var r in lst)
							{
								// Rows with no parent (0) or pointing back at the same object are
								// skipped; longer cycles are cut off by the depth limit.
								if (r != null && r.ParentProperties != 0 && r.ParentProperties != obj.DB_PropsId)
								{
									ObjectPropertyDef op = new ObjectPropertyDef()
									{
										DB_PropsId = r.ParentProperties,
										DB_SceneIndex = obj.DB_SceneIndex,
									};
									// do it deep
									getPropertiesHier(dbProps, op, data, hier, ref depth, myToken);
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Returns EvvirelId followed by its descendants depth-first, or null past depth 10,
			/// and that subtree is then dropped.
			/// </summary>
			private List<Int64> getRelatives(DBData dbData, Int64 EvvirelId, int depth, Object myToken, int max_relativies)
			{
				// depth is passed by value here, so the limit applies to each path from the root
				// rather than to the whole walk.
				if (depth++ > 10)
				{
					Log.Write("getRelatives : recurse depth more than {0}, EvvirelId={1}", 10, EvvirelId);
					return null;
				}

				List<Int64> result = new List<Int64>();
				result.Add(EvvirelId);

				// A changed token returns what has been collected so far, so a cancelled walk
				// yields a partial list.
				if (activeToken != myToken)
					return result;

				var lst = dbData.db.Query<ObjectsInSceneHierarchy>("SELECT * FROM ObjectsInSceneHierarchy pv where pv.ParentObject = ?", EvvirelId);
				if (lst == null || lst.Count == 0)
					return result;

				foreach (var obj in lst)
				{
					if (activeToken != myToken)
						return result;

					var res = getRelatives(dbData, obj.EvvirelId, depth, myToken, max_relativies);
					if (res != null)
					{
						result.AddRange(res);

						// Once the list at this level exceeds max_relativies (with a limit of 16,
						// at 17 ids or more), the token is cleared so that this walk and any
						// GetProperties holding the same token stop, and this level returns only
						// its own id.
						if (result.Count > max_relativies)
						{
							Log.Write("getRelatives: break {0} > {1}, depth={2}, EvvirelId={3}", result.Count, max_relativies, depth, EvvirelId);
							activeToken = null;
							result.Clear();
							result.Add(EvvirelId);
							Log.Write("  only one element written");
							return result;
						}
					}
				}
				return result;
			}
		}// ViewerSceneProps
	}// Project
}// ralveto
