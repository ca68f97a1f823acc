/*
 * Answers questions about scene objects from per-scene SQLite property databases and a viewer
 * database. It resolves an object's authoring tool id, its relatives, which listed instances share
 * its parent, and mappings between IFC GUIDs and objects. Each public lookup creates a new token,
 * stores it in activeToken and then waits on lock(this). A later call that replaces the token
 * makes a running lookup give up at its next check; oversized results and Dispose also clear the
 * token. BeginGetIfcGuid or BeginFindByIfcGuid opens a viewer transaction that CheckInstancing
 * leaves alone while the flag is set, until EndIfcGuid rolls it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using vim;

namespace ralveto
{
	public partial class Project
	{
		public partial class ViewerSceneProps : IDisposable
		{
			/// <summary>
			/// Hashed key passed as DB_PropsId when reading a scene's source-file properties.
			/// </summary>
			public static readonly UInt64 SourceFileUIKeyId = vim.Hash.Long("__SourceFileUIKey");


			/// <summary>
			/// Collects the relatives of every row that shares authoring_tool_id in one database,
			/// merging them without duplicates. An empty id or a stale token yields null. Exceeding
			/// max_relativies logs, clears activeToken (which also halts the caller's loop over
			/// databases) and yields null. The transaction only wraps reads and is always rolled
			/// back, with rollback errors ignored.
			/// </summary>
			List<long> getRelatives(DBData dbData, string authoring_tool_id, object myToken, int max_relativies)
			{
				List<long> ret;
				if (String.IsNullOrEmpty(authoring_tool_id))
					ret = null;
				else if (!ReferenceEquals(activeToken, myToken))
					ret = null;
				else
				{

					try
					{
						dbData.db.BeginTransaction();

						var rows = dbData.db.Table<ralveto.db.ObjectsInSceneHierarchy>().Where(row => row.AuthoringToolId == authoring_tool_id);

						List<long> evvirel_ids = null;
						foreach (var item in rows)
						{
							// A null row aborts with null; the finally block still rolls back.
							if (item == null)
							{ return null; }

							var list = getRelatives(dbData, item.EvvirelId, 0, myToken, max_relativies);

							if (list != null)
							{
								if (evvirel_ids == null)
								{ evvirel_ids = list; }
								else
								{
									foreach (var rev in list)
									{
										if (!evvirel_ids.Contains(rev)) evvirel_ids.Add(rev);
									}
								}

								if (evvirel_ids.Count > max_relativies)
								{
									Log.Write("getRelatives: break {0} > {1}, authoring_tool_id={2}", evvirel_ids.Count, max_relativies, authoring_tool_id);
									activeToken = null;
									evvirel_ids = null;
									break;
								}
							}
						}

						ret = evvirel_ids;
					}
					finally
					{
						try { dbData.db.Rollback(); } catch { }
					}

				}

				return ret;
			}


			public List<long> GetRelatives(string authoring_tool_id)
			{
				using (new Utils.LogStopwatch("GetRelativies"))
				{
					if (string.IsNullOrEmpty(authoring_tool_id)) return null;

					List<long> ret = null;
					object currentToken = new object();
					activeToken = currentToken;
					int max_relativies = MAX_RELATIVES;

					lock (this)
					{
						// Half the content path count is probed as database indexes: six paths
						// means indexes 0 to 2.
						int test_dbs = content.Pathes() / 2;
						for (int i = 0; i < test_dbs; i++)
						{
							// A newer call has replaced the token, so whatever was gathered so far
							// is returned.
							if (!ReferenceEquals(activeToken, currentToken)) return ret;

							var dbData = getDB(i);
							if (dbData == null)
								continue;

							var list = getRelatives(dbData, authoring_tool_id, currentToken, max_relativies);

							if (list != null)
							{
								if (ret != null)
								{
									// Lists from different databases are appended without removing
									// duplicates, unlike the merge inside a single database.
									ret.AddRange(list);
								}
								else
								{
									ret = list;
								}

								if (ret.Count > max_relativies)
								{
									Log.Write("GetRelatives: break {0} > {1}, authoring_tool_id={2}", ret.Count, max_relativies, authoring_tool_id);
									activeToken = null;
									ret = null;

									break;
								}

							}

						}
					}

					return ret;
				}
			}


			/// <summary>
			/// Resolves the authoring tool id for obj and, through the out value, the evvirel id it
			/// belongs to. With a unique evvirel id, the viewer database row supplies both, and the
			/// evvirel id becomes that row's parent. Without one, the object's own database is
			/// walked upward. A stale token returns null with the out value left at 0. When no
			/// database is available, obj's own values come back.
			/// </summary>
			string getAuthoringToolId(vim.ObjectPropertyDef obj, out long _evvirel_id, object myToken)
			{
				string authoring_tool_id = obj.authoring_tool_id;
				long evvirel_id = obj.evvirel_id;
				_evvirel_id = 0;

				if (obj.unique_evvirel_id != 0)
				{
					var dbc = getDBViewer();
					if (!ReferenceEquals(activeToken, myToken))
					{
						return null;
					}

					if (dbc != null)
					{
						var rows = dbc.Table<ralveto.viewer.db.ObjectsInSceneHierarchy>().Where(row => row.EvvirelId == obj.unique_evvirel_id);
						ralveto.viewer.db.ObjectsInSceneHierarchy row_;
						// With several rows for the same unique id, the one whose parent matches
						// obj.evvirel_id is preferred unless the log flag disables that check;
						// failing a match, the first row is used.
						if (rows.Count() > 1 && !Utils.GlobalConfig.HasLogFlags(Utils.GlobalConfig.LogFlag.BatIdNoEvvirelIdCheck))
						{
							row_ = rows.Where(row => row.ParentObject == obj.evvirel_id).FirstOrDefault();
							if (row_ == null)
							{
								Log.Write("getAuthoringToolId : No record found for obj.evvirel_id={0} from {1} items for obj.unique_evvirel_id={2}", obj.evvirel_id, rows.Count(), obj.unique_evvirel_id);

								row_ = rows.FirstOrDefault();
							}
						}
						else
							row_ = rows.FirstOrDefault();

						if (row_ != null)
						{
							evvirel_id = row_.ParentObject;
							authoring_tool_id = row_.AuthoringToolId;
						}
						else
							Log.Write("getAuthoringToolId : No record found for obj.unique_evvirel_id={0}", obj.unique_evvirel_id);
					}

				}
				else
				{
					DBData dbData = getDB(obj);

					if (dbData != null)
					{
						try
						{
							dbData.db.BeginTransaction();


							var row = dbData.db.Table<ralveto.db.ObjectsInSceneHierarchy>().Where(row_ => row_.EvvirelId == evvirel_id).FirstOrDefault();

							// Climbs at most ten levels of parents, stopping at the first row
							// whose tool id is non-empty and occurs once in this database. If the
							// chain ends or ten steps pass, the last visited row's values stand,
							// even when empty or shared. Example: an object with an empty id whose
							// parent has an id found once yields the parent's id and EvvirelId.
							if (row != null)
								for (int i = 0; i < 10; i++)
								{

									if (!ReferenceEquals(activeToken, myToken))
									{
										return null;
									}

									evvirel_id = row.EvvirelId;
									authoring_tool_id = row.AuthoringToolId;

									if (!String.IsNullOrEmpty(authoring_tool_id))
									{

										// assume BTK ID unique in one DB
										int count = dbData.db.Table<ralveto.db.ObjectsInSceneHierarchy>().Where(row_ => row_.AuthoringToolId == authoring_tool_id).Count();

										if (count == 1)
										{ break; }
									}


									var parent_id = row.ParentObject;
									row = dbData.db.Table<ralveto.db.ObjectsInSceneHierarchy>().Where(row_ => row_.EvvirelId == parent_id).FirstOrDefault();
									if (row == null)
									{ break; }
								}

						}
						finally
						{
							try { dbData.db.Rollback(); } catch { }
						}
					}
				}

				_evvirel_id = evvirel_id;
				return authoring_tool_id;
			}


			public string GetAuthoringToolId(vim.ObjectPropertyDef obj)
			{
				using (new Utils.LogStopwatch("GetAuthoringToolId"))
				{
					long notNeeded;

					// Setting the token before taking the lock invalidates any lookup still
					// holding the lock, so that lookup stops and this one proceeds once the lock
					// is free.
					object currentToken = new object();
					activeToken = currentToken;
					lock (this)
					{
						if (!ReferenceEquals(activeToken, currentToken))
							return null;
						return getAuthoringToolId(obj, out notNeeded, currentToken);
					}
				}
			}



			/// <summary>
			/// Falls back to a one-element list holding obj.evvirel_id when superseded, when no
			/// tool id resolves or when there is no database. A null from the relatives traversal
			/// itself is returned as is.
			/// </summary>
			public List<long> GetRelatives(vim.ObjectPropertyDef obj)
			{
				using (new Utils.LogStopwatch("GetRelativies out"))
				{
					object currentToken = new object();
					activeToken = currentToken;
					lock (this)
					{
						if (!ReferenceEquals(activeToken, currentToken))
						{
							var ret_early = new List<long>(1);
							ret_early.Add(obj.evvirel_id);
							return ret_early;
						}

						long evvirel_id;
						var authoring_tool_id = getAuthoringToolId(obj, out evvirel_id, currentToken);

						if (!String.IsNullOrEmpty(authoring_tool_id))
						{
							DBData dbData = getDB(obj);

							if (dbData != null)
							{
								try
								{
									dbData.db.BeginTransaction();


									// Relatives are taken from the resolved evvirel id within the
									// object's own database, capped at MAX_RELATIVES.
									var ret = getRelatives(dbData, evvirel_id, 0, currentToken, MAX_RELATIVES);

									return ret;
								}
								finally
								{
									try { dbData.db.Rollback(); } catch { }
								}
							}
						}
						else
							Log.Write("no authoring_tool_id found");
					}

					// if some problem, then return itself
					var ret_ = new List<long>(1);
					ret_.Add(obj.evvirel_id);
					return ret_;
				}
			}



			/// <summary>
			/// Zeroes, in the caller's list, each instance whose viewer row is missing or has a
			/// different parent from obj's unique row. With parent P, [a, b] where b sits under Q
			/// becomes [a, 0]. Returns true once every entry is checked. Returns false when there
			/// is no database, no row for obj, or the token goes stale; in the stale case, earlier
			/// entries may already be zeroed.
			/// </summary>
			public bool CheckInstancing(ObjectPropertyDef obj, List<long> instances)
			{
				using (new Utils.LogStopwatch("CheckInstancing"))
				{
					object currentToken = new object();
					activeToken = currentToken;
					lock (this)
					{
						if (!ReferenceEquals(activeToken, currentToken))
							return false;


						var dbc = getDBViewer();

						if (dbc != null)
						{
							try
							{
								// While a Begin*IfcGuid transaction is open it is used as is,
								// neither started nor rolled back here.
								if (!IsBeginedGetIfcGuid)
									dbc.BeginTransaction();

								{
									var row = dbc.Table<ralveto.viewer.db.ObjectsInSceneHierarchy>().Where(row_ => row_.EvvirelId == obj.unique_evvirel_id).FirstOrDefault();

									if (row == null)
										return false;

									var parent_obj = row.ParentObject;

									for (int i = 0; i < instances.Count; i++)
									{
										var inst = instances[i];
										row = dbc.Table<ralveto.viewer.db.ObjectsInSceneHierarchy>().Where(row_ => row_.EvvirelId == inst).FirstOrDefault();

										if (!ReferenceEquals(activeToken, currentToken))
											return false;

										if (row == null || row.ParentObject != parent_obj)
											instances[i] = 0;
									}

									return true;
								}
							}
							finally
							{
								if (!IsBeginedGetIfcGuid)
								{ try { dbc.Rollback(); } catch { } }
							}
						}
					}
				}
				return false;
			}

			/// <summary>
			/// Tries the unique evvirel id first. A found row settles the answer, so the tool id is
			/// consulted only when that row is missing. A row whose two GUID halves are both zero
			/// yields Guid.Empty. No token or lock is involved.
			/// </summary>
			public Guid GetIfcGuid(long unique_evvirel_id, string authoring_tool_id)
			{
				if (unique_evvirel_id == 0 && String.IsNullOrEmpty(authoring_tool_id))
					return Guid.Empty;


				var dbc = getDBViewer();
				if (dbc == null)
					return Guid.Empty;

				if (unique_evvirel_id != 0)
				{
					var row = dbc.Table<ralveto.viewer.db.ObjectsInSceneHierarchy>().Where(row_ => row_.EvvirelId == unique_evvirel_id).FirstOrDefault();

					if (row != null)
					{
						if (row.IfcGuid1 != 0 || row.IfcGuid2 != 0)
							return Utils.GuidFromInts((ulong)row.IfcGuid1, (ulong)row.IfcGuid2);
						return Guid.Empty;
					}
				}

				if (!String.IsNullOrEmpty(authoring_tool_id))
				{
					var row = dbc.Table<ralveto.viewer.db.ObjectsInSceneHierarchy>().Where(row_ => row_.AuthoringToolId == authoring_tool_id).FirstOrDefault();

					if (row != null)
					{
						if (row.IfcGuid1 != 0 || row.IfcGuid2 != 0)
							return Utils.GuidFromInts((ulong)row.IfcGuid1, (ulong)row.IfcGuid2);
						return Guid.Empty;
					}
				}

				return Guid.Empty;
			}

			public bool BeginGetIfcGuid()
			{
				var dbc = getDBViewer();
				if (dbc == null)
					return false;

				// A viewer table without the IfcGuid1 column returns false without opening a
				// transaction or setting the flag.
				var columns = dbc.GetTableInfo("ObjectsInSceneHierarchy");
				if (!columns.Exists(column => column.Name == "IfcGuid1"))
					return false;


				dbc.BeginTransaction();
				IsBeginedGetIfcGuid = true;
				return true;
			}

			public bool IsBeginedGetIfcGuid { get; private set; }

			public bool FindByIfcGuid(Guid IfcGUID, out long unique_evvirel_id, out string authoring_tool_id)
			{
				unique_evvirel_id = 0;
				authoring_tool_id = null;

				if (IfcGUID == Guid.Empty)
					return false;


				var dbc = getDBViewer();
				if (dbc == null)
					return false;

				ulong uint1, uint2;
				Utils.IntsFromGuid(IfcGUID, out uint1, out uint2);
				// The halves are stored as signed longs, so the unsigned values are cast bit for
				// bit before both columns are matched.
				long IfcGuid1 = (long)uint1, IfcGuid2 = (long)uint2;

				var row = dbc.Table<ralveto.viewer.db.ObjectsInSceneHierarchy>().Where(row_ => row_.IfcGuid1 == IfcGuid1 && row_.IfcGuid2 == IfcGuid2).FirstOrDefault();

				if (row != null)
				{
					unique_evvirel_id = row.EvvirelId;
					authoring_tool_id = row.AuthoringToolId;
					return true;
				}
				else
				{
					return false;
				}
			}

			/// <summary>
			/// Same column check, transaction and flag as BeginGetIfcGuid.
			/// </summary>
			public bool BeginFindByIfcGuid()
			{
				var dbc = getDBViewer();
				if (dbc == null)
					return false;

				var columns = dbc.GetTableInfo("ObjectsInSceneHierarchy");
				if (!columns.Exists(column => column.Name == "IfcGuid1"))
					return false;


				dbc.BeginTransaction();
				IsBeginedGetIfcGuid = true;
				return true;
			}

			public void EndIfcGuid()
			{
				// The flag is cleared even after disposal, in which case no rollback is attempted.
				IsBeginedGetIfcGuid = false;

				if (IsDisposed)
					return;

				var dbc = getDBViewer();
				if (dbc == null)
					return;

				dbc.Rollback();
			}

			public bool IsDisposed
			{
				get { return _disposed; }
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// Only the disposing path marks the object disposed. Clearing activeToken first makes
			/// any lookup still running stop at its next check, and then the connections are
			/// disposed.
			/// </summary>
			protected virtual void Dispose(bool disposing)
			{
				if (_disposed)
					return;

				if (disposing)
				{
					activeToken = null;

					if (dbPropsConnections != null)
					{
						foreach (var item in dbPropsConnections)
							item.Value.db.Dispose();
					}

					if (dbViewerConnection != null)
						dbViewerConnection.Dispose();

					_disposed = true;
				}
			}

			protected void ThrowIfDisposed()
			{
				if (_disposed)
					throw new ObjectDisposedException(GetType().FullName);
			}

			private class UserPropertyKeysValues
			{
				public string Guid { get; set; }
				public string Group { get; set; }
				public string Key { get; set; }
				public string Value { get; set; }
			}

			private class DBData
			{
				public List<UserPropertyKeysValues> userProps;
				public SQLite.SQLiteConnection db;
				public ralveto.db.PropVer propVer;

				public vim.ObjectDescripData SourceFileData { get; private set; }

				/// <summary>
				/// Returns every user property whose Guid equals famName.
				/// </summary>
				public List<UserPropertyKeysValues> GetUserProps(string famName)
				{
					return userProps.FindAll(e => e.Guid == famName);
				}

				/// <summary>
				/// Reads the non-hierarchical properties stored under SourceFileUIKeyId for
				/// dbSceneIndex. SourceFileData is set only when the descriptions come back
				/// non-empty.
				/// </summary>
				public void GetSourceFileData(ViewerSceneProps props, int dbSceneIndex)
				{
					var propDef = new vim.ObjectPropertyDef()
					{
						DB_SceneIndex = dbSceneIndex,
						DB_PropsId = (long)SourceFileUIKeyId,
					};
					var data = new vim.ObjectDescripData();
					int total_data_length = 0;
					props.getPropertiesHier(this, propDef, data, false, ref total_data_length, props.activeToken);

					if (data.descriptions != null && data.descriptions.Count > 0)
						SourceFileData = data;
				}
			}


			/// <summary>
			/// Identity of the newest lookup, always compared by reference.
			/// </summary>
			object activeToken = null;


			private class Resp
			{
				public string value { get; set; }
			}

			/// <summary>
			/// Wraps a single connection, held under key 0, so that properties can be read from a
			/// standalone connection.
			/// </summary>
			public class PropsAccessor
			{
				private ViewerSceneProps viewerSceneProps;

				private PropsAccessor(ViewerSceneProps viewerSceneProps)
				{
					this.viewerSceneProps = viewerSceneProps;
				}

				public vim.ObjectDescripData GetProps(long prop_id, bool hier)
				{
					var propDef = new vim.ObjectPropertyDef()
					{
						DB_PropsId = prop_id
					};

					int total_data_length = 0;
					var data = new vim.ObjectDescripData();

					var dbData = viewerSceneProps.dbPropsConnections[0];

					viewerSceneProps.getPropertiesHier(dbData, propDef, data, hier, ref total_data_length, viewerSceneProps.activeToken);

					return data;
				}

				public static PropsAccessor Create(SQLite.SQLiteConnection db)
				{
					return new PropsAccessor(new ViewerSceneProps(db));
				}
			}

			/// <summary>
			/// Registers the one connection at index 0 together with its property version;
			/// PropsAccessor.GetProps reads from that entry.
			/// </summary>
			private ViewerSceneProps(SQLite.SQLiteConnection db)
			{
				var dbData = new DBData()
				{
					db = db,
				};
				dbPropsConnections = new Dictionary<int, DBData>();
				dbData.propVer = ralveto.db.Utils.GetPropVer(dbData.db);
				dbPropsConnections.Add(0, dbData);
			}

			/// <summary>
			/// Stores the content and logs each path with its index.
			/// </summary>
			public ViewerSceneProps(Project.ViewerScenePropsContent content)
			{
				this.content = content;

				Log.Write("ViewerSceneProps : content has {0} pathes", content.Pathes());
				for (int i = 0; i < content.Pathes(); i++)
				{
					Log.Write("{0} : {1}", i, content.FullLocalPathByIndex(i));
				}
			}

		}



	}
}
