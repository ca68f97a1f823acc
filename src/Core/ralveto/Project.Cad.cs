/*
 * Wraps CAD document content and the CAD document itself on top of the project's SQLite store.
 * CadContent keeps a deserialized VimedsLocation list and turns each index into local paths,
 * streams and existence checks. It writes index changes back to its DocumentContent row through
 * the serialized responce. Cad groups the property, user_property and body contents with a link
 * description and an ImportLocal record keyed by document id. That record is written by
 * importLocalUpdate, matched by importLocalCreate against the row with document_id 0, and dropped
 * on Remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using SQLite;
using amazon.lib;
using vim;
using ralveto.db;

namespace ralveto {
	public partial class Project {

		/// <summary>
		/// Content whose items come from a VimedsLocation list. With no location loaded it reports
		/// zero paths, so GetLocation yields null and UpdateLocation false for any index.
		/// </summary>
		public class CadContent : Content {

			/// <summary>
			/// Set only by the responce setter from the serialized location bytes, and stays null
			/// until a responce carrying a location is assigned.
			/// </summary>
			vim.VimedsLocation location = null;

			/// <summary>
			/// Out-of-range indexes return null before localPath is called. The ByIndex methods
			/// below chain on this result: first the full path, then the existence check or the
			/// stream.
			/// </summary>
			public override string LocalPathByIndex(int indx, string branchFolder = null) {
				ItemLocation location = GetLocation(indx);
				if( location == null ) return null;
				return localPath(location.file_name, branchFolder);
			}
			public override string FullLocalPathByIndex(int indx, string branchFolder = null) {
				return fullLocalPath(LocalPathByIndex(indx, branchFolder));
			}
			public override bool IsLocalExistByIndex(int indx, string branchFolder = null) {
				return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
			}
			public override Stream GetStreamByIndex(int indx, string branchFolder = null) {
				return getStream(FullLocalPathByIndex(indx, branchFolder));
			}
			/// <summary>
			/// The cloud path is the local relative path with no branch folder applied.
			/// </summary>
			public override string CloudPathByIndex(int indx) {
				return LocalPathByIndex(indx, null);
			}

			public override int Pathes() {
				return location == null ? 0 : location.list.Count;
			}

			public override ItemLocation GetLocation(int indx) {
				int size = Pathes();
				if( indx < 0 || indx >= size ) return null;
				return location.list[indx];
            }

			/// <summary>
			/// An index counts as empty when it is out of range or its entry has no file name.
			/// </summary>
			public override bool IsEmpty( int indx ) {
                ItemLocation indxLocation = GetLocation(indx);
                if( indxLocation == null ) return true;
                return String.IsNullOrEmpty(indxLocation.file_name);
			}

            /// <summary>
            /// Replaces one entry and then persists the whole list. The in-memory entry is swapped
            /// first because the responce getter used inside the transaction serializes the current
            /// list. The row is found by content_id in DocumentContent, and the result is true only
            /// when the commit reports Ok.
            /// </summary>
            public override bool UpdateLocation(int indx, ItemLocation location) {
				int size = Pathes();
				if( indx < 0 || indx >= size ) return false;

				string prevFileName = this.location.list[indx].file_name;
				this.location.list[indx] = location;

				// Logged as SIZE if the transaction fails before the row's type is read.
				DocumentContentType type = DocumentContentType.SIZE;
				ResultInfo res= project.try_transaction_commit((SQLiteConnection dbc) => {
					Responce resp = responce;
					DocumentContent row = dbc.Table<DocumentContent>().Where(row => row.id == content_id).First();
					row.location = resp.location;
					type = row.type;
					dbc.Update(row);
					return ResultInfo.Ok;
				});
				Log.Write("DocContent.UpdateLoc '{0}':'{1}' {2}", type, indx, prevFileName);
				Log.Write("                     '{0}' [{1}]", location.file_name, res);
				return res.res == Result.Ok;
			}

			/// <summary>
			/// Null bytes are compared as a null location. Bytes that fail to deserialize are
			/// logged and treated as not equal.
			/// </summary>
			public override bool IsLocalEquals(byte[] otherLocation) {
				VimedsLocation other = null;
				if( otherLocation != null ) {
					try {
						other = VimedsLocation.Deserialize(otherLocation);
					} catch( Exception ex ) {
						Log.Write(ex.ToString());
						return false;
					}
				}
				return VimedsLocation.IsLocalEquals(location,other);
			}

			/// <summary>
			/// Extends the base responce with the serialized VimedsLocation. The setter keeps the
			/// previous location when the new responce has none, so assigning a location-less
			/// responce does not clear it.
			/// </summary>
			public override Responce responce {
				get {
					Responce res = base.responce;
					if( location != null ) {
						res.location = VimedsLocation.SerializeToBytes(location);
					}
					return res;
				}
				set {
					base.responce = value;
					if( value.location != null ) {
						location = VimedsLocation.Deserialize(value.location);
					}
				}
			}


			/// <summary>
			/// Assigning through the property rather than the field runs the responce setter, which
			/// deserializes the location list.
			/// </summary>
			public CadContent(Project project, Responce responce)
				: this(project) {
				this.responce = responce;
			}

			public CadContent(Project project)
				: base(project) {
			}
		}

		public partial class Cad : Project.Document {

			public vim.ImportLocalLocation import_local { get; private set; }
			public CadContent property { get; private set; }
			public CadContent user_property { get; private set; }
			public CadContent body { get; private set; }

			public LinkLocation link { get; private set; }
			/// <summary>
			/// Content id of the link entry; link_responce carries it in place of the document's
			/// own id.
			/// </summary>
			int link_id;
			public int LinkId { get { return link_id; } }

			public override IContent Body { get { return body; } }


			/// <summary>
			/// Appends the revision ids of whichever of the three contents exist, after the base
			/// ids.
			/// </summary>
			protected override List<int> getContentRevisionIds() {
				List<int> ids = base.getContentRevisionIds();
				if( property != null ) ids.Add(property.revision_id);
				if( user_property != null ) ids.Add(user_property.revision_id);
				if( body != null ) ids.Add(body.revision_id);
				return ids;
			}

			/// <summary>
			/// Cad documents do not load or restore earlier revisions: these return null and false.
			/// </summary>
			public override IDocument SelectRevision( ProjectRev revision ) {
				return null;
			}

			public override bool RestoreRevision( ProjectRev revision ) {
				return false;
			}

			public Responce property_responce {
				get {
					return property.responce;
				}
				set {
					property.responce = value;
				}
			}

			public Responce user_property_responce {
				get {
					return user_property.responce;
				}
				set {
					user_property.responce = value;
				}
			}

			public Responce body_responce {
				get {
					return body.responce;
				}
				set {
					body.responce = value;
				}
			}

			/// <summary>
			/// Starts from the document's responce. It then overrides content_id with link_id, and
			/// location with the serialized link, or with null when no link is set.
			/// </summary>
			public Responce link_responce {
				get {
					Responce res = responce;
					res.content_id = link_id;
					if( link != null )
						res.location = LinkLocation.SerializeToBytes(link);
					else
						res.location = null;
					return res;
				}
				// A null location leaves the current link untouched, while link_id is always
				// overwritten.
				set {
					if( value.location != null )
						link = LinkLocation.Deserialize(value.location);
					link_id = value.content_id;
				}
			}

			/// <summary>
			/// True only when a body exists and each non-empty body item is either present locally
			/// or has bit 2 of cloud_flags set. The first item failing both stops the scan with
			/// false. A body with zero paths counts as existing.
			/// </summary>
			public bool IsCloudExist() {
				bool exist = true;
				if( body != null ) {
					int size = body.Pathes();
					for( int i = 0; i < size; i++ ) {
						if( !body.IsEmpty(i) &&
							!body.IsLocalExistByIndex(i) ) {
							ItemLocation bodyLoc = body.GetLocation(i);
							if( (bodyLoc.cloud_flags & 2) == 0 ) {
								exist = false;
								break;
							}
						}
					}
				} else {
					exist = false;
				}
				return exist;
			}

			/// <summary>
			/// Deletes the ImportLocal row only after the base removal succeeds; the outcome of
			/// that second transaction does not change the returned value.
			/// </summary>
			public override bool Remove() {
				bool res = base.Remove();
				if( res ) {
					if( import_local != null ) {
						project.try_transaction_commit((SQLiteConnection dbc) => {
							ImportLocal row = dbc.Table<ImportLocal>().Where(row => row.document_id == id).FirstOrDefault();
							if( row != null ) {
								dbc.Delete(row);
							}
							return ResultInfo.Ok;
						});
					}
				}
				return res;
			}

			/// <summary>
			/// Removes the document but keeps its ImportLocal row.
			/// </summary>
			public bool RemoveWithoutImport() {
				return base.Remove();
			}

			/// <summary>
			/// Paths are compared ignoring case with the invariant culture, so Models/A.IPT matches
			/// models/a.ipt.
			/// </summary>
			public bool IsLocalImported( string cad_file_path ) {
				if( import_local == null ) return false;
				return String.Compare(cad_file_path, import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase) == 0;
			}

			/// <summary>
			/// Prefers the stored ModelName description, and otherwise falls back to the file name
			/// of the last path element.
			/// </summary>
			public string GetModelName() {
				return GetDesc(Constants.ModelName) ?? Path.GetFileName( path.LastOrDefault() );
			}
			public void UpdateModelName( string modelName ) {
				SetDesc(Constants.ModelName, modelName);
			}

			/// <summary>
			/// Scores a candidate by the length of the case-sensitive common prefix of the model
			/// name and the file name. Example: model 'Bracket_v2' and file 'Bracket_v3.ipt' share
			/// 'Bracket_v', so the score is 9. 'Gear' and 'Gearbox' share only 4 characters and
			/// score 0.
			/// </summary>
			public int GetImportCandidateSimilarity( string cad_file_name ) {
				String model_name = GetModelName();
				int len = 0;
				for( int i = Math.Min(model_name.Length, cad_file_name.Length), j = 0; j < i; j++ )
					if( model_name[j] == cad_file_name[j] )
						len++;
					else
						break;
				// Prefixes shorter than five characters are treated as no match.
				return len >= 5 ? len : 0;
			}

			/// <summary>
			/// Logs the project and the import record for an add or an update. The two parameter
			/// blocks are detached so that the record's JSON omits them, and each is then logged on
			/// its own line.
			/// </summary>
			public static void logImportLocalUpdate( Project project, int doc_id, bool update, ImportLocalLocation importLocalLocation ) {

				// пропустим для лога
				vim.ExportParams export_params = importLocalLocation.export_params;
				vim.CadMergeData mergeParams = importLocalLocation.scene_merge_params;

				try {
					ProjectReference proj_ref = project.GetProjectReference();
					Log.Write("Project: title='{0}', folder='{1}' {2}",
						project.Title, proj_ref.FolderName, (!string.IsNullOrEmpty(proj_ref.BucketName)) ? ", bucketName: " + proj_ref.BucketName : "");

					importLocalLocation.export_params = null;
					importLocalLocation.scene_merge_params = null;
					Log.Write("importLocal.{0}: docId={1},\n  {2}", (update) ? "Update" : "Add", doc_id, LitJson.JsonMapper.ToJson(importLocalLocation));

					Log.Write("exportParams: " + ((export_params != null) ? LitJson.JsonMapper.ToJson(export_params) : "null"));
					Log.Write("mergeParams: " + ((mergeParams != null) ? LitJson.JsonMapper.ToJson(mergeParams) : "null"));
				} catch( Exception ex ) {
					Log.Write("{0}", ex.ToString());
				} finally {
					// Runs even when serialization or logging throws, so the caller's object
					// always gets both parameter blocks back.
					importLocalLocation.export_params = export_params;
					importLocalLocation.scene_merge_params = mergeParams;
				}
			}

			/// <summary>
			/// Upserts the ImportLocal row for doc_id on the caller's connection, so it joins
			/// whatever transaction the caller holds. product_ver is stamped before serializing so
			/// that the stored bytes carry it.
			/// </summary>
			internal static void importLocalUpdate( Project project, SQLiteConnection dbc, int doc_id, ImportLocalLocation importLocalLocation ) {
				ImportLocal row = dbc.Table<ImportLocal>().Where(row => row.document_id == doc_id).FirstOrDefault();
				importLocalLocation.product_ver = Utils.ProductVer;
				if( row != null ) {
					row.location = vim.ImportLocalLocation.SerializeToBytes(importLocalLocation);
					dbc.Update(row);
					logImportLocalUpdate(project, doc_id, true, importLocalLocation);
				} else {
					row = new ImportLocal();
					row.document_id = doc_id;
					row.location = vim.ImportLocalLocation.SerializeToBytes(importLocalLocation);
					dbc.Insert(row);
					logImportLocalUpdate(project, doc_id, false, importLocalLocation);
				}
			}

			/// <summary>
			/// Deletes the row with document_id 0, the same row importLocalCreate checks for a
			/// reusable record.
			/// </summary>
			internal static void importLocalClearTmp( SQLiteConnection dbc ) {
				ImportLocal row = dbc.Table<ImportLocal>().Where(row => row.document_id == 0).FirstOrDefault();
				if( row != null ) {
					dbc.Delete<ImportLocal>(row.id);
				}
			}

			/// <summary>
			/// Returns the record stored under document_id 0 when it matches all three arguments,
			/// and otherwise a new record with commit set. Matching is exact and case-sensitive for
			/// cad_id and cad_file_path, unlike IsLocalImported.
			/// </summary>
			public vim.ImportLocalLocation importLocalCreate( int cad_host_app_id, string cad_id, string cad_file_path ) {
				vim.ImportLocalLocation ExportLocalLocation = null;
				// The rollback transaction is used only to read; nothing is written here.
				project.try_transaction_rollback((SQLiteConnection dbc) => {
					ImportLocal row = dbc.Table<ImportLocal>().Where(row => row.document_id == 0).FirstOrDefault();
					if( row != null && row.location != null ) {
						vim.ImportLocalLocation loc = vim.ImportLocalLocation.Deserialize(row.location);
						if( loc.cad_host_app_id == cad_host_app_id &&
							String.Equals(loc.cad_id, cad_id) &&
							String.Equals(loc.cad_file_path, cad_file_path) ) {
							ExportLocalLocation = loc;
						}
					}
					return ResultInfo.Ok;
				});

				if( ExportLocalLocation != null ) return ExportLocalLocation;

				ExportLocalLocation = new vim.ImportLocalLocation();
				ExportLocalLocation.cad_host_app_id = cad_host_app_id;
				ExportLocalLocation.cad_id = cad_id;
				ExportLocalLocation.cad_file_path = cad_file_path;
				ExportLocalLocation.commit = true;
				return ExportLocalLocation;
			}
		}
	}
}
