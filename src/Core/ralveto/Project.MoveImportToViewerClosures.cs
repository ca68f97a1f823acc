/*
 * Moves an import project revision into the viewer branch revision through one SQLite connection.
 * ImportScope loads the import revision into its from field and finds or creates the viewer-branch
 * revision for its to field. MoveImportRevision works on rows of the revision from and the
 * revision to: it deletes rows the user may not bring over, moves or removes content, documents
 * and document parts, and collapses duplicate parts. It then fixes sheet locations, carries over
 * the home viewpoint and deletes the import revision. Files of the collected contents then move
 * from one branch folder to the other, and the source folder is deleted.
 */
namespace ralveto {
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Linq;
	using SQLite;
	using amazon;
	using amazon.lib;
	using vim;
	using ralveto.db;

	public partial class Project : IEnumerable<ProjectEntry>, IDisposable {
		partial class bn {
			public int rev_number;
			public Project project;
			public ProjectRev cur;
		}
		partial class bc {
			/// <summary>
			/// Works in stages, each on rows tied to from.id that are either reassigned to to.id or
			/// deleted. wa.memDB is rebuilt between stages, before each stage that looks up view
			/// content. Every moved content with a non-null location that wa.createContent* returns
			/// is added to move_contents, and its files move at the end. Returns Ok, or the error
			/// from the first failing file step.
			/// </summary>
			internal ResultInfo MoveImportRevision(SQLiteConnection dbc) {
				// remove import cad items
				if (moveImportToViewerArgs.imported_cad_id != 0) {
					// Without Edit3d, the import's document contents for any document other than
					// the imported CAD are removed. Without Append3d, all of them are removed.
					// With Append3d, only those whose document was created in a revision by
					// another author are removed; the email compare ignores case.
					if(!wa.IsEnable(Marker.OP.Edit3d)) {
						var query = dbc.Table<DocumentContent>().Where((row) => (row.project_revision_id == from.id) && (row.document_id != moveImportToViewerArgs.imported_cad_id));
						if (query != null) {
							foreach (var item in query) {
								if(!wa.IsEnable(Marker.OP.Append3d)) dbc.Delete<DocumentContent>(item.id);
								else {
									var _doc = dbc.Table<db.Document>().Where(row => row.id == item.document_id).FirstOrDefault();
									var prj = dbc.Table<ProjectRev>().Where(row => row.id == _doc.created_project_revision_id).FirstOrDefault();
									if(!string.Equals(UserInfo.CurrentUserEMail,prj.author,StringComparison.InvariantCultureIgnoreCase)) dbc.Delete<DocumentContent>(item.id);
								}
							}
						}
					}

					// With no body for the imported CAD document in the import revision, its
					// editor settings and scene description contents are dropped, so they are not
					// merged into the target.
					var query_imported_body = dbc.Table<DocumentContent>().Where((row) => (row.project_revision_id == from.id) && (row.document_id == moveImportToViewerArgs.imported_cad_id) && (row.type == DocumentContentType.body));
					if (query_imported_body == null || query_imported_body.Count() == 0) {
						var settings = dbc.Table<db.Content>().Where((row) => (row.project_revision_id == from.id) && (row.content_type == ContentType.e_settings)).FirstOrDefault();
						if (settings != null) dbc.Delete<db.Content>(settings.id);

						settings = dbc.Table<db.Content>().Where((row) => (row.project_revision_id == from.id) && (row.content_type == ContentType.scene_desc)).FirstOrDefault();
						if (settings != null) dbc.Delete<db.Content>(settings.id);
					}

					// Without EditViewpoints, every view part content of the import is deleted. A
					// part is deleted only if it was created in the import revision. Part ids go
					// into a set so that a part with several contents is deleted once, after all
					// its contents are gone.
					if(!wa.IsEnable(Marker.OP.EditViewpoints)) {
						var query3 = wa.queryDocumentPartsRevision(DocumentPartType.view,from);
						if(query3 != null && query3.Count>0) {
							var parts_to_delete = new HashSet<int>();
							foreach(var x in query3) {
								// Clearing the uuid here keeps the home viewpoint step near the
								// end from carrying a deleted viewpoint into to.
								if(from.home_viewpoint_uuid == x.part_external_uuid) from.home_viewpoint_uuid = null;
								if(x.created_project_revision_id == from.id && !parts_to_delete.Contains(x.part_id)) parts_to_delete.Add(x.part_id);
								dbc.Delete<DocumentPartContent>(x.content_id);
							}
							foreach(var x in parts_to_delete) {
								dbc.Delete<DocumentPart>(x);
							}
						}
					}
				}

				// Viewer scene
				var scene_def = dbc.Table<db.Content>().Where((row) => (row.project_revision_id == from.id) && (row.content_type == ContentType.v_scene_definition)).FirstOrDefault();
				// A viewer scene definition in the import replaces the target's scene as a whole.
				// Every target content typed below v_scene_SIZE is deleted first, then each of the
				// import's is reassigned to the target.
				if (scene_def != null) {
					var query = dbc.Table<db.Content>().Where((row) => (row.project_revision_id == to.id) && (row.content_type < ContentType.v_scene_SIZE));
					if (query != null)
						foreach (var item in query) dbc.Delete<db.Content>(item.id);

					var query2 = dbc.Table<db.Content>().Where((row) => (row.project_revision_id == from.id) && (row.content_type < ContentType.v_scene_SIZE));
					foreach (var item in query2) {
						item.project_revision_id = to.id;
						dbc.Update(item);

						if (item.location != null) {
							var c = wa.createContent(item);
							if (c != null) move_contents.Add(c);
						}
					}

					viewerSceneChanged = true;
				}

				// Read once before the loop: if the target already has a thumbnail, the import's
				// thumbnail is deleted instead of moved.
				var thumb_to = wa.queryContent(ContentType.thumb, to);

				var query3_ = dbc.Table<db.Content>().Where((row) => (row.project_revision_id == from.id) && (row.content_type > ContentType.v_scene_SIZE));
				if (query3_ != null) {
					foreach (var item/*move item*/ in query3_) {
						if (item.content_type == ContentType.thumb) {
							if (thumb_to != null) {
								dbc.Delete<db.Content>(item.id);
								continue;
							}
						}
						// Merges one content per type. A target row at an equal location makes the
						// import row redundant, so the import row is deleted. Otherwise the target
						// row is deleted and the import row takes its place. Example: a target
						// e_settings row at A and an import row at B leaves B in the target and
						// sets editorSettingsChanged.
						var delItem = dbc.Table<db.Content>().Where((row) => (row.project_revision_id == to.id) && (row.content_type == item.content_type)).FirstOrDefault();
						if (delItem != null) {
							if (Utils.IsEquals(delItem.location, item.location)) {
								dbc.Delete<db.Content>(item.id);
								continue;
							}
							dbc.Delete<db.Content>(delItem.id);
						}

						item.project_revision_id = to.id;
						dbc.Update(item);

						if (item.location != null) {
							var c = wa.createContent(item);
							if (c != null) move_contents.Add(c);
						}

						if (item.content_type == ContentType.e_settings) editorSettingsChanged = true;
					}
				}

				// A path row with a null location marks a part removed in the import. The part's
				// uuid is recorded, the import's other rows for that part and all of the target's
				// rows for it are deleted. The marker moves to the target if the part still has
				// rows in some other revision. If it has none, the part and the marker are
				// deleted.
				var query4 = dbc.Table<DocumentPartContent>().Where((row) => (row.project_revision_id == from.id) && (row.type == DocumentContentType.path) && (row.location == null));
				if (query4 != null) {
					foreach (var item in query4) {
						var part = dbc.Table<db.DocumentPart>().Where((row) => row.id == item.document_part_id).First();
						addRemovedDocument(part.external_uuid);

						var query5 = dbc.Table<DocumentPartContent>().Where((row) => (row.project_revision_id == from.id) && (row.type != DocumentContentType.path) && (row.document_part_id == item.document_part_id));
						if (query5 != null) {
							foreach (var item_ in query5) dbc.Delete<DocumentPartContent>(item_.id);
						}

						var query6 = dbc.Table<DocumentPartContent>().Where((row) => (row.project_revision_id == to.id) && (row.document_part_id == item.document_part_id));
						if (query6 != null) {
							foreach (var item_ in query6) dbc.Delete<DocumentPartContent>(item_.id);
						}

						var query7 = dbc.Table<DocumentPartContent>().Where((row) => (row.id != item.id) && (row.document_part_id == item.document_part_id));
						var haveOtherContent = false;
						if (query7 != null) haveOtherContent = query7.Count() > 0;
						if (haveOtherContent)
						{
							item.project_revision_id = to.id;
							dbc.Update(item);
						}
						else
						{
							dbc.Delete<DocumentPart>(item.document_part_id);
							dbc.Delete<DocumentPartContent>(item.id);
						}
					}
				}

				// cad (models or json tree)
				var query8 = dbc.Table<DocumentContent>().Where((row) => (row.project_revision_id == from.id) && (row.type == DocumentContentType.path) && (row.location == null));
				if (query8 != null) {
					foreach (var item in query8) {
						var query9 = dbc.Table<DocumentContent>().Where((row) => (row.project_revision_id == from.id) && (row.type != DocumentContentType.path) && (row.document_id == item.document_id));
						if (query9 != null) {
							foreach (var item_ in query9) dbc.Delete<DocumentContent>(item_.id);
						}

						var query10 = dbc.Table<DocumentContent>().Where((row) => (row.project_revision_id == to.id) && (row.document_id == item.document_id));
						if (query10 != null) {
							foreach (var item_ in query10) dbc.Delete<DocumentContent>(item_.id);
						}

						var query11 = dbc.Table<DocumentContent>().Where((row) => (row.id != item.id) && (row.document_id == item.document_id));
						var haveOtherContent = false;
						if (query11 != null) haveOtherContent = query11.Count() > 0;

						if (haveOtherContent)
						{
							item.project_revision_id = to.id;
							dbc.Update(item);
						}
						else
						{
							var query12 = dbc.Table<db.DocumentPart>().Where((row) => (row.document_id == item.document_id));
							if (query12 != null) haveOtherContent = query12.Count() > 0;
							if (haveOtherContent)
							{
								item.project_revision_id = to.id;
								dbc.Update(item);
							}
							else
							{
								dbc.Delete<Document>(item.document_id);
								dbc.Delete<DocumentContent>(item.id);
							}
						}
					}
				}

				// rebuild memDB
				wa.memDB.MakeViewDocumentContent(to);

				// For each remaining import row: a view row for to with the same sub_type and
				// location makes the import row redundant, so the import row is deleted. A
				// differing view row that belongs to to is deleted so the import row replaces it.
				// A row owned by another revision is left in place. The moved row marks its
				// document changed.
				var query13 = dbc.Table<DocumentContent>().Where((row) => (row.project_revision_id == from.id));
				if (query13 != null) {
					foreach (var item in query13) {
						var pathResp = wa.queryViewDocumentContent(item.document_id, item.type, to);
						if (pathResp != null) {
							if (pathResp.sub_type == item.sub_type && Utils.IsEquals(pathResp.location, item.location)) {
								dbc.Delete<DocumentContent>(item.id);
								continue;
							}
							else if (pathResp.project_revision_id == to.id) {
								dbc.Delete<DocumentContent>(pathResp.content_id);
							}
						}

						item.project_revision_id = to.id;
						dbc.Update(item);

						var _doc = dbc.Table<db.Document>().Where((row) => (row.id == item.document_id)).First();
						addChangedDocument(_doc.external_uuid);

						if (item.location != null) {
							var c = wa.createDocumentContent(item, _doc.type);
							if (c != null) move_contents.Add(c);
						}
						else {
							// A moved cad path with a null location removes the document's
							// ImportLocal row.
							if (_doc.type == DocumentType.cad && item.type == DocumentContentType.path) {
								var cad_local = dbc.Table<ImportLocal>().Where((row) => (row.document_id == item.document_id)).FirstOrDefault();
								if (cad_local != null) {
									dbc.Delete(cad_local);
								}
							}
						}
					}
				}

				// Documents created in the import revision are reassigned to the target before the
				// import revision row is deleted further down.
				var query14 = dbc.Table<db.Document>().Where((row) => row.created_project_revision_id == from.id);
				if (query14 != null)
					foreach (var item in query14) { item.created_project_revision_id = to.id; dbc.Update(item); }

				///// pathes parts
				// rebuild memDB
				wa.memDB.MakeViewDocumentPartContent(from);

				// remove dublicates
				for (var type = 0; type < 2; type++) {
					// Groups body responses by part external uuid. Each list is kept in descending
					// number order by inserting before the first entry whose number is not
					// greater. Example: numbers 3, 7, 5 give [3], then [7,3], then [7,5,3]. A tie
					// goes ahead of the existing entry.
					var query15 = new Dictionary<string, List<Responce>>();

					var queryResp = wa.queryViewDocumentParts((DocumentPartType)type, DocumentContentType.path, from);
					if (queryResp != null) {
						foreach (var item in queryResp) {
							// Null-location paths are the removal markers handled above and take
							// no part in deduplication.
							if (item.location == null) continue;

							var pathResp = wa.queryViewDocumentPartContent(item.part_id, DocumentContentType.body, from);
							if (pathResp == null) continue;

							var uuid = pathResp.part_external_uuid;

							List<Responce> list;
							if (!query15.TryGetValue(uuid, out list)) {
								list = new List<Responce>();
								list.Add(pathResp);
								query15.Add(uuid, list);
							} else {
								int n = 0;
								while (n < list.Count) {
									if (pathResp.number >= list[n].number) {
										list.Insert(n, pathResp);
										break;
									}
									
									++n;
								}

								if (n == list.Count) list.Add(pathResp);
							}
						}
					}

					int totalDublicates = 0;

					foreach (var pair in query15) {
						var list = pair.Value;

						// Entry 0, with the highest number, is kept, and each later entry counts
						// as a duplicate. An import-owned duplicate loses its import rows, and its
						// part too if the import created it. If the part was not deleted there,
						// its target rows go, and the part too if the target created it.
						if (list.Count > 1) {
							totalDublicates += list.Count - 1;

							for (int i = 1; i < list.Count; ++i) {
								var responce_body = list[i];

								bool here_deleted = false;

								if (responce_body.project_revision_id == from.id) {
									var query = dbc.Table<DocumentPartContent>().Where((row) => (row.document_part_id == responce_body.part_id) && (row.project_revision_id == from.id));
									if (query != null) {
										foreach (var item in query) dbc.Delete<DocumentPartContent>(item.id);
                                    }

                                    if (responce_body.created_project_revision_id == from.id) {
                                        dbc.Delete<DocumentPart>(responce_body.part_id);
                                        here_deleted = true;
                                    }
								}
								if (!here_deleted) {
									var query2 = dbc.Table<DocumentPartContent>().Where((row) => (row.document_part_id == responce_body.part_id) && (row.project_revision_id == to.id));
									if (query2 != null) {
										foreach (var item in query2) dbc.Delete<DocumentPartContent>(item.id);
                                    }

                                    if (responce_body.created_project_revision_id == to.id) {
                                        dbc.Delete<DocumentPart>(responce_body.part_id);
                                        here_deleted = true;
                                    }
								}
                                
								// A part created in some other revision cannot be deleted here. It
								// gets a null-location path row in to, the same removal marker
								// format handled above.
								if (!here_deleted) {
									// create dummy
									DocumentPartContent dummy = new DocumentPartContent {
										uuid = Guid.NewGuid().ToString("N"),
										type = DocumentContentType.path,
										sub_type = responce_body.sub_type,
										document_part_id = responce_body.part_id,
										location = null,
										project_revision_id = to.id
									};
									dbc.Insert(dummy);
								}
							}

							Log.Write("{0} dublicated for '{1}'", list.Count-1, pair.Key);
						}
					}

					Log.Write("Prj4_moveImportToViewer: remove DocumentPart dublicates: {0} {1}", totalDublicates, (DocumentPartType)type);
				}

				// rebuild memDB (for new 'dummies')
				wa.memDB.MakeViewDocumentPartContent(to);

				// fix sheet file paths
				var query16 = dbc.Table<DocumentPartContent>().Where((row) => (row.project_revision_id == from.id) && (row.type == DocumentContentType.body));
				if (query16 != null) {
					foreach (var item in query16) {
						var part = dbc.Table<db.DocumentPart>().Where((row) => row.id == item.document_part_id).First();
						if (part.type == DocumentPartType.sheet)
						{
							var pathResp = wa.queryViewDocumentPartContent(item.document_part_id, DocumentContentType.path, to);
							if (pathResp != null && pathResp.location != null && pathResp.location.Length > 0)
							{
								var bodyResp = wa.queryViewDocumentPartContent(item.document_part_id, item.type, to);
								if (bodyResp != null && bodyResp.location != null && item.location != null)
								{
									try
									{
										var bodyLoc = SheetLocation.Deserialize(bodyResp.location);
										// The viewer body counts as restored when its second
										// location item carries both a ZENROVEX provider and file id.
										// Otherwise it counts when the imported location has no
										// second item or that item has no file name. Only then is
										// the viewer body location reused, with just the sheet
										// taken from the import.
										bool zenrovex_restored = bodyLoc.items != null && bodyLoc.items.Count > 1 && !string.IsNullOrEmpty(bodyLoc.items[1].zenrovex_provider) && !string.IsNullOrEmpty(bodyLoc.items[1].zenrovex_file_id);
										bool local_restored = zenrovex_restored;
										var editorLoc = SheetLocation.Deserialize(item.location);
										if (!local_restored) local_restored = !(editorLoc.items != null && editorLoc.items.Count > 1) || string.IsNullOrEmpty(editorLoc.items[1].file_name);
										if(local_restored) {
											// Example: with viewer body items [a, b] on sheet 2
											// and an import body on sheet 5, the stored location
											// is items [a, b] on sheet 5, and sub_type comes from
											// the viewer body.
											bodyLoc.sheet = editorLoc.sheet;
											item.location = SheetLocation.SerializeToBytes(bodyLoc);
											item.sub_type = bodyResp.sub_type;
											dbc.Update(item);
										}
									} catch (Exception e) {
										Log.Write(e.ToString());
									}
								}
							}
						}
					}
				}

				// rebuild memDB
				wa.memDB.MakeViewDocumentPartContent(to);

				// pathes parts
				var query17 = dbc.Table<DocumentPartContent>().Where((row) => row.project_revision_id == from.id);
				if (query17 != null) {
					foreach (var item in query17) {
						var pathResp = wa.queryViewDocumentPartContent(item.document_part_id, item.type, to);
						if (pathResp != null) {
							if (pathResp.sub_type == item.sub_type && Utils.IsEquals(pathResp.location, item.location)) {
								dbc.Delete<DocumentPartContent>(item.id);
								continue;
							}
							else if (pathResp.project_revision_id == to.id) {
								dbc.Delete<DocumentPartContent>(pathResp.content_id);
							}
						}

						item.project_revision_id = to.id;
						dbc.Update(item);

						var part = dbc.Table<db.DocumentPart>().Where((row) => (row.id == item.document_part_id)).First();
						addChangedDocument(part.external_uuid);

						if (item.location != null) {
							var c = wa.createDocumentPartContent(item, part.type);
							if (c != null) {
								// Only contents with no paths, or whose index 1 is not a ZENROVEX link,
								// are queued for a file move.
								if (c.Pathes() < 1 || !c.IsZENROVEXLinkByIndex(1)) {
									SheetContent prevContent = null;
									SheetContent nowContent = null;
									// For a sheet that replaces an existing view content, the file
									// move is dropped when SheetLocation.IsFilesEquals finds the
									// old and new locations name the same files.
									if (pathResp != null && part.type == DocumentPartType.sheet) {
										// set_sxctbl_type_4_lp_file
										var pathResp_content = wa.createDocumentPartContent(pathResp.content_id, part.type, item.type, pathResp.sub_type, pathResp.location, pathResp.project_revision_id);
										prevContent = pathResp_content as SheetContent;
										nowContent = c as SheetContent;
										if (prevContent != null && nowContent != null) {
											if (SheetLocation.IsFilesEquals(nowContent.location, prevContent.location)) c = null;
										}
									}

									if (c != null) move_contents.Add(c);
								}
							}
						}
					}
				}

				// Parts created in the import are reassigned to the target, as was done for
				// documents.
				var query18 = dbc.Table<db.DocumentPart>().Where((row) => row.created_project_revision_id == from.id);
				if (query18 != null)
					foreach (var item in query18) { item.created_project_revision_id = to.id; dbc.Update(item); }

				// NEW # !!!!! WARNING arch023 materials (home viewpoint uuid)
				if (!string.IsNullOrEmpty(from.home_viewpoint_uuid) && (string.IsNullOrEmpty(to.home_viewpoint_uuid) ||
					(!string.IsNullOrEmpty(to.home_viewpoint_uuid) && removes.ContainsKey(to.home_viewpoint_uuid)))
					) {
					if (wa.currentProjectRev.branch_type == ProjectBranchType.viewer) {
						wa.HomeViewPoint = wa.GetViewPoint(from.home_viewpoint_uuid, null);
					} else {
						to.home_viewpoint_uuid = from.home_viewpoint_uuid;
						dbc.Update(to);
					}
				} else if (!string.IsNullOrEmpty(to.home_viewpoint_uuid) && removes.ContainsKey(to.home_viewpoint_uuid)) {
					if (wa.currentProjectRev.branch_type == ProjectBranchType.viewer) {
						wa.HomeViewPoint = null;
					} else {
						to.home_viewpoint_uuid = null;
						dbc.Update(to);
					}
				}

				// move files
				from_folder = from.branch_folder;

				// remove import revision
				dbc.Delete<ProjectRev>(from.id);

				// update 'dragon_doc_pid' - 'body'.location for sheets! ( to avoid naming() automatic running
				if (moveImportToViewerArgs.import_local != null && moveImportToViewerArgs.imported_cad_id != 0) {
					Cad.importLocalUpdate(wa, dbc, moveImportToViewerArgs.imported_cad_id, moveImportToViewerArgs.import_local);
					Cad.importLocalClearTmp(dbc);
				}

				var res = ResultInfo.Ok;

				// move files
				var to_folder = to.branch_folder;
				// Files move only when the branch folders differ. With equal folders, the stored
				// paths already resolve.
				if (!string.Equals(from_folder,to_folder)) {
					// Counts outcomes per path slot. The key is the type name plus the
					// ContentSubtype name for sheets, or plus the index for other types. Counts
					// are written back only for sheet contents, so the summary lists sheet slots
					// only.
					var info = new Dictionary<string, contentNumInfo>();
					using (new Utils.LogStopwatch("move contents")) {
						int total_pathes = 0;
						int contents_pathes = 0;
						int contents_sheets = 0;
						foreach (var content in move_contents) {
							int num_pathes = content.Pathes();
							total_pathes +=	num_pathes;
							bool is_sheet = content.GetType() == typeof(SheetContent);
							if (is_sheet) {
								++contents_sheets;
								contents_pathes += num_pathes;
							}
							string typeName = content.GetType().Name;
							Log.Write(Utils.GlobalConfig.LogFlag.Content,"Prj4_moveImportToViewer: move content '{1}' [{0} pathes]", num_pathes, content);
							// For each slot, empty entries and ZENROVEX links are skipped.
							// Otherwise the file is moved when the target path is free, or counted
							// as existing when it is taken. A missing source that also has no
							// target file is an error. Each error stops the inner loop, and the
							// check after it stops the outer loop.
							for (int i = 0; i < num_pathes; ++i) {
								string pathIndexed = is_sheet ? typeName + "." + (ContentSubtype)i : typeName + "." + i;
								info.TryGetValue(pathIndexed, out var curpath);
								if (content.IsEmpty(i)) ++curpath.skipped_empty;
								else if (content.IsZENROVEXLinkByIndex(i)) ++curpath.skipped_zenrovex;
								else {
									string localPath = content.FullLocalPathByIndex(i, from_folder);
									if (string.IsNullOrEmpty(localPath)) {
										Log.Write("Prj4_moveImportToViewer : from localPath == null");
										res = new ResultInfo(Result.UnexpectedError); // ERROR !!!
										break;
									}

									string localPath2 = content.FullLocalPathByIndex(i, to_folder);
									if (string.IsNullOrEmpty(localPath2)) {
										Log.Write("Prj4_moveImportToViewer : to localPath == null");
										res = new ResultInfo(Result.UnexpectedError); // ERROR !!!
										break;
									}

									if (File.Exists(localPath)) {
										Log.Write(Utils.GlobalConfig.LogFlag.Content, "  {0} : '\\{1}'", i, wa.toRelPath(localPath));
										try {
											if (!File.Exists(localPath2)) { Utils.TryMove(localPath, localPath2, wa.Prj4_FolderPath() + "\\"); ++curpath.moved; }
											else ++curpath.exists;
										}
										catch (Exception e) {
											Log.Write(e.ToString());
											res = new ResultInfo(Result.IOError,null,e); // ERROR !!!
											break;
										}
									} else {
										if(!File.Exists(localPath2)) {
											Log.Write("Prj4_moveImportToViewer : [{1}] : can't find file : '{0}'",wa.toRelPath(localPath),content.ToString());
											res = new ResultInfo(Result.UnexpectedError); // ERROR!!!
											break;
										}
										++curpath.exists;
									}
								}

								if (is_sheet) info[pathIndexed] = curpath;
							}
							if (!res.IsOk) break;
						}
						Log.Write("total sheet contents: {0}, contents_pathes: {1}", contents_sheets, contents_pathes);
						foreach (var x in info) {
							if (x.Value.exists + x.Value.moved + x.Value.skipped_empty + x.Value.skipped_zenrovex == 0) continue;
							Log.Write("  '{0}' : {1}", x.Key, x.Value.ToString());
						}
					}
					try {
						// The source branch folder is deleted recursively whenever the folders
						// differ. A delete failure is only logged and does not change res.
						var from = Path.Combine(wa.Prj4_FolderPath(), from_folder);
						if(Directory.Exists(from)) Directory.Delete(from,true);
					}
					catch (Exception e) {
						Log.Write("ERROR deleting branch folder : [{0}]", e.ToString());
					}
				}

				return res;
            }
		}
		class DocumentScope {
			public Document _doc;
		}
		/// <summary>
		/// Holds the source and target revisions. Each of its two methods fills one of them.
		/// </summary>
		class ImportScope {
			public ProjectRev from;
			public MoveImportToViewerArgs moveImportToViewerArgs;
			public ProjectRev to;
			public Project project;

			internal ResultInfo ReadImportRevision(SQLiteConnection dbc) {
				// First throws when no revision has import_revision_id, so the id must exist.
				from = dbc.Table<ProjectRev>().Where((row) => (row.id == moveImportToViewerArgs.import_revision_id)).First();
				return ResultInfo.Ok;
			}

			// check target branch Viewer
			internal ResultInfo EnsureViewerBranch(SQLiteConnection dbc) {
				// Takes the first viewer-branch revision. If there is none, the branch is created
				// and then read again with First. SQLError is returned when creation fails, and to
				// stays null in that case.
				to = dbc.Table<ProjectRev>().Where((row) => (row.branch_type == ProjectBranchType.viewer)).FirstOrDefault();
				if (to == null) {
					if (!project.CreateRevisionBranch(ProjectBranchType.viewer, false, true)) {
						return new ResultInfo(Result.SQLError);
					}
					to = dbc.Table<ProjectRev>().Where((row) => (row.branch_type == ProjectBranchType.viewer)).First();
				}
				return ResultInfo.Ok;
			}
		}
	}
}
