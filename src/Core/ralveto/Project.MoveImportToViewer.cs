/*
 * Merges an import-branch project revision into a viewer-branch revision and moves the imported
 * files on disk. Inside one database transaction it reassigns or deletes Content, DocumentContent
 * and DocumentPartContent rows from `from` to `to`, resolving each clash by comparing sub_type and
 * location. It also removes duplicate part bodies, reconciles the home viewpoint and deletes the
 * `from` revision. Every row that moves and has a location yields a content object in
 * move_contents, and those files are then moved from the old branch folder to the new one. The
 * memDB views are rebuilt right before the queries that read them, so those calls must stay in
 * that order. When running under Unity, it refreshes documents, lists and events after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ralveto
{
	public partial class Project : System.Collections.Generic.IEnumerable<ProjectEntry>, System.Collections.IEnumerable, System.IDisposable
	{
		/// <summary>
		/// Returns WrongParameters unless `from` is an import branch and `to` is a viewer branch.
		/// It returns the transaction result when that is not Ok, and Ok otherwise.
		/// </summary>
		protected amazon.lib.ResultInfo moveImportToViewer(ralveto.db.ProjectRev from, ralveto.db.ProjectRev to, vim.MoveImportToViewerArgs moveImportToViewerArgs)
		{
			if (from.branch_type != ralveto.db.ProjectBranchType.import || to.branch_type != ralveto.db.ProjectBranchType.viewer)
				return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);

			// These two flags are set inside the transaction and raise the matching notifications
			// after the commit.
			bool editorSettingsChanged = false;
			bool viewerSceneChanged = false;
			// Stays null outside Unity, which turns addChangedDocument into a no-op and skips the
			// whole post-commit refresh at the end.
			Dictionary<string, Project.IDocument> changes = null;
			// Maps each removed document or part uuid to its cached object. The value is null when
			// the object is not cached.
			Dictionary<string, Project.IDocument> removes = new Dictionary<string, Project.IDocument>();
			// A snapshot of the home viewpoint, compared by reference at the end to decide whether
			// opHomeViewPointChanged fires.
			ViewPoint home_viewpoint = null;

			// Bit test on the runtime flags, so Unity combined with other runtimes also counts.
			if ((vim.HostApp.runtime & vim.HostApp.Runtime.Unity) != 0)
			{
				changes = new Dictionary<string, Project.IDocument>();
				home_viewpoint = HomeViewPoint;
			}

			// Records a uuid once, and only when documents_cache already holds that document;
			// uncached documents are ignored.
			var addChangedDocument = new Action<string>((uuid) =>
			{
				if (changes != null)
					if (!changes.ContainsKey(uuid))
					{
						Project.IDocument d;
						if (documents_cache.TryGetValue(uuid, out d))
							changes.Add(uuid, d);
					}
			});

			// Records every uuid, even uncached ones with a null value, so the home-viewpoint
			// check later in the transaction still sees parts that were never loaded.
			var addRemovedDocument = new Action<string>((uuid) =>
			 {
				 if (!removes.ContainsKey(uuid))
				 {
					 Project.IDocument d;
					 if (documents_cache.TryGetValue(uuid, out d))
						 removes.Add(uuid, d);
					 else
						 removes.Add(uuid, null);
				 }
			 });

			// Collects content objects whose files must be moved after all row changes are done.
			var move_contents = new List<Project.IContent>();
			string from_folder = null;

			// Saved so the flag can be restored after the lock, whether or not the transaction
			// succeeds.
			var old_documents_cache_enabled = documents_cache_enabled;
			// disable document caching
			documents_cache_enabled = false;
			amazon.lib.ResultInfo trans_res = amazon.lib.ResultInfo.Ok;

			// All database and memDB work runs under the connection lock.
			lock (sqliteConnection)
			{
				memDB.checkInit();
				// Views are invalidated and IsIgnoreChanges stays set while rows are rewritten.
				// Both are reset once the transaction returns.
				memDB.InvalidAll();

				memDB.IsIgnoreChanges = true;

				// The lambda's return value becomes trans_res. File-move errors from the end of
				// the lambda are returned this way too.
				trans_res = try_transaction_commit((dbc) =>
				{

					// This CAD-import block runs only when an imported CAD document id is given.
					if (moveImportToViewerArgs.imported_cad_id != 0)
					{
						// Without Edit3d, import content rows of all other documents are dropped.
						// With Append3d they are dropped only when the document's creating
						// revision has a different author. For example, a row whose revision
						// author equals CurrentUserEMail, ignoring case, is kept.
						if (!IsEnable(vim.Marker.OP.Edit3d))
						{
							var queryResult = dbc.Table<ralveto.db.DocumentContent>().Where(row => (row.project_revision_id == from.id && row.document_id != moveImportToViewerArgs.imported_cad_id));

							if (queryResult != null)
								foreach (var item in queryResult)
								{
									if (!IsEnable(vim.Marker.OP.Append3d))
									{
										dbc.Delete<db.DocumentContent>(item.id);
									}
									else
									{
										ralveto.db.Document _doc = dbc.Table<ralveto.db.Document>().Where(row => row.id == item.document_id).FirstOrDefault();
										ralveto.db.ProjectRev originalRev = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.id == _doc.created_project_revision_id).FirstOrDefault();

										if (!string.Equals(vim.UserInfo.CurrentUserEMail, originalRev.author, StringComparison.InvariantCultureIgnoreCase))
										{
											dbc.Delete<db.DocumentContent>(item.id);
										}
									}
								}
						}

						// Looks for body rows of the imported CAD document inside the import
						// revision.
						var query_selectCadBody =
							dbc.Table<ralveto.db.DocumentContent>().Where(row =>
							(
							row.project_revision_id == from.id
							&& row.document_id == moveImportToViewerArgs.imported_cad_id
							&& row.type == ralveto.db.DocumentContentType.body
							));

						// With no CAD body present, the first e_settings and scene_desc Content
						// rows of the import are deleted.
						if (query_selectCadBody == null || query_selectCadBody.Count() == 0)
						{
							// удаляем тот редактор, что в cad
							var query = dbc.Table<ralveto.db.Content>().Where(row =>
							(row.project_revision_id == from.id
							&& row.content_type == ralveto.db.ContentType.e_settings
							)).FirstOrDefault();
							if (query != null) dbc.Delete<ralveto.db.Content>(query.id);

							// удаляем сам 3d что в cad
							query = dbc.Table<ralveto.db.Content>().Where(row =>
							(
							row.project_revision_id == from.id
							&& row.content_type == ralveto.db.ContentType.scene_desc)).FirstOrDefault();
							if (query != null) dbc.Delete<ralveto.db.Content>(query.id);
						}

						// Without EditViewpoints, every view-part content row of the import is
						// deleted. Parts created in the import are deleted as well.
						if (!IsEnable(vim.Marker.OP.EditViewpoints))
						{
							var queryResult = queryDocumentPartsRevision(ralveto.db.DocumentPartType.view, from);
							if (queryResult != null && queryResult.Count > 0)
							{
								// A part may have several content rows, so the set keeps each part
								// id to one delete.
								HashSet<Int32> ids_to_delete = new HashSet<int>();
								foreach (var item in queryResult)
								{
									// This is cleared only in memory. It stops the removed view
									// from being adopted as home later in this transaction.
									if (from.home_viewpoint_uuid == item.part_external_uuid)
										from.home_viewpoint_uuid = null;

									if (item.created_project_revision_id == from.id)
									{
										if (!ids_to_delete.Contains(item.part_id))
											ids_to_delete.Add(item.part_id);
									}

									dbc.Delete<db.DocumentPartContent>(item.content_id);
								}
								foreach (var item in ids_to_delete)
								{
									dbc.Delete<db.DocumentPart>(item);
								}
							}
						}

					}



					// A v_scene_definition in the import means the whole viewer scene is replaced.
					// All viewer Content rows of types below v_scene_SIZE are deleted, then the
					// import's rows in that range are moved over.
					ralveto.db.Content query_scene_definition = dbc.Table<ralveto.db.Content>().Where(row =>
						(row.project_revision_id == from.id
						&& row.content_type == ralveto.db.ContentType.v_scene_definition
						)).FirstOrDefault();
					if (query_scene_definition != null)
					{
						//clear viewer data
						var queryResult = dbc.Table<ralveto.db.Content>().Where(row =>
							(row.project_revision_id == to.id
							&& row.content_type < ralveto.db.ContentType.v_scene_SIZE)
						);
						if (queryResult != null)
							foreach (var item in queryResult)
							{
								dbc.Delete<ralveto.db.Content>(item.id);
							}

						// move import 3d to viewer data
						var query = dbc.Table<ralveto.db.Content>().Where(row => (row.project_revision_id == from.id && row.content_type < ralveto.db.ContentType.v_scene_SIZE));
						foreach (var item in query)
						{
							item.project_revision_id = to.id;
							dbc.Update(item);

							if (item.location != null)
							{
								var content = createContent(item);
								if (content != null) move_contents.Add(content);
							}
						}

						viewerSceneChanged = true;
					}

					// Checked once before the loop: whether the viewer already has a thumbnail. If
					// it does, every import thumb is dropped.
					ralveto.db.Responce responce = queryContent(ralveto.db.ContentType.thumb, to);

					// Content types above v_scene_SIZE are matched one per type. An import row
					// whose location equals the viewer row's is deleted. Otherwise the viewer row
					// is deleted and the import row takes its place.
					var importContents = dbc.Table<ralveto.db.Content>().Where(row => (row.project_revision_id == from.id && row.content_type > ralveto.db.ContentType.v_scene_SIZE));
					if (importContents != null)
						foreach (var item in importContents)
						{
							if (item.content_type == ralveto.db.ContentType.thumb)
							{
								if (responce != null)
								{
									dbc.Delete<ralveto.db.Content>(item.id);
									continue;
								}
							}

							ralveto.db.Content to_content = dbc.Table<ralveto.db.Content>().Where(row =>
								(row.project_revision_id == to.id && row.content_type == item.content_type
							)).FirstOrDefault();
							if (to_content != null)
							{
								if (Utils.IsEquals(to_content.location, item.location))
								{
									dbc.Delete<ralveto.db.Content>(item.id);
									continue;
								}

								dbc.Delete<ralveto.db.Content>(to_content.id);
							}

							item.project_revision_id = to.id;
							dbc.Update(item);

							if (item.location != null)
							{
								var content = createContent(item);
								if (content != null) move_contents.Add(content);
							}

							// A moved e_settings row triggers opEditorSettingsChanged after the
							// commit.
							if (item.content_type == ralveto.db.ContentType.e_settings) editorSettingsChanged = true;
						}

					// In the import, a path row with a null location marks a removed part.
					var removedPartMarkers = dbc.Table<ralveto.db.DocumentPartContent>().Where(row =>
						(row.project_revision_id == from.id
						&& row.type == ralveto.db.DocumentContentType.path
						&& row.location == null
					));
					if (removedPartMarkers != null)
						foreach (var item in removedPartMarkers)
						{
							var dp = dbc.Table<ralveto.db.DocumentPart>().Where(row => (row.id == item.document_part_id)).First();

							addRemovedDocument(dp.external_uuid);

							// The import's other rows for the part are deleted, then every viewer
							// row for it.
							var otherPartContents = dbc.Table<ralveto.db.DocumentPartContent>().Where(row =>
								(row.project_revision_id == from.id
								&& row.type != ralveto.db.DocumentContentType.path
								&& row.document_part_id == item.document_part_id)
							);
							if (otherPartContents != null)
								foreach (var partContent in otherPartContents)
								{
									dbc.Delete<ralveto.db.DocumentPartContent>(partContent.id);
								}

							otherPartContents = dbc.Table<ralveto.db.DocumentPartContent>().Where(row =>
								(row.project_revision_id == to.id
								&& row.document_part_id == item.document_part_id)
							);
							if (otherPartContents != null)
								foreach (var partContent in otherPartContents)
								{
									dbc.Delete<ralveto.db.DocumentPartContent>(partContent.id);
								}

							// Counts rows of this part in any revision other than the marker
							// itself.
							otherPartContents = dbc.Table<ralveto.db.DocumentPartContent>().Where(row =>
								(row.id != item.id
								&& row.document_part_id == item.document_part_id)
							);

							bool hasOtherRows = false;
							if (otherPartContents != null)
								hasOtherRows = otherPartContents.Count() > 0;

							// If other rows remain, the marker moves to the viewer to hide the
							// part there. Otherwise the part and its marker are deleted.
							if (hasOtherRows)
							{
								item.project_revision_id = to.id;
								dbc.Update(item);
							}
							else
							{
								dbc.Delete<ralveto.db.DocumentPart>(item.document_part_id);
								dbc.Delete<ralveto.db.DocumentPartContent>(item.id);
							}
						}

					// Handles document removal markers the same way. A document is also kept, with
					// its marker moved, while any DocumentPart still references it.
					var removedDocumentMarkers = dbc.Table<ralveto.db.DocumentContent>().Where(row =>
						(row.project_revision_id == from.id
						&& row.type == ralveto.db.DocumentContentType.path
						&& row.location == null
					));
					if (removedDocumentMarkers != null)
						foreach (var item in removedDocumentMarkers)
						{
							var otherDocumentContents = dbc.Table<ralveto.db.DocumentContent>().Where(row =>
								(row.project_revision_id == from.id
								&& row.type != ralveto.db.DocumentContentType.path
								&& row.document_id == item.document_id)
							);
							if (otherDocumentContents != null)
								foreach (var documentContent in otherDocumentContents)
								{
									dbc.Delete<ralveto.db.DocumentContent>(documentContent.id);
								}

							otherDocumentContents = dbc.Table<ralveto.db.DocumentContent>().Where(row =>
								(row.project_revision_id == to.id
								&& row.document_id == item.document_id)
							);
							if (otherDocumentContents != null)
								foreach (var documentContent in otherDocumentContents)
								{
									dbc.Delete<ralveto.db.DocumentContent>(documentContent.id);
								}

							otherDocumentContents = dbc.Table<ralveto.db.DocumentContent>().Where(row =>
								(row.id != item.id
								&& row.document_id == item.document_id)
							);

							bool hasOtherRows = false;
							if (otherDocumentContents != null)
								hasOtherRows = otherDocumentContents.Count() > 0;

							if (hasOtherRows)
							{
								item.project_revision_id = to.id;
								dbc.Update(item);
							}
							else
							{
								var documentParts = dbc.Table<ralveto.db.DocumentPart>().Where(row => (row.document_id == item.document_id));
								if (documentParts != null) hasOtherRows = documentParts.Count() > 0;

								if (hasOtherRows)
								{
									item.project_revision_id = to.id;
									dbc.Update(item);
								}
								else
								{
									dbc.Delete<ralveto.db.Document>(item.document_id);
									dbc.Delete<ralveto.db.DocumentContent>(item.id);
								}
							}
						}

					// The viewer's document view is rebuilt before queryViewDocumentContent reads
					// it below.
					memDB.MakeViewDocumentContent(to);

					var importDocumentContents = dbc.Table<ralveto.db.DocumentContent>().Where(row =>
						(row.project_revision_id == from.id
					));
					if (importDocumentContents != null)
						foreach (var item in importDocumentContents)
						{
							// The row the viewer currently sees may belong to an earlier revision,
							// which the project_revision_id test below tells apart.
							ralveto.db.Responce viewerDocumentContent = queryViewDocumentContent(item.document_id, item.type, to);

							if (viewerDocumentContent != null)
							{
								// An import row identical in sub_type and location is redundant
								// and is deleted. Otherwise a viewer row is deleted only if it
								// belongs to `to` itself, so rows from older revisions remain.
								if ((viewerDocumentContent.sub_type == item.sub_type)
									&& Utils.IsEquals(viewerDocumentContent.location, item.location))
								{
									dbc.Delete<ralveto.db.DocumentContent>(item.id);
									continue;
								}

								if (viewerDocumentContent.project_revision_id == to.id) dbc.Delete<ralveto.db.DocumentContent>(viewerDocumentContent.content_id);
							}

							item.project_revision_id = to.id;
							dbc.Update(item);

							ralveto.db.Document document = dbc.Table<ralveto.db.Document>().Where(row => row.id == item.document_id).First();

							addChangedDocument(document.external_uuid);

							// A row with a location gets a file to move. A CAD path row with no
							// location instead loses its ImportLocal record.
							if (item.location != null)
							{
								var content = createDocumentContent(item, document.type);
								if (content != null) move_contents.Add(content);
							}
							else
							{
								if (document.type == ralveto.db.DocumentType.cad
									&& item.type == ralveto.db.DocumentContentType.path)
								{
									var importLocal = dbc.Table<ralveto.db.ImportLocal>().Where(row => (row.document_id == item.document_id)).FirstOrDefault();
									if (importLocal != null)
									{
										dbc.Delete(importLocal);
									}
								}

							}

						}

					// Creator ids are moved to `to` because the `from` revision row is deleted
					// further down.
					var createdDocuments = dbc.Table<ralveto.db.Document>().Where(row => (row.created_project_revision_id == from.id));
					if (createdDocuments != null)
						foreach (var item in createdDocuments)
						{
							item.created_project_revision_id = to.id;
							dbc.Update(item);
						}

					// The import's part view must exist before queryViewDocumentParts reads it.
					memDB.MakeViewDocumentPartContent(from);

					// This loop covers only the first two DocumentPartType values, 0 and 1.
					for (int editor_enum = 0; editor_enum < 2; editor_enum++)
					{

						// Groups body responses by part uuid to find parts that received more than
						// one body.
						Dictionary<string, List<ralveto.db.Responce>> parts_with_multiple_bodies = new Dictionary<string, List<db.Responce>>();
						var queryResult = queryViewDocumentParts((ralveto.db.DocumentPartType)editor_enum, ralveto.db.DocumentContentType.path, from);
						if (queryResult != null)
						{
							foreach (var res_path in queryResult)
							{
								if (res_path.location == null) continue;

								var responce_body = queryViewDocumentPartContent(res_path.part_id, ralveto.db.DocumentContentType.body, from);

								if (responce_body == null) continue;

								var part_uuid = responce_body.part_external_uuid;

								// Keeps each list sorted by number, highest first. A new entry
								// goes before the first one whose number is not greater. For
								// example, inserting 4 into [5,3] gives [5,4,3], and on a tie the
								// newcomer goes first.
								if (!parts_with_multiple_bodies.TryGetValue(part_uuid, out List<ralveto.db.Responce> list))
								{
									list = new List<ralveto.db.Responce>();
									list.Add(responce_body);
									parts_with_multiple_bodies.Add(part_uuid, list);
								}
								else
								{
									int id = 0;
									for (; id < list.Count; id++)
									{
										if (!(responce_body.number < list[id].number))
										{
											list.Insert(id, responce_body);
											break;
										}
									}
									if (id == list.Count)
										list.Add(responce_body);
								}
							}
						}

						int bodies_dublicated_count = 0;

						foreach (var item in parts_with_multiple_bodies)
						{
							var responce_bodies = item.Value;

							// Index 0, the highest number, survives. Each later body counts as a
							// duplicate.
							if (responce_bodies.Count > 1)
							{
								bodies_dublicated_count += responce_bodies.Count - 1;

								for (int id = 1; id < responce_bodies.Count; id++)
								{
									var responce_body = responce_bodies[id];

									bool id_changed = false;

									// A duplicate from the import loses its import rows, and its
									// part too if the import created it. In that case id_changed
									// skips the later steps.
									if (responce_body.project_revision_id == from.id)
									{
										var query_res = dbc.Table<ralveto.db.DocumentPartContent>().Where(row =>
											(row.document_part_id == responce_body.part_id
											&& row.project_revision_id == from.id
											)
										);
										if (query_res != null)
											foreach (var it in query_res)
											{
												dbc.Delete<ralveto.db.DocumentPartContent>(it.id);
											}

										if (responce_body.created_project_revision_id == from.id)
										{
											dbc.Delete<ralveto.db.DocumentPart>(responce_body.part_id);
											id_changed = true;
										}

									}

									// Otherwise the part's viewer rows are deleted, along with the
									// part if the viewer created it.
									if (!id_changed)
									{
										var query_res = dbc.Table<ralveto.db.DocumentPartContent>().Where(row =>
											(row.document_part_id == responce_body.part_id
											&& row.project_revision_id == to.id
											)
										);
										if (query_res != null)
											foreach (var it in query_res)
											{
												dbc.Delete<ralveto.db.DocumentPartContent>(it.id);
											}

										if (responce_body.created_project_revision_id == to.id)
										{
											dbc.Delete<ralveto.db.DocumentPart>(responce_body.part_id);
											id_changed = true;
										}
									}

									// If the part still exists, a path row with a null location is
									// inserted in the viewer. This is the same removal-marker
									// shape handled earlier.
									if (!id_changed)
									{
										ralveto.db.DocumentPartContent content = new ralveto.db.DocumentPartContent
										{
											uuid = System.Guid.NewGuid().ToString("N"),
											type = ralveto.db.DocumentContentType.path,
											sub_type = responce_body.sub_type,
											document_part_id = responce_body.part_id,
											location = null,
											project_revision_id = to.id
										};

										dbc.Insert(content);
									}
								}

								amazon.lib.Log.Write("{0} dublicated for '{1}'", responce_bodies.Count - 1, item.Key);
							}
						}

						amazon.lib.Log.Write("Prj4_moveImportToViewer: remove DocumentPart dublicates: {0} {1}", bodies_dublicated_count, (ralveto.db.DocumentPartType)editor_enum);
					}

					// The viewer's part view is rebuilt before the sheet lookups below.
					memDB.MakeViewDocumentPartContent(to);

					// For each imported sheet body that the viewer already shows with a non-empty
					// path, the old location may be kept.
					var importPartBodies = dbc.Table<ralveto.db.DocumentPartContent>().Where(row =>
						(row.project_revision_id == from.id
						&& row.type == ralveto.db.DocumentContentType.body
					));
					if (importPartBodies != null)
						foreach (var item in importPartBodies)
						{
							var heLayoutPart = dbc.Table<ralveto.db.DocumentPart>().Where(row => (row.id == item.document_part_id)).First();
							if (heLayoutPart.type == ralveto.db.DocumentPartType.sheet)
							{
								var responsePath = queryViewDocumentPartContent(item.document_part_id, ralveto.db.DocumentContentType.path, to);
								if (responsePath != null && responsePath.location != null && responsePath.location.Length > 0)
								{
									var responseOld = queryViewDocumentPartContent(item.document_part_id, item.type, to);

									if (responseOld != null && responseOld.location != null && item.location != null)
									{
										try // update new sheets with old links/data
										{
											var old_loc = vim.SheetLocation.Deserialize(responseOld.location);

											// The old location is kept when its second item has
											// both a ZENROVEX provider and a file id. It is also
											// kept when the new second item is missing or has no
											// file_name.
											bool exists_a = old_loc.items != null && old_loc.items.Count > 1 && !string.IsNullOrEmpty(old_loc.items[1].zenrovex_provider) && !string.IsNullOrEmpty(old_loc.items[1].zenrovex_file_id);

											bool to_update = exists_a;

											var cur_loc = vim.SheetLocation.Deserialize(item.location);

											if (!to_update)
												to_update = cur_loc.items == null || cur_loc.items.Count < 2 || string.IsNullOrEmpty(cur_loc.items[1].file_name);

											if (to_update)
											{
												// Only the sheet value comes from the new location.
												// The sub_type comes from the old row.
												old_loc.sheet = cur_loc.sheet;
												item.location = vim.SheetLocation.SerializeToBytes(old_loc);
												item.sub_type = responseOld.sub_type;

												dbc.Update(item);
											}

										}
										catch (Exception e)
										{
											// A failed deserialization is logged, and the row
											// stays unchanged.
											amazon.lib.Log.Write(e.ToString());
										}
									}
								}
							}
						}

					// Rebuilt again before the loop below reads the viewer's part view.
					memDB.MakeViewDocumentPartContent(to);

					var importPartContents = dbc.Table<ralveto.db.DocumentPartContent>().Where(row => (row.project_revision_id == from.id));
					if (importPartContents != null)
						foreach (var item in importPartContents)
						{
							// Uses the same rules as document contents: identical rows are
							// dropped, and only viewer rows owned by `to` are deleted.
							ralveto.db.Responce viewerPartContent = queryViewDocumentPartContent(item.document_part_id, item.type, to);


							if (viewerPartContent != null)
							{
								if ((viewerPartContent.sub_type == item.sub_type)
								   && Utils.IsEquals(viewerPartContent.location, item.location))
								{
									dbc.Delete<ralveto.db.DocumentPartContent>(item.id);
									continue;
								}

								if (viewerPartContent.project_revision_id == to.id)
								{
									dbc.Delete<ralveto.db.DocumentPartContent>(viewerPartContent.content_id);
								}
							}

							item.project_revision_id = to.id;
							dbc.Update(item);

							var document_part = dbc.Table<ralveto.db.DocumentPart>().Where(row => (row.id == item.document_part_id)).First();

							addChangedDocument(document_part.external_uuid);

							if (item.location != null)
							{
								var part_content = createDocumentPartContent(item, document_part.type);

								if (part_content != null)
								{
									// Contents whose second path is a ZENROVEX link are not moved. A
									// sheet whose files equal the previous viewer sheet's files is
									// not moved either.
									if (part_content.Pathes() < 1 || !part_content.IsZENROVEXLinkByIndex(1))
									{
										// The viewer's previous sheet is turned into a content
										// object only for this file comparison.
										if (viewerPartContent != null && document_part.type == ralveto.db.DocumentPartType.sheet)
										{
											var oldSheetContent = createDocumentPartContent(viewerPartContent.content_id, document_part.type, item.type, viewerPartContent.sub_type, viewerPartContent.location, viewerPartContent.project_revision_id);
											SheetContent shc_part = part_content as SheetContent;
											SheetContent shc_old = oldSheetContent as SheetContent;

											if (shc_part != null && shc_old != null)
											{
												if (vim.SheetLocation.IsFilesEquals(shc_part.location, shc_old.location))
													part_content = null;
											}
										}
										if (part_content != null) move_contents.Add(part_content);
									}
								}
							}
						}

					// Part creator ids follow the documents' creator ids to `to` before `from` is
					// deleted.
					var createdParts = dbc.Table<ralveto.db.DocumentPart>().Where(row => (row.created_project_revision_id == from.id));
					if (createdParts != null)
						foreach (var item in createdParts)
						{
							item.created_project_revision_id = to.id;
							dbc.Update(item);
						}

					// True when the viewer's home viewpoint is one of the parts marked removed
					// above.
					bool home_removed = !string.IsNullOrEmpty(to.home_viewpoint_uuid) && removes.ContainsKey(to.home_viewpoint_uuid);

					// The import's home is adopted when the viewer has none or has lost it. For a
					// current viewer revision this is set through HomeViewPoint; otherwise it is
					// stored on the `to` row.
					if (!string.IsNullOrEmpty(from.home_viewpoint_uuid) && (string.IsNullOrEmpty(to.home_viewpoint_uuid) || home_removed))
					{
						if (currentProjectRev.branch_type == ralveto.db.ProjectBranchType.viewer)
						{
							HomeViewPoint = GetViewPoint(from.home_viewpoint_uuid, null);
						}
						else
						{
							to.home_viewpoint_uuid = from.home_viewpoint_uuid;
							dbc.Update(to);
						}
					}
					else if (home_removed)
					{
						if (currentProjectRev.branch_type == ralveto.db.ProjectBranchType.viewer)
						{
							HomeViewPoint = null;
						}
						else
						{
							to.home_viewpoint_uuid = null;
							dbc.Update(to);
						}
					}

					// The folder name must be read before the `from` row is deleted.
					from_folder = from.branch_folder;
					dbc.Delete<ralveto.db.ProjectRev>(from.id);

					// import CAD documents support
					if (moveImportToViewerArgs.import_local != null)
					{
						// Local CAD import data is updated and temporary import records cleared,
						// only when both args are set.
						if (moveImportToViewerArgs.imported_cad_id != 0)
						{
							Project.Cad.importLocalUpdate(this, dbc, moveImportToViewerArgs.imported_cad_id, moveImportToViewerArgs.import_local);
							Project.Cad.importLocalClearTmp(dbc);
						}
					}

					// end import CAD documents support


					amazon.lib.ResultInfo res = amazon.lib.ResultInfo.Ok;

					string to_folder = to.branch_folder;
					if (!string.Equals(from_folder, to_folder)) // it always should be!
					{
						// Counts per content type name and path index. The index is shown as a
						// ContentSubtype for sheets. Counters are written back only for sheet
						// contents.
						var move_stat = new Dictionary<string, contentNumInfo>();
						using (new Utils.LogStopwatch("move contents", null, true, false))
						{
							int total_pathes = 0;
							int total_moved = 0;
							int total_sheets = 0;
							foreach (var content in move_contents)
							{
								int pathes = content.Pathes();
								total_pathes += pathes;
								// An exact type match, so subclasses of SheetContent are not
								// counted as sheets.
								bool a = content.GetType() == typeof(Project.SheetContent);
								if (a)
								{
									total_sheets++;
									total_moved += pathes;
								}
								var _c_type = content.GetType().Name;

								amazon.lib.Log.Write(Utils.GlobalConfig.LogFlag.Content, "Prj4_moveImportToViewer: move content '{1}' [{0} pathes]", pathes, content);

								for (int i = 0; i < pathes; i++)
								{
									string key = a ? _c_type + "." + (ContentSubtype)i : _c_type + "." + i;
									contentNumInfo st;
									move_stat.TryGetValue(key, out st);

									// Each path is first checked as empty, then as a ZENROVEX
									// link. Only the remaining paths are resolved and moved.
									if (content.IsEmpty(i))
									{
										st.skipped_empty++;
									}
									else
										if (content.IsZENROVEXLinkByIndex(i))
									{
										st.skipped_zenrovex++;
									}
									else
									{
										var fromPath = content.FullLocalPathByIndex(i, from_folder);
										// A path that cannot be resolved in either folder stops
										// this content with UnexpectedError.
										if (string.IsNullOrEmpty(fromPath))
										{
											amazon.lib.Log.Write("Prj4_moveImportToViewer : from localPath == null");
											res = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError);
											break;
										}

										var toPath = content.FullLocalPathByIndex(i, to_folder);
										if (string.IsNullOrEmpty(toPath))
										{
											amazon.lib.Log.Write("Prj4_moveImportToViewer : to localPath == null");
											res = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError);
											break;
										}

										// An existing source is moved unless the target is already
										// there. A missing source is accepted only when the target
										// exists.
										if (System.IO.File.Exists(fromPath))
										{
											amazon.lib.Log.Write(Utils.GlobalConfig.LogFlag.Content, "  {0} : '\\{1}'", i, toRelPath(fromPath));
											try
											{
												if (!System.IO.File.Exists(toPath))
												{
													Utils.TryMove(fromPath, toPath, Prj4_FolderPath() + "\\");
													st.moved++;
												}
												else
													st.exists++;
											}
											catch (Exception e)
											{
												amazon.lib.Log.Write(e.ToString());
												res = new amazon.lib.ResultInfo(amazon.lib.Result.IOError, null, e);
												break;
											}
										}
										else
										// check that target really exists
										{
											if (!System.IO.File.Exists(toPath))
											{
												amazon.lib.Log.Write("Prj4_moveImportToViewer : [{1}] : can't find file : '{0}'", toRelPath(fromPath), content.ToString());
												res = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError);
												break;
											}

											st.exists++;
										}
									}

									if (a)
										move_stat[key] = st;
								}

								// The first error ends all file moves. Files moved before it stay
								// in the new folder.
								if (!res.IsOk)
								{
									break;
								}
							}

							amazon.lib.Log.Write("total sheet contents: {0}, contents_pathes: {1}", total_sheets, total_moved);

							foreach (var item in move_stat)
							{
								// Skips keys whose counters are all zero.
								if (item.Value.exists == 0 && item.Value.moved == 0 && item.Value.skipped_empty == 0 && item.Value.skipped_zenrovex == 0) continue;
								amazon.lib.Log.Write("  '{0}' : {1}", item.Key, item.Value.ToString());
							}
						}

						try
						{
							// The old branch folder is deleted recursively. Failures are only
							// logged and do not change the result.
							var old_folder = System.IO.Path.Combine(Prj4_FolderPath(), from_folder);

							if (System.IO.Directory.Exists(old_folder))
								System.IO.Directory.Delete(old_folder, true);
						}
						catch (Exception e)
						{
							amazon.lib.Log.Write("ERROR deleting branch folder : [{0}]", e.ToString());
						}
					}
					// File-move errors reach trans_res through this return value.
					return res;
				});

				// Change tracking resumes and all views are invalidated before the lock is
				// released.
				memDB.IsIgnoreChanges = false;

				memDB.InvalidAll();

			} // lock

			// Restored before the result check, so the caching flag is reset even on failure.
			documents_cache_enabled = old_documents_cache_enabled;

			if (!trans_res.IsOk)
				return trans_res;

			// Runs only under Unity, where `changes` was allocated.
			if (changes != null)
			{
				// Views are rebuilt for the current revision, which may be neither `from` nor
				// `to`.
				memDB.MakeViewDocumentContent(currentProjectRev);
				memDB.MakeViewDocumentPartContent(currentProjectRev);

				if (editorSettingsChanged)
					opEditorSettingsChanged(true);

				if (viewerSceneChanged)
					opViewerSceneChanged(true);

				// Only documents that were cached when their rows changed get UpdateAfterSynk.
				foreach (var item in changes)
				{
					var doc = item.Value;
					doc.UpdateAfterSynk();
				}

				// Removed uuids with no cached object are skipped here.
				foreach (var item in removes)
				{
					var doc_uuid = item.Key;
					var doc = item.Value;
					if (doc != null)
					{
						documentsCacheRemove(doc_uuid, doc, false);
					}
				}


				// Folders, viewpoints, sheets and tracks are reloaded to reflect the moved rows.
				GetFolders();

				GetViewPoints();

				GetListSheets();

				GetTracks();

				var p = HomeViewPoint;

				// A reference comparison against the snapshot taken before the transaction.
				if (p != home_viewpoint)
				{
					opHomeViewPointChanged(true);
				}

			}

			return amazon.lib.ResultInfo.Ok;
		}


	}
}
