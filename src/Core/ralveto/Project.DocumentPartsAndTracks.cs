/*
 * Defines the path-description layer shared by project documents and the document part, thumbnail
 * and track types built on it. Document converts between its fields and a Responce, whose location
 * bytes hold the serialized path, tags and description. The derived types extend the same getter
 * and setter with their own fields, calling the base first. DocumentPart redirects saving, removal
 * and revision queries to DocumentPartContent rows when IsPart is set. Trumb and TrackContent map
 * item indexes to content subtypes and rewrite their content row on UpdateLocation, and Track
 * restores a revision by appending copies of older content rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using SQLite;
using amazon.lib;
using vim;
using ralveto.db;
using System.Security.Cryptography;
using static ralveto.Project;

namespace ralveto {
	public partial class Project : IEnumerable<ProjectEntry>, IDisposable {

		// Description Data Document
		public abstract partial class Document : Project.IDocument {

			public Document( Project project ) {
				this.project = project;
			}
			/// <summary>
			/// Packs the identity fields into the responce. When a path is set, it also packs a
			/// PathLocation of path, tags and desc into the location bytes; without a path the
			/// location stays null.
			/// </summary>
			public virtual Responce responce {
				get {
					Responce responce = new Responce {
						id = id,
						uuid = uuid,
						external_uuid = external_uuid,
						project_revision_id = path_revision_id
					};
					if( path != null ) responce.location = PathLocation.SerializeToBytes(new PathLocation() { items = path, tags = tags, desc = desc });
					responce.sub_type = path_sub_type;
					return responce;
				}
				set {
					id = value.id;
					uuid = value.uuid;
					external_uuid = value.external_uuid;
					path_revision_id = value.project_revision_id;
					if( value.location != null ) {
						// The raw bytes are kept so that DocumentPart.SaveChanges can tell whether
						// the re-serialized path differs from what was loaded.
						path_location_origin = value.location;

						PathLocation location = PathLocation.Deserialize(value.location);
						path = location.items;
						tags = location.tags;
						desc = location.desc;
					}
					path_sub_type = value.sub_type;
					// Author and creation time are read only while author is still null, from the
					// ProjectRev named by created_project_revision_id, under a lock on the shared
					// connection. If no such revision exists, First throws; the exception is
					// logged and author stays null.
					if( author == null ) {
						lock( project.sqliteConnection ) {
							try {
								ProjectRev projectRev = project.sqliteConnection.Table<ProjectRev>().Where(row => row.id == value.created_project_revision_id).First();
								if( projectRev != null ) {
									author = projectRev.author;
									created = projectRev.created;
								}
							} catch( Exception ex ) {
								Log.Write(ex.ToString());
							}
						}
					}
				}
			}
		}

		public struct DocumentChange {
			public Project.IDocument doc { get; set; }
			public Field fields { get; set; }

			/// <summary>
			/// Bit flags, so a change to both path and body is Path | Body, value 3.
			/// </summary>
			[Flags]
			public enum Field {
				None = 0,
				Path = 1,
				Body = 2,
			}

			/// <summary>016's names of the Field bits: a new body, and changed details (name, path).</summary>
			public static class Bits {
				public const Field Body = Field.Body;
				public const Field Details = Field.Path;
			}

			/// <summary>016's names of the Field bits: the document's name (path) and a new revision of its body.</summary>
			public static class Fields {
				public const Field DOC_NAME = Field.Path;
				public const Field DOC_REVISION = Field.Body;
			}
		}

		public abstract class DocumentPart : Document {

			#region serailize route String <=> object

			public int part_id { get; protected set; }
			public string part_uuid { get; protected set; }
			public string part_external_uuid { get; protected set; }
			public string doc_author { get; protected set; }

			/// <summary>
			/// Parts identify themselves by part_external_uuid, whole documents by external_uuid.
			/// </summary>
			public override string UUID { get { return IsPart ? part_external_uuid : external_uuid; } }

			/// <summary>
			/// Depth-first, pre-order search for the first node that is visible and whose SceneName
			/// equals docId, returning that node's transform. An invisible match is skipped, but
			/// its children are still searched. Example: an invisible root 'A' with children B and
			/// a visible 'A' returns the second child's transform.
			/// </summary>
			protected vim.Transform_d traverseVisibleVimeds( vim.VimedTreeNode node, string docId ) {
				if( node == null )
					return null;
				else if( !node.invisible && node.SceneName == docId )
					return node.transform;
				else if( node.childs == null )
					return null;
				else {
					foreach( VimedTreeNode c in node.childs ) {
						Transform_d res = traverseVisibleVimeds(c, docId);
						if( res != null ) return res;
					}
					return null;
				}
			}

			/// <summary>
			/// Takes the first available transform: the matching visible node of the link tree,
			/// then the node bound to sceneBind when it is nonzero, then identity. The chosen
			/// transform then receives the project-location offsets from the scene descriptions.
			/// </summary>
			protected Transform_d GetLinkTransform( LinkLocation link, bool existBind, UInt64 sceneBind, String docId ) {
				Transform_d t = null;
				if( link != null ) {
					Transform_d tf = traverseVisibleVimeds(link.root, docId);
					if( tf != null )
						t = new Transform_d(tf);
				}
				if( t == null && sceneBind != 0 ) {
					vim.VimedTreeNode node = project.Prj4_GetBind3d(sceneBind); // First
					if( node != null )
						t = new Transform_d(node.transform);
				}

				if( t == null ) t = vim.Transform_d.CreateIdentity();

				SceneDesc sceneDesc = project.Prj4_GetSceneDesc();
				if( sceneDesc != null ) {
					// Traced outcomes: with apply_project_location set and no bind, the oldest
					// scene's offset is applied with false, then the current scene's with true.
					// With a bind, only the current scene's offset is applied, with true. With
					// neither, nothing changes.
					if( sceneDesc.Data.apply_project_location && !existBind ) {
						SceneDesc oldestScene = project.Prj4_GetOldestSceneDesc();
						if( oldestScene != null )
							oldestScene.Data.ApplyProjectLocationAsFarOffset(t, false);
					}

					if( sceneDesc.Data.apply_project_location | existBind )
						sceneDesc.Data.ApplyProjectLocationAsFarOffset(t, true);
				}
				return t;
			}

			/// <summary>
			/// Writes content of one type for this part in the current revision. If the latest
			/// content of that type already belongs to the current revision, its row is updated in
			/// place. Otherwise a new row carrying over sub_type is inserted for the current
			/// revision, so earlier revisions keep their rows.
			/// </summary>
			protected bool saveChangesDocumentPartContent(DocumentContentType content_type, Responce res) {
				// Nothing is written while the main revision is current, and the caller sees
				// false.
				if( project.CurrentProjectRevIsMain() ) return false;

				return project.try_transaction_commit((SQLiteConnection dbc) => {
					Responce resp = project.queryDocumentPartContent(part_id, content_type, null);
					if( resp.project_revision_id == project.currentProjectRev.id ) {

						DocumentPartContent row = dbc.Table<DocumentPartContent>().Where(row => row.id == resp.content_id).First();
						row.location = res.location;
						dbc.Update(row);
					} else {
						DocumentPartContent row = new DocumentPartContent {
							uuid = Guid.NewGuid().ToString("N"),
							type = content_type,
							sub_type = resp.sub_type,
							document_part_id = part_id,
							project_revision_id = project.currentProjectRev.id,
							location = res.location
						};
						dbc.Insert(row);
					}
					return ResultInfo.Ok;
				}).IsOk;
			}

			#endregion // serailize route String <=> object

			#region IDocument

			/// <summary>
			/// For parts, the path is saved only when its serialized bytes differ from those last
			/// loaded or saved. After a successful write, the origin bytes and path_revision_id
			/// move to the current revision, and the documents cache is told the path changed.
			/// </summary>
			public override bool SaveChanges() {
				if( IsPart ) {
					Responce res = responce;
					if( Utils.IsEquals(path_location_origin, res.location) )
						return false;

					bool ok = saveChangesDocumentPartContent(DocumentContentType.path, res);

					if( ok ) {
						path_location_origin = res.location;
						path_revision_id = project.currentProjectRev.id;
						project.documentsCacheChange(UUID, this, DocumentChange.Field.Path, true);
					}
					return ok;
				}
				return base.SaveChanges();
			}

			/// <summary>
			/// A part is removed through the project's part removal, not through the whole-document
			/// removal.
			/// </summary>
			public override bool Remove() {
				if( IsPart ) return project.removeDocumentPart(part_id, this);
				return base.Remove();
			}

			/// <summary>
			/// Lists the distinct project revisions, numbered up to the current one, in which this
			/// part has any content row. The query runs in a rollback transaction, so it only
			/// reads.
			/// </summary>
			public override List<ProjectRev> Revisions() {
				if( IsPart ) {
					List<ProjectRev> lst = new List<ProjectRev>();
					project.try_transaction_rollback((SQLiteConnection dbc) => {
						ProjectRev cur = project.currentProjectRev;
						var lst_t = dbc.Query<ProjectRev>(
							"SELECT DISTINCT pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, pr.branch_folder AS branch_folder, pr.number AS number, pr.author AS author, pr.created AS created, pr.notes AS notes, pr.description as description, pr.project_version AS project_version, pr.home_viewpoint_uuid AS home_viewpoint_uuid " +
							"FROM DocumentPartContent dpc " +
							"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +
							"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
							"WHERE pr.number <= ? AND dp.id == ? "
							, cur.number, part_id);
						foreach( var r in lst_t ) {
							lst.Add(r);
						}
						return ResultInfo.Ok;
					});
					return lst;
				}
				return base.Revisions();
			}

			/// <summary>
			/// Same query, restricted to content rows of the given type.
			/// </summary>
			public override List<ProjectRev> Revisions( DocumentContentType documentContentType) {
				if( IsPart ) {
					List<ProjectRev> lst = new List<ProjectRev>();
					project.try_transaction_rollback((SQLiteConnection dbc) => {
						ProjectRev cur = project.currentProjectRev;
						var lst_t = dbc.Query<ProjectRev>(
							"SELECT DISTINCT pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, pr.branch_folder AS branch_folder, pr.number AS number, pr.author AS author, pr.created AS created, pr.notes AS notes, pr.description as description, pr.project_version AS project_version, pr.home_viewpoint_uuid AS home_viewpoint_uuid " +
							"FROM DocumentPartContent dpc " +
							"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +
							"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
							"WHERE pr.number <= ? AND dp.id == ? AND dpc.type == ? "
							, cur.number, part_id, documentContentType);
						foreach( var r in lst_t ) {
							lst.Add(r);
						}
						return ResultInfo.Ok;
					});
					return lst;
				}
				return base.Revisions(documentContentType);
			}


			/// <summary>
			/// Allowed only on a viewer branch. Every content row of this part in the current
			/// revision is deleted, then UpdateAfterSynk refreshes the document from what remains.
			/// </summary>
			public override bool RemoveViewerRevision() {
				if( IsPart ) {
					if( project.currentProjectRev.branch_type != ProjectBranchType.viewer )
						return false;

					ResultInfo res = project.try_transaction_commit((SQLiteConnection dbc) => {
						ProjectRev cur = project.currentProjectRev;
						TableQuery<DocumentPartContent> crev = dbc.Table<DocumentPartContent>()
							.Where(row => row.document_part_id == part_id && row.project_revision_id == cur.id);
						if( crev != null ) {
							foreach( var a in crev ) {
								dbc.Delete<DocumentPartContent>(a.id);
							}
						}
						return ResultInfo.Ok;
					});
					if( res.IsOk )
						UpdateAfterSynk();
					return res.IsOk;
				}
				return base.RemoveViewerRevision();
			}

			#endregion // IDocument

			/// <summary>
			/// Adds the part fields to the base responce. The setter must run the base setter
			/// first, because for whole documents doc_author copies the author that setter looks
			/// up.
			/// </summary>
			public override Responce responce {
				get {
					Responce res = base.responce;
					res.isPart = IsPart;
					res.part_id = part_id;
					res.part_uuid = part_uuid;
					res.part_external_uuid = part_external_uuid;
					return res;
				}
				set {
					base.responce = value;
					IsPart = value.isPart;
					part_id = value.part_id;
					part_uuid = value.part_uuid;
					part_external_uuid = value.part_external_uuid;
					// For parts, the document's author comes from the ProjectRev of
					// doc_created_project_revision_id, looked up only while doc_author is null.
					// Lookup failures are logged and leave it null.
					if( IsPart ) {
						if( doc_author == null ) {
							lock( project.sqliteConnection ) {
								try {
									ProjectRev projectRev = project.sqliteConnection.Table<ProjectRev>().Where(row => row.id == value.doc_created_project_revision_id).First();
									if( projectRev != null ) {
										doc_author = projectRev.author;
									}
								} catch( Exception ex ) {
									Log.Write(ex.ToString());
								}
							}
						}
					} else {
						doc_author = author;
					}
				}
			}

			protected DocumentPart( Project project ) : base(project) {
			}
		}

		/// <summary>
		/// Thumbnail content with a single item at index 0, mapped to the Preview subtype.
		/// </summary>
		public class Trumb : Content {
			ItemsLocation location = null;

			/// <summary>
			/// Preview resolves to '.thumb/' plus the first item's file name, normalised, and any
			/// other subtype has no path. Example: a file 'p.png' gives '.thumb/p.png' before
			/// normalising.
			/// </summary>
			protected override string commonPath( ContentSubtype subtype ) {
				string cloud;
				switch( subtype ) {
				case ContentSubtype.Preview:
					cloud = ".thumb/" + location.items[0].file_name;
					break;
				default:
					return null;
				}
				return Utils.PathNormalise(cloud);
			}

			protected override ContentSubtype contentSubtypeByIndx( int indx ) {
				switch( indx ) {
				case 0: return ContentSubtype.Preview;
				}
				return ContentSubtype.NumElems;
			}

			/// <summary>
			/// Reports one item even before a location is loaded.
			/// </summary>
			public override int Pathes() {
				return 1;
			}

			public override ItemLocation GetLocation( int indx ) {
				if( indx < 0 || indx > 0 )
					return null;

				return location.items[indx];
			}

			/// <summary>
			/// Writes the serialized locations to the Content table row for content_id under the
			/// connection lock. When a transaction is already open, the write joins it and neither
			/// commits nor rolls back. Otherwise it runs its own transaction and rolls back on
			/// failure. Errors are logged and return false.
			/// </summary>
			public override bool UpdateLocation( int indx, ItemLocation location ) {
				if( indx < 0 || indx > 0 )
					return false;

				this.location.items[indx] = location;

				lock( project.sqliteConnection ) {
					SQLiteConnection dbc = project.sqliteConnection;
					bool beginTransaction = dbc.IsInTransaction;
					try {
						if( !beginTransaction )
							dbc.BeginTransaction();

						Responce resp = responce;
						ralveto.db.Content row = dbc.Table<ralveto.db.Content>().Where(row => row.id == content_id).First();
						row.location = resp.location;
						dbc.Update(row);

						if( !beginTransaction )
							dbc.Commit();
						return true;
					} catch( Exception ex ) {
						if( !beginTransaction ) {
							try {
								dbc.Rollback();
							} catch { }
						}
						Log.Write(ex.ToString());
					}
				}
				return false;
			}

			public override bool IsLocalEquals( byte[] otherLocation ) {
				ItemsLocation other = null;
				if( otherLocation != null ) {
					try {
						other = ItemsLocation.Deserialize(otherLocation);
					} catch( Exception ex ) {
						Log.Write(ex.ToString());
						return false;
					}
				}
				return ItemsLocation.IsLocalEquals(location, other);
			}

			/// <summary>
			/// The location bytes replace the base ones only when a location is loaded, and a
			/// responce without bytes keeps the current location.
			/// </summary>
			public override Responce responce {
				get {
					Responce res = base.responce;
					if( location != null ) res.location = ItemsLocation.SerializeToBytes(location);
					return res;
				}
				set {
					base.responce = value;
					if( value.location != null ) location = ItemsLocation.Deserialize(value.location);
				}
			}

			public Trumb(Project project, Responce responce)
				: this(project) {
				this.responce = responce;
			}

			public Trumb(Project project)
				: base(project) {
			}
		}

		/// <summary>
		/// Track content with up to three items: index 0 is the preview, 1 the track and 2 the
		/// sound. Each subtype's path is built from the location-level file_name.
		/// </summary>
		public class TrackContent : Content {

			TrackLocation location = null;

			public int DurationMS { get; set; }
			public string FirstFrame { get; set; }

			/// <summary>
			/// Example: a file_name of 'run.mp4' gives '.tracks/.thumbnails/run.mp4',
			/// '.tracks/run.mp4' and '.sounds/run.mp4' for the three subtypes, before
			/// normalisation.
			/// </summary>
			protected override string commonPath( ContentSubtype subtype ) {
				string cloud;
				switch( subtype ) {
				case ContentSubtype.Preview:
					cloud = Path.Combine(".tracks/.thumbnails", location.file_name);
					break;
				case ContentSubtype.Track:
					cloud = Path.Combine(".tracks", location.file_name);
					break;
				case ContentSubtype.Sound:
					// With exactly two items there is no sound item, so the sound subtype has no
					// path.
					if( location.items.Count == 2 ) return null;
					cloud = Path.Combine(".sounds", location.file_name);
					break;
				default:
					return null;
				}
				return Utils.PathNormalise(cloud);
			}

			public override int Pathes() {
				return location.items.Count;
			}

			protected override ContentSubtype contentSubtypeByIndx( int indx ) {
				switch( indx ) {
				case 0: return ContentSubtype.Preview;
				case 1: return ContentSubtype.Track;
				case 2: return ContentSubtype.Sound;
				}
				return ContentSubtype.NumElems;
			}

			public override ItemLocation GetLocation( int indx ) {
				if( indx < 0 || indx >= location.items.Count )
					return null;

				return location.items[indx];
			}

			public override bool UpdateLocation( int indx, ItemLocation location ) {
				// Only indexes up to 2 that exist in the item list are accepted.
				if( indx < 0 || indx > 2 || indx >= this.location.items.Count )
					return false;

				this.location.items[indx] = location;
				// The responce getter serializes the updated list, so the replaced entry is in the
				// bytes written to the DocumentContent row.
				return project.try_transaction_commit((SQLiteConnection dbc) => {
					Responce resp = responce;
					DocumentContent row = dbc.Table<DocumentContent>().Where(row => row.id == content_id).First();
					row.location = resp.location;
					dbc.Update(row);
					return ResultInfo.Ok;
				}).IsOk;
			}

			public override bool IsLocalEquals( byte[] otherLocation ) {
				TrackLocation other = null;
				if( otherLocation != null ) {
					try {
						other = TrackLocation.Deserialize(otherLocation);
					} catch( Exception ex ) {
						Log.Write(ex.ToString());
						return false;
					}
				}
				return TrackLocation.IsLocalEquals(location, other);
			}

			/// <summary>
			/// Unlike CadContent, an existing entry counts as non-empty even without a file name.
			/// </summary>
			public override bool IsEmpty( int indx ) {
				ItemLocation indxLocation = GetLocation(indx);
				if( indxLocation == null ) return true;
				return false;
			}

			/// <summary>
			/// DurationMS and FirstFrame are stored inside the serialized location. The getter
			/// copies them in before serializing, and the setter reads them back after
			/// deserializing.
			/// </summary>
			public override Responce responce {
				get {
					Responce res = base.responce;
					if( location != null ) {
						location.durationMS = DurationMS;
						location.firstFrame = FirstFrame;
						res.location = TrackLocation.SerializeToBytes(location);
					}
					return res;
				}
				set {
					base.responce = value;
					if( value.location != null ) {
						location = TrackLocation.Deserialize(value.location);
						DurationMS = location.durationMS;
						FirstFrame = location.firstFrame;
					}
				}
			}

			public TrackContent(Project project, Responce responce)
				: this(project) {
				this.responce = responce;
			}

			public TrackContent(Project project)
				: base(project) {
			}
		}

		/// <summary>
		/// Document whose body is a TrackContent; revisions are restored by appending copies of
		/// older content rows to the current revision.
		/// </summary>
		public class Track : Document {

			public TrackContent body { get; private set; }

			public override IContent Body { get { return body; } }

			protected override List<int> getContentRevisionIds() {
				List<int> ids = base.getContentRevisionIds();
				if( Body != null ) ids.Add(Body.revision_id);
				return ids;
			}

			/// <summary>
			/// Loads the track with the same external_uuid as it was in the given revision.
			/// </summary>
			public override IDocument SelectRevision( ProjectRev revision ) {
				return project.Prj4_GetTrack(external_uuid, revision);
			}

			/// <summary>
			/// Looks up the path and body content as of the given revision. If either is missing,
			/// nothing is inserted and the result is false, though the transaction itself reports
			/// Ok. Each content whose id differs from the current one is copied into a new row
			/// under the current revision, so history is appended rather than rewritten. Example:
			/// if only the body changed since that revision, one body row is inserted.
			/// </summary>
			public override bool RestoreRevision( ProjectRev revision ) {
				if( !base.RestoreRevision(revision) ) return false;

				bool res = true;
				ResultInfo ri = project.try_transaction_commit((SQLiteConnection dbc) => {
					Responce path = project.queryDocumentContent(id, DocumentContentType.path, revision);
					if( path == null || path.location == null ) {
						res = false;
						return ResultInfo.Ok;
					}

					Responce body = project.queryDocumentContent(id, DocumentContentType.body, revision);
					if( body == null || body.location == null ) {
						res = false;
						return ResultInfo.Ok;
					}

					Responce pathNow = project.queryDocumentContent(id, DocumentContentType.path, null);
					if( path.content_id != pathNow.content_id ) {
						dbc.Insert(new DocumentContent {
							uuid = Guid.NewGuid().ToString("N"),
							document_id = id,
							project_revision_id = project.currentProjectRev.id,
							type = DocumentContentType.path,
							location = path.location
						});
					}
					Responce oldBody = project.queryDocumentContent(id, DocumentContentType.body, null);
					if( body.content_id != oldBody.content_id ) {
						dbc.Insert(new DocumentContent {
							uuid = Guid.NewGuid().ToString("N"),
							document_id = id,
							project_revision_id = project.currentProjectRev.id,
							type = DocumentContentType.body,
							location = body.location
						});
					}

					return ResultInfo.Ok;
				});
				// Both the lookup outcome and the transaction must succeed before the revision is
				// selected.
				res = res && ri.IsOk;
				if( res ) SelectRevision(revision);
				return res;
			}

			/// <summary>
			/// After a sync, a track with no path content in the viewed state is removed from the
			/// documents cache.
			/// </summary>
			public override void UpdateAfterSynk() {
				project.try_transaction_rollback((SQLiteConnection dbc) => {
					Responce res = project.queryViewDocumentContent(id, DocumentContentType.path, null);
					if( res == null || res.location == null ) {
						project.documentsCacheRemove(external_uuid, this, true);
					}
					return ResultInfo.Ok;
				});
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
			/// Sets the document fields through the responce setter; the body is filled separately
			/// through body_responce.
			/// </summary>
			public Track(Project project, Responce responce)
				: this(project) {
				this.responce = responce;
			}

			public Track(Project project)
				: base(project) {
				// The body exists from construction, so getContentRevisionIds and body_responce
				// have a body to use before any content is assigned.
				body = new TrackContent(project);
			}
		}
	}
}
