/*
 * Wraps one SQLite connection to the working-folder database at the path from GlobalConfig and
 * runs all work through delegates, under a lock on that connection and inside a transaction.
 * try_transaction_rollback serves reads and undoes any transaction it began.
 * try_transaction_commit commits only when the delegate reports Ok. try_transaction_commit_retry
 * repeats the commit variant while SQLite reports busy or locked. The constructor migrates older
 * table layouts before any other call. ProjectLink lookup, upsert and delete, and settings stored
 * as a blob under key 1 of WorkingFolderProp, are built on these helpers.
 */
using System;
using System.Collections.Generic;
using SQLite;
using System.IO;
using System.Threading;
using ralveto.db;
using System.Linq;
using amazon.lib;
using ralveto;
using Object = System.Object;
using Utils = ralveto.Utils;

namespace ralveto {
	/// <summary>
	/// After disposal the connection is gone, and the transaction helpers return an UnexpectedError
	/// result instead of using it.
	/// </summary>
	public class WorkingFolderDB : IDisposable { //DB wrapper

		/// <summary>
		/// Also serves as the lock object, so calls from several threads through one instance run
		/// one at a time; set to null on dispose.
		/// </summary>
		SQLiteConnection sqliteConnection;

		protected bool _disposed = false;

		/// <summary>
		/// For reads. If a transaction is already open on the connection, as when called from
		/// another helper's delegate, this call neither begins nor rolls back, and the outer caller
		/// stays in charge. Exceptions become results: SQLError carrying the SQLite result code
		/// text, IOError, or UnexpectedError.
		/// </summary>
		public amazon.lib.ResultInfo try_transaction_rollback(Func<SQLiteConnection, amazon.lib.ResultInfo> func) {
			if (_disposed) {
				var resultDispossed = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, "WorkingFolderDB disposed");
				Log.Write(resultDispossed.ToString());
				return resultDispossed;
			}

			SQLiteConnection dbc = null;
			try {
				dbc = this.sqliteConnection;
			}
			catch (Exception e) {
				amazon.lib.Log.Write(e.ToString());
				return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, e);
			}

			lock (dbc) {

				bool in_transaction_before = dbc.IsInTransaction;
				try
				{

				if (!in_transaction_before)
					dbc.BeginTransaction();

				// The delegate's result is returned unchanged, but the finally block still rolls
				// back, so any writes made here are discarded.
				return func(dbc);

				} catch (SQLiteException e) { //SQLite error
					Log.Write(e.ToString());
					return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, e.Result.ToString(), e);
				} catch (System.IO.IOException e) {
					Log.Write(e.ToString());
					return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, null, e);
				} catch (Exception e) { //caught if used some unsupported types in the queries, too.
					Log.Write(e.ToString());
					return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, e);
				} finally {
					// Rolling back with no open transaction can throw, and that is swallowed; only
					// a transaction begun here is touched.
					if (!in_transaction_before) {
						try {
							dbc.Rollback(); //in case some error occured before Commit, otherwise - do nothing (no transaction)
						} catch {
						/* Simply ignore. In normal scenario this means, there is no transaction to abort. */
						}
					}
				}
			} /* lock */
		}

		/// <summary>
		/// Commits or rolls back only when this call began the transaction; inside an outer
		/// transaction the delegate's result is passed back and the outer caller decides. On an
		/// exception, a transaction begun here is rolled back and the error is mapped as in
		/// try_transaction_rollback.
		/// </summary>
		public amazon.lib.ResultInfo try_transaction_commit(Func<SQLiteConnection, amazon.lib.ResultInfo> func)
		{
			if (_disposed) {
				var resultDispossed = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, "WorkingFolderDB disposed");
				Log.Write(resultDispossed.ToString());
				return resultDispossed;
			}

			SQLiteConnection dbc = null;
			try {
				dbc = this.sqliteConnection;
			}
			catch (Exception e) {
				amazon.lib.Log.Write(e.ToString());
				return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, e);
			}

			lock (dbc) {

				bool in_transaction_before = dbc.IsInTransaction;
				try
				{

				if (!in_transaction_before)
					dbc.BeginTransaction();

				amazon.lib.ResultInfo res = func(dbc);

				if (!in_transaction_before) {
					// Any result other than Ok rolls back, NoChanges included: step 3 of
					// UpdateTableSchema relies on this and writes nothing when the table already
					// exists.
					if (res.res== amazon.lib.Result.Ok)
						dbc.Commit();
					else
						dbc.Rollback();
				}

					return res;

				} catch (SQLiteException e) { //SQLite error
					Log.Write(e.ToString());
					if (!in_transaction_before) {
						try {
							dbc.Rollback(); //in case some error occured before Commit, otherwise - do nothing (no transaction)
						} catch {
						/* Simply ignore. In normal scenario this means, there is no transaction to abort. */
						}
					}
					return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, e.Result.ToString(), e);
				} catch (System.IO.IOException e) {
					Log.Write(e.ToString());
					if (!in_transaction_before) {
						try {
							dbc.Rollback(); //in case some error occured before Commit, otherwise - do nothing (no transaction)
						} catch {
						/* Simply ignore. In normal scenario this means, there is no transaction to abort. */
						}
					}
					return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, null, e);
				} catch (Exception e) { //caught if used some unsupported types in the queries, too.
					Log.Write(e.ToString());
					if (!in_transaction_before) {
						try {
							dbc.Rollback(); //in case some error occured before Commit, otherwise - do nothing (no transaction)
						} catch {
						/* Simply ignore. In normal scenario this means, there is no transaction to abort. */
						}
					}
					return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, e);
				}
			} /* lock */

		}


		/// <summary>
		/// Retries only SQLite Busy or Locked errors, 3 seconds apart. With retry 3 the delegate
		/// runs at most three times: after failures retry drops to 2 and 1 with a sleep each, and
		/// the third failure returns at 0. A retry of 1 or less gives one attempt. The delegate
		/// must be safe to run more than once.
		/// </summary>
		public amazon.lib.ResultInfo try_transaction_commit_retry(Func<SQLiteConnection, amazon.lib.ResultInfo> func, int retry = 3) {
			amazon.lib.ResultInfo res = amazon.lib.ResultInfo.Ok;
			while(true) {
				res = try_transaction_commit(func);
				if (res.res == amazon.lib.Result.SQLError) {
					SQLiteException ex = res.ex as SQLiteException;
					if (ex != null && (ex.Result == SQLite3.Result.Busy || ex.Result == SQLite3.Result.Locked)) {
						if (--retry > 0) {
							amazon.lib.Log.Write("Retrying... {0} attemp(s) left", retry);
							System.Threading.Thread.Sleep(3000);
						} else return res;
					}
					else return res;
				}

				else return res;
			}
		}

		/// <summary>
		/// Returns the first match, or null; null also comes back on any database error, because
		/// the helper's result is ignored.
		/// </summary>
		public ProjectLink FindCadLink(string cad_id, string cad_file_path) {
			ProjectLink link = null;
			try_transaction_rollback((SQLiteConnection dbc) => {
				ThrowIfDisposed();
				List<ProjectLink> list = findCadLink(dbc, cad_id, cad_file_path);
				if (list != null && list.Count > 0)
					link = list[0];
				return amazon.lib.ResultInfo.Ok;
			});
			return link;
		}


		/// <summary>
		/// Filters on cad_id in SQL, then compares the file path in memory, ignoring case under the
		/// invariant culture. Returns an empty list when nothing matches.
		/// </summary>
		private List<ProjectLink> findCadLink(SQLiteConnection dbc, string cad_id, string cad_file_path) {
			List<ProjectLink> list = new List<ProjectLink>();
			var query = dbc.Table<ProjectLink>().Where(row => row.cad_id == cad_id);
			if (query != null && query.Count() > 0)
				foreach (var db_cad in query) {
					if (string.Equals(db_cad.cad_file_path, cad_file_path, StringComparison.InvariantCultureIgnoreCase))
						list.Add(db_cad);
				}
			return list;
		}


		/// <summary>
		/// Upsert keyed on cad_id and the file path, after Normalise. The out values are set only
		/// after a successful commit. On a null import or a failed commit it returns null, with
		/// updated null and inserted false. A positioning of -1 means keep the stored value when
		/// exactly one row exists, and 0 otherwise.
		/// </summary>
		public ProjectLink UpdateCadLink(ProjectLink import, out bool? updated, out bool inserted) {
			ProjectLink res = null;
			updated = null;
			inserted = false;
			bool? update = null;
			bool insert = false;

			if (import == null)
				return null;

			import.Normalise();

			amazon.lib.ResultInfo commitResult = try_transaction_commit_retry((SQLiteConnection dbc) => {
				var list = findCadLink(dbc, import.cad_id, import.cad_file_path);
				if (list != null) {//already exist in DB
					// With exactly one row, its id is reused so Update overwrites it; updated is
					// true only when fields other than positioning differ.
					if (list.Count == 1) {
						var db_import = list[0];
						if (import.positioning == -1)
							import.positioning = db_import.positioning;
						update = !import.EqualsExceptPositioning(db_import);

						import.id = db_import.id;
						dbc.Update(import);
					}
					else {
						// With no rows: update false, insert true. With two or more duplicate
						// rows: all are deleted and one new row is inserted, reported as updated
						// true and inserted false.
						update = list.Count > 0;
						insert = !(bool)update;
						if (import.positioning == -1)
							import.positioning = 0;

						foreach (var db_import in list) {
							dbc.Delete<ProjectLink>(db_import.id);
						}

						dbc.Insert(import);
					}
				}

				else {//not exist in DB
					update = false;
					insert = true;
					if (import.positioning == -1)
						import.positioning = 0;

					dbc.Insert(import);
				}

				// Captured by the closure and published only after the commit succeeds, since a
				// retried run reassigns it.
				res = import;
				return amazon.lib.ResultInfo.Ok;
			});

			if (commitResult.res != amazon.lib.Result.Ok)
				return null;

			updated = update;
			inserted = insert;
			return res;
		}


		/// <summary>
		/// Deletes by primary key id; the commit result is discarded.
		/// </summary>
		public void DeleteCadLink(ProjectLink import) {
			try_transaction_commit_retry((SQLiteConnection dbc) => {
					dbc.Delete<ProjectLink>(import.id);
				return amazon.lib.ResultInfo.Ok;
			});
		}


		/// <summary>
		/// Opens and disposes a separate instance, which also runs schema migration, and reads row
		/// key 1. Settings saved without the IssueMaxFileSize flag get the flag set and 20 MB. A
		/// missing row, a null value or any exception yields fresh defaults, so the result is never
		/// null.
		/// </summary>
		public static vim.LoadFullCahceAndGCSettings ReadLoadFullCahceAndGCSettings() {
			vim.LoadFullCahceAndGCSettings settings = null;
			try {
				using (var db = new WorkingFolderDB()) {
					db.try_transaction_rollback((SQLiteConnection dbc) => {
						WorkingFolderProp prop = dbc.Table<WorkingFolderProp>().Where(row => row.key == 1).FirstOrDefault();
						if (prop != null && prop.value != null) {
							settings = vim.LoadFullCahceAndGCSettings.Deserialize(prop.value);
							if (!settings.zenrovex.existIssueMaxFileSize) { //backward compatibility
								settings.zenrovex.existIssueMaxFileSize = true;
								settings.zenrovex.IssueMaxFileSizeMB = 20;
							}
						}
						return amazon.lib.ResultInfo.Ok;
					});
				}
			} catch (Exception e) {
				Log.Write(e.ToString());
			}
			if (settings == null) { //defaults
				settings = new vim.LoadFullCahceAndGCSettings();
				settings.SetDefaults();
			}
			return settings;
		}

		/// <summary>
		/// InsertOrReplace on key 1 overwrites the previous settings. The compatibility fix-up
		/// changes the caller's object too. Exceptions thrown outside the helper, such as from the
		/// constructor, become UnexpectedError.
		/// </summary>
		public static amazon.lib.ResultInfo WriteLoadFullCahceAndGCSettings(vim.LoadFullCahceAndGCSettings settings) {
			try {
				using (var db = new WorkingFolderDB()) {
					return db.try_transaction_commit_retry((SQLiteConnection dbc) => {
						if (!settings.zenrovex.existIssueMaxFileSize) { //backward compatibility
							settings.zenrovex.existIssueMaxFileSize = true;
							settings.zenrovex.IssueMaxFileSizeMB = 20;
						}
						WorkingFolderProp prop = new WorkingFolderProp();
						prop.key = 1;
						prop.value = vim.LoadFullCahceAndGCSettings.SerializeToBytes(settings);
						dbc.InsertOrReplace(prop);
						return amazon.lib.ResultInfo.Ok;
					});
				}
			} catch (Exception e) {
				Log.Write(e.ToString());
				return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, e.Message, e);
			}
		}


		public void Close() {
			this.Dispose();
			return;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// The field is cleared and the flag set before Close, so a Close that fails is only logged
		/// and the object still counts as disposed; a second call returns at once.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (_disposed)
				return;

			if (disposing) {
				var dbc = this.sqliteConnection;
				this.sqliteConnection = null;
				_disposed = true;

				try {
					dbc.Close();
				}
				catch (Exception e) {
					amazon.lib.Log.Write("{0}", e.ToString());
				}
			}
		}


		protected void ThrowIfDisposed() {
			if (_disposed)
				throw new ObjectDisposedException(this.GetType().FullName);
		}


		/// <summary>
		/// Opens the connection with DateTime stored as ticks, then migrates. Exceptions from
		/// either step reach the caller.
		/// </summary>
		public WorkingFolderDB() {

			var path = Utils.GlobalConfig.WorkingFolderDBPath;
			this.sqliteConnection = new SQLite.SQLiteConnection(path, storeDateTimeAsTicks: true);

			this.UpdateTableSchema();

		}

		/// <summary>
		/// Each step spots an old layout by a missing column. A missing table gives no columns, so
		/// All is true and the step creates the table.
		/// </summary>
		void UpdateTableSchema() {
			//1. 'Import' table structure has changed since 4.5 (BIM 360 task)
			bool cnew = this.sqliteConnection.GetTableInfo("Import").All(column => column.Name != "model_name"); //BIM 360 stores only cad_id
			if (cnew) {
				amazon.lib.Log.Write("Update 'Import' table");
				this.try_transaction_commit((SQLiteConnection dbc) => {

					// sqlite-net CreateTable adds missing columns to an existing table. model_name
					// is then filled from the file name part of cad_file_path: a path ending in
					// house.rvt gives house.rvt.
					dbc.CreateTable<ralveto.db.Import>(); //create new table
					List<ralveto.db.Import> list = dbc.Table<ralveto.db.Import>().ToList();
					foreach (var import in list) {
						import.model_name = Path.GetFileName(import.cad_file_path); //old version stores cad_file_path as model_name
					}
					dbc.UpdateAll(list);

					return amazon.lib.ResultInfo.Ok;
				});
			}

			//2. 'ProjectLink' table structure has changed since 4.8.3
			bool newpositive = this.sqliteConnection.GetTableInfo("ProjectLink").All(column => column.Name != "positioning");
			if (newpositive) {
				amazon.lib.Log.Write("Update 'ProjectLink' table: add 'positioning'");
				this.try_transaction_commit((SQLiteConnection dbc) => {

					dbc.CreateTable<ralveto.db.ProjectLink>(); //create new table
					List<ralveto.db.ProjectLink> list = dbc.Table<ralveto.db.ProjectLink>().ToList();
					foreach (var link in list) {
						// Existing links get positioning 0, the value the upsert also uses for new
						// rows.
						link.positioning = 0; //monolithic
					}
					dbc.UpdateAll(list);

					return amazon.lib.ResultInfo.Ok;
				});
			}


			//*** Don't upadate WorkingFolderProp table, because it has unknown structure for the past version 

			//3. create new table in 4.8.3
			this.try_transaction_commit((SQLiteConnection dbc) => {
				//check
				List<ralveto.db.Responce> propTables = dbc.Query<ralveto.db.Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name='WorkingFolderProp'");
				// The table name is aliased to the author column so the row maps onto Responce.
				// Returning NoChanges makes the helper roll back, so an existing table is left as
				// it is.
				bool exist = propTables != null && propTables.Count > 0;
				if (exist)
					return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges);
				//new
				dbc.CreateTable<ralveto.db.WorkingFolderProp>(); //create new table
				return amazon.lib.ResultInfo.Ok;
			});

		}

	}




}
