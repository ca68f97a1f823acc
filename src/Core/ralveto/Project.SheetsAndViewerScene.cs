/*
 * Sheets, viewpoints and the viewer scene of a Project are added, listed, looked up and removed
 * here, on top of revision-scoped SQLite rows and an in-memory document cache. A new sheet is
 * stored as a document, or on import branches a document part, together with a path content row
 * and a body content row, all written in one committed transaction after its files are copied into
 * the current branch folder. The listing methods first rebuild the in-memory views for the current
 * revision, then read top-level documents before document parts, reusing cached objects keyed by
 * external uuid and caching the ones they build. GetSheet also resolves uuids that carry an
 * underscore suffix through the split helpers. The viewer-scene members resolve content rows of
 * the scene types and keep one open properties object in a field shared by the open and dispose
 * methods.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using ralveto.db;
using vim;
using Xml = System.Xml;

namespace ralveto
{
	public partial class Project : IEnumerable<ProjectEntry>, IDisposable
	{
		/// <summary>
		/// Adds a sheet whose preview image and sheet file are on local disk. It returns null
		/// without touching the database when path is null or empty, when thumbPath or sheetPath is
		/// empty, when the current revision is main, when the subtype is neither sheet_pdf nor
		/// sheet_dwf, or when a file copy throws. Stored file names come from content hashes, so
		/// adding the same file twice reuses one copy in the branch folder. useHashCache lets
		/// repeated calls for the same sheetPath skip rehashing the file.
		/// </summary>
		public Sheet AddSheet(List<string> path, string thumbPath, string sheetPath, DocumentContentSubType sub_type, int page_number, string page_ocr, int rotation, string revision, bool useHashCache = false)
		{
			db.Document doc;
			DocumentContent path_content;
			DocumentContent body_content;
			Sheet sheet;

			if (!(path != null && path.Count != 0 && !string.IsNullOrEmpty(thumbPath)) || string.IsNullOrEmpty(sheetPath))
				return null;
			if (CurrentProjectRevIsMain())
				return null;
			if (!(sub_type == DocumentContentSubType.sheet_pdf || sub_type == DocumentContentSubType.sheet_dwf))
				return null;

			// Two fresh GUIDs are made. external_uuid is the key later passed to the document
			// cache.
			doc = new db.Document() { uuid = Guid.NewGuid().ToString("N"), external_uuid = Guid.NewGuid().ToString("N"), type = DocumentType.sheet, created_project_revision_id = currentProjectRev.id };
			path_content = new DocumentContent() { uuid = Guid.NewGuid().ToString("N"), project_revision_id = currentProjectRev.id, type = DocumentContentType.path, location = PathLocation.SerializeToBytes(new PathLocation() { items = path }) };

			// A sheet descriptor is built only when a revision string is given. It is created from
			// the last path element and the new external uuid.
			SSheet sheet_desc;
			if (!string.IsNullOrEmpty(revision))
			{
				sheet_desc = SSheet.Create(path[path.Count - 1], doc.external_uuid);
				sheet_desc.SetRevision(revision);
			}
			else
				sheet_desc = null;

			// Item 0 holds the preview and item 1 the sheet file, the same order the import
			// overload uses with preview_idx and tiles_idx.
			SheetLocation body_location = new SheetLocation() { items = ItemLocation.CreateEmptyList(2), page_num = page_number, page_ocr = page_ocr, rotation = rotation, sheet = sheet_desc };

			// The preview is renamed to its hash plus .png whatever its original extension. For
			// example, a hash of 987 gives 987.png.
			ulong crc = Hash.file(0, thumbPath);
			body_location.items[0].file_name = crc.ToString() + ".png";

			// _sheetHash remembers only the last hashed sheetPath and its hash. A different path,
			// or useHashCache set to false, rehashes the file and replaces that pair.
			if (useHashCache && _sheetHash.Key == sheetPath)
			{
				crc = _sheetHash.Value;
			}
			else
			{
				crc = Hash.file(0, sheetPath);
				_sheetHash = new KeyValuePair<string, ulong>(sheetPath, crc);
			}
			// The sheet file keeps its own extension, lowercased. For example, a hash of 123 on a
			// file named A.PDF gives 123.pdf.
			body_location.items[1].file_name = crc.ToString() + Path.GetExtension(sheetPath).ToLower();

			body_content = new DocumentContent() { uuid = Guid.NewGuid().ToString("N"), project_revision_id = currentProjectRev.id, type = DocumentContentType.body, sub_type = sub_type, location = SheetLocation.SerializeToBytes(body_location) };

			// The cast maps DocumentContentSubType to Sheet.BodyTypeEnum by numeric value, so the
			// two enums' values must line up for these subtypes.
			SheetContent sheet_content = new SheetContent(this, (Sheet.BodyTypeEnum)sub_type);
			sheet_content.setLocation(body_location);

			// Files are copied before the transaction, so a copy failure returns before any row
			// exists. An existing target is left as it is, since its hashed name points to the
			// same content.
			try
			{
				string new_thumb_path = sheet_content.FullLocalPath(ContentSubtype.Preview, currentProjectRev.branch_folder);
				if (!File.Exists(new_thumb_path))
				{
					Utils.EnsureDirectory(new_thumb_path);
					File.Copy(thumbPath, new_thumb_path);
				}
				string new_sheet_path = sheet_content.FullLocalPath(ContentSubtype.Sheet, currentProjectRev.branch_folder);
				if (!File.Exists(new_sheet_path))
				{
					Utils.EnsureDirectory(new_sheet_path);
					File.Copy(sheetPath, new_sheet_path);
				}
			}
			catch (Exception ex)
			{
				Log.Write("{0}", ex.ToString());
				return null;
			}

			sheet = null;

			// doc.id is known only after its Insert, so the two content rows get document_id
			// between the inserts. The rows are then read back through queryDocumentContent to
			// build the Sheet from Responce objects, as the listing code does.
			ResultInfo error = try_transaction_commit(
				delegate (SQLiteConnection dbc)
				{
					dbc.Insert(doc);

					path_content.document_id = doc.id;
					dbc.Insert(path_content);

					body_content.document_id = doc.id;
					dbc.Insert(body_content);

					Responce path_location = queryDocumentContent(doc.id, DocumentContentType.path, null);
					Responce body_location = queryDocumentContent(doc.id, DocumentContentType.body, null);

					sheet = new Sheet(this, path_location, body_location);
					return ResultInfo.Ok;
				}
			);

			// sheet stays null if the delegate never reached the Sheet constructor. In that case
			// nothing is cached and null is returned.
			if (sheet != null)
				documentsCacheAdd(doc.external_uuid, sheet, true);

			return sheet;
		}

		/// <summary>
		/// Adds a sheet whose file is referenced through a ZENROVEX provider and file id instead of
		/// being copied from local disk. Only the path is required. When thumbPath is empty, the
		/// preview item gets an empty file name and nothing is copied. The same main-revision and
		/// subtype checks apply as in the local overload, and the database writes follow the same
		/// order.
		/// </summary>
		public Sheet AddSheet(List<string> path, string thumbPath, string zenrovex_provider, string zenrovex_file_id, DocumentContentSubType sub_type, int page_number, string page_ocr, int rotation, string revision)
		{
			db.Document doc;
			DocumentContent path_content;
			DocumentContent body_content;
			Sheet sheet;
			ZENROVEXLink zenrovex_link;

			if (path == null || path.Count == 0)
				return null;
			if (CurrentProjectRevIsMain())
				return null;
			if (!(sub_type == DocumentContentSubType.sheet_pdf || sub_type == DocumentContentSubType.sheet_dwf))
				return null;

			zenrovex_link = new ZENROVEXLink(this, zenrovex_provider, zenrovex_file_id, null);

			doc = new db.Document() { uuid = Guid.NewGuid().ToString("N"), external_uuid = Guid.NewGuid().ToString("N"), type = DocumentType.sheet, created_project_revision_id = currentProjectRev.id };
			path_content = new DocumentContent() { uuid = Guid.NewGuid().ToString("N"), project_revision_id = currentProjectRev.id, type = DocumentContentType.path, location = PathLocation.SerializeToBytes(new PathLocation() { items = path }) };

			SSheet sheet_desc;
			if (!string.IsNullOrEmpty(revision))
			{
				sheet_desc = SSheet.Create(path[path.Count - 1], doc.external_uuid);
				sheet_desc.SetRevision(revision);
			}
			else
				sheet_desc = null;

			SheetLocation body_location = new SheetLocation() { items = ItemLocation.CreateEmptyList(2), page_num = page_number, page_ocr = page_ocr, rotation = rotation, sheet = sheet_desc };

			if (!string.IsNullOrEmpty(thumbPath))
			{
				ulong crc = Hash.file(0, thumbPath);
				body_location.items[0].file_name = crc.ToString() + ".png";
			}
			else
			{
				body_location.items[0].file_name = string.Empty;
			}

			// Item 1 names the file by the last path element and carries the provider and file id
			// as read back from the link object, rather than a hash of a local file.
			body_location.items[1].file_name = path[path.Count - 1];
			body_location.items[1].zenrovex_provider = zenrovex_link.Provider;
			body_location.items[1].zenrovex_file_id = zenrovex_link.FileId;

			body_content = new DocumentContent() { uuid = Guid.NewGuid().ToString("N"), project_revision_id = currentProjectRev.id, type = DocumentContentType.body, sub_type = sub_type, location = SheetLocation.SerializeToBytes(body_location) };

			SheetContent sheet_content = new SheetContent(this, (Sheet.BodyTypeEnum)sub_type);
			sheet_content.setLocation(body_location);

			// Only the preview is copied here. A failed copy returns null before any row is
			// written.
			if (!string.IsNullOrEmpty(thumbPath))
			{
				try
				{
					string new_thumb_path = sheet_content.FullLocalPath(ContentSubtype.Preview, currentProjectRev.branch_folder);
					if (!File.Exists(new_thumb_path))
					{
						Utils.EnsureDirectory(new_thumb_path);
						File.Copy(thumbPath, new_thumb_path);
					}
				}
				catch (Exception ex)
				{
					Log.Write("{0}", ex.ToString());
					return null;
				}
			}

			sheet = null;

			ResultInfo error = try_transaction_commit(
				delegate (SQLiteConnection dbc)
				{
					dbc.Insert(doc);

					path_content.document_id = doc.id;
					dbc.Insert(path_content);

					body_content.document_id = doc.id;
					dbc.Insert(body_content);

					Responce path_location = queryDocumentContent(doc.id, DocumentContentType.path, null);
					Responce body_location = queryDocumentContent(doc.id, DocumentContentType.body, null);

					sheet = new Sheet(this, path_location, body_location);
					return ResultInfo.Ok;
				}
			);

			if (sheet != null)
				documentsCacheAdd(doc.external_uuid, sheet, true);

			return sheet;
		}

		/// <summary>
		/// Records a sheet as a part of the document currently being imported and writes a new path
		/// row and a new body content row for the current revision on each call. It throws when no
		/// current document is set or the branch is not an import branch. An existing part with the
		/// same guid is reused, so re-importing a sheet adds content rows to it rather than a
		/// second part. The caller's path list may be changed in place.
		/// </summary>
		public void AddSheet(SSheet sheetDesc, List<string> path, string tilesPath, string thumbPath)
		{
			if (data == null || data.CurrentDocumentId == 0)
				throw new InvalidOperationException("Invalid data or CurrentDocumentId");

			if (currentProjectRev.branch_type != ProjectBranchType.import)
				throw new InvalidOperationException("Invalid branch type");

			try_transaction_commit(
				delegate (SQLiteConnection dbc)
				{
					int document_part_id = 0;

					// Looks up the part by the sheet's guid within the current document. A new
					// part is inserted only when none exists, and its id is read after Insert
					// fills it.
					Responce part = queryDocumentPartContentExternal(data.CurrentDocumentId, sheetDesc.guid, DocumentContentType.path, null);
					if (part != null)
					{
						document_part_id = part.part_id;
					}
					else
					{
						db.DocumentPart doc_part = new db.DocumentPart() { uuid = Guid.NewGuid().ToString("N"), external_uuid = sheetDesc.guid, document_id = data.CurrentDocumentId, type = DocumentPartType.sheet, created_project_revision_id = currentProjectRev.id };
						dbc.Insert(doc_part);
						document_part_id = doc_part.id;
					}

					// Merges the sheet name into the description under descriptionTitle while
					// keeping values that no longer match the stored sheet. A title equal to the
					// stored sheet name is replaced, and any other title is left alone. In the
					// same way, the last path element becomes the new number only if it still
					// equals the old number. Example: stored name Plan, title Plan, new name
					// Ground Plan gives the title Ground Plan, but a title edited to Level 0
					// stays.
					var descKey = "descriptionTitle";

					Sheet existingSheet = GetSheet(sheetDesc.guid);
					ObjectDescripData existingDesc = null; int existingSheetDescPos = -1;
					if (existingSheet != null && existingSheet.desc != null && existingSheet.desc.descriptions != null)
					{
						existingSheetDescPos = existingSheet.desc.descriptions.FindIndex(d => d.key == descKey);
						existingDesc = existingSheet.desc;
					}
					var sheetDesc1 = new EntryStringString();
					sheetDesc1.key = descKey;
					sheetDesc1.value = sheetDesc.name;
					if (existingDesc == null)
						existingDesc = new ObjectDescripData() { descriptions = new List<EntryStringString>() { sheetDesc1 } };
					else
						if (existingSheetDescPos == -1)
							existingDesc.descriptions.Add(sheetDesc1);
						else
						{
							if (existingSheet.sheet != null)
							{
								if (existingDesc.descriptions[existingSheetDescPos].value == existingSheet.sheet.name)
									existingDesc.descriptions[existingSheetDescPos].value = sheetDesc.name;
								if (existingSheet.sheet.number == path[path.Count - 1])
									path[path.Count - 1] = sheetDesc.number;
							}
							else
								Log.Write("existingSheet.sheet is null : [{0}]", existingSheet.ToString());
						}

					// Tags of an existing sheet are carried into the new path content so the
					// import keeps them.
					PathLocation path_location = new PathLocation()
					{
						items = path,
						desc = existingDesc,
						tags = (existingSheet != null) ? existingSheet.tags : null
					};

					DocumentPartContent path_content = new DocumentPartContent()
					{
						uuid = Guid.NewGuid().ToString("N"),
						document_part_id = document_part_id,
						project_revision_id = currentProjectRev.id,
						type = DocumentContentType.path,
						location = PathLocation.SerializeToBytes(path_location)
					};

					// Round-tripping through bytes yields a separate descriptor, so the filtering
					// below leaves the caller's sheetDesc untouched.
					var bytes = SSheet.SerializeToBytes(sheetDesc);
					// fix for Revit : descriptions.value.Length can be greater that 64
					var sheetDesc2 = SSheet.Deserialize(bytes);
					const int strLen = 64;
					if (sheetDesc2.desc != null && sheetDesc2.desc.descriptions != null)
					{
						var lst = sheetDesc2.desc.descriptions;
						// Entries whose key or value is longer than 64 characters are dropped. The
						// ix-- after RemoveAt re-checks the index that the next entry shifted
						// into. Example: with three entries and the second one 70 characters long,
						// the second is removed and the old third is then tested at index 1.
						for (int ix = 0; ix < lst.Count; ix++)
						{
							if ((lst[ix].value != null && lst[ix].value.Length > strLen) || (lst[ix].key != null && lst[ix].key.Length > strLen))
							{
								lst.RemoveAt(ix--);
							}
						}
					}


					DocumentPartContent body_content = new DocumentPartContent()
					{
						uuid = Guid.NewGuid().ToString("N"),
						document_part_id = document_part_id,
						project_revision_id = currentProjectRev.id,
						type = DocumentContentType.body,
						sub_type = Sheet.SubType(tilesPath)
					};

					// file_name is the descriptor's id as text, and it stays null when there is no
					// tiles path.
					SheetLocation sheet_location = new SheetLocation()
					{
						file_name = (string.IsNullOrEmpty(tilesPath)) ? null : sheetDesc.id.ToString(),
						sheet = sheetDesc2,
						items = ItemLocation.CreateEmptyList(2)
					};

					// Paths are stored relative to the current branch folder, and both items are
					// flagged CLOUD_EXIST. For the sheet_tiles subtype, item 1 holds the bare
					// relative path; other subtypes go through UpdateItemLocation.
					if (!string.IsNullOrEmpty(tilesPath))
					{
						var new_file_name = MakePath(FileType.Sheets, Path.ChangeExtension(sheet_location.file_name, Path.GetExtension(tilesPath)));
						var new_path_to_file = Path.Combine(CurrentBranchFolderPath(), new_file_name);

						int preview_idx = 0;
						int tiles_idx = 1;
						string sheet_path_rel = Utils.SafeMakeRelativePath(CurrentBranchFolderPath(), tilesPath);
						if (body_content.sub_type == DocumentContentSubType.sheet_tiles)
						{
							sheet_location.items[tiles_idx].file_name = sheet_path_rel;
						}
						else
						{
							Utils.UpdateItemLocation(sheet_location.items[tiles_idx], sheet_path_rel, CurrentBranchFolderPath(), false);
						}

						sheet_location.items[tiles_idx].cloud_flags = (int)vim.ItemLocation.Flags.CLOUD_EXIST;

						string tumb_path_rel = Utils.SafeMakeRelativePath(CurrentBranchFolderPath(), thumbPath);
						sheet_location.items[preview_idx] = Utils.LocalItemLocation(tumb_path_rel, CurrentBranchFolderPath());
						sheet_location.items[preview_idx].cloud_flags = (int)vim.ItemLocation.Flags.CLOUD_EXIST;
					}
					else
					{
						// Without a tiles path, both items get empty file names, so the body
						// location still has its two entries.
						sheet_location.items[0].file_name = string.Empty;
						sheet_location.items[1].file_name = string.Empty;
					}

					body_content.location = SheetLocation.SerializeToBytes(sheet_location);

					// The body row is inserted before the path row, and both share
					// document_part_id.
					dbc.Insert(body_content);
					dbc.Insert(path_content);

					return ResultInfo.Ok;
				}
			);
		}

		/// <summary>
		/// Returns every sheet visible in the current revision: top-level sheet documents first,
		/// then sheet parts. The in-memory views are rebuilt for the current revision before the
		/// queryView calls. A cached object is returned as it is. Otherwise a Sheet is built only
		/// when a body with a location exists; its link is attached and it is cached under its
		/// external uuid, or under its part external uuid for parts. Rows without a location are
		/// skipped.
		/// </summary>
		public List<Sheet> GetListSheets()
		{
			List<Sheet> lst = new List<Sheet>();

			memDB.MakeViewDocumentContent(currentProjectRev);
			memDB.MakeViewDocumentPartContent(currentProjectRev);

			try_transaction_rollback(
				delegate (SQLiteConnection dbc)
				{
					List<Responce> documents_data = queryViewDocuments(DocumentType.sheet, DocumentContentType.path, null);
					if (documents_data != null)
					{
						foreach (Responce row in documents_data)
						{
							if (row.location != null)
							{
								IDocument doc = documentsCacheGet(row.external_uuid);
								if (doc != null)
								{
									lst.Add(doc as Sheet);
									continue;
								}

								Responce body = queryViewDocumentContent(row.id, DocumentContentType.body, null);
								if (body != null && body.location != null)
								{
									Sheet sheet = new Sheet(this, row, body);

									sheet.SetLink(queryViewDocumentContent(sheet.id, DocumentContentType.link, null));

									lst.Add(sheet);
									documentsCacheAdd(row.external_uuid, sheet);
								}
							}
						}
					}


					List<Responce> document_parts_data = queryViewDocumentParts(DocumentPartType.sheet, DocumentContentType.path, null);
					if (document_parts_data != null)
					{
						foreach (Responce row in document_parts_data)
						{
							if (row.location != null)
							{
								IDocument doc = documentsCacheGet(row.part_external_uuid);
								if (doc != null)
								{
									lst.Add(doc as Sheet);
									continue;
								}

								Responce body = queryViewDocumentPartContent(row.part_id, DocumentContentType.body, null);
								if (body != null && body.location != null)
								{
									Sheet sheet = new Sheet(this, row, body);

									// The link lookup uses the sheet's id against the document
									// content view, for parts as well as for documents.
									sheet.SetLink(queryViewDocumentContent(sheet.id, DocumentContentType.link, null));

									lst.Add(sheet);
									documentsCacheAdd(row.part_external_uuid, sheet);
								}
							}
						}
					}
					return ResultInfo.Ok;
				}
			);

			return lst;
		}
		/// <summary>
		/// Refreshes the link only for sheets already in the cache. Rows that are not cached are
		/// skipped and no Sheet is built for them, so only sheets loaded earlier, for example by
		/// GetListSheets, are updated.
		/// </summary>
		public void UpdateSheetsLink()
		{
			memDB.MakeViewDocumentContent(currentProjectRev);
			memDB.MakeViewDocumentPartContent(currentProjectRev);

			try_transaction_rollback(
				delegate (SQLiteConnection dbc)
				{
					List<Responce> documents_data = queryViewDocuments(DocumentType.sheet, DocumentContentType.path, null);
					if (documents_data != null)
					{
						foreach (Responce row in documents_data)
						{
							if (row.location != null)
							{
								IDocument doc = documentsCacheGet(row.external_uuid);
								if (doc != null)
								{
									Sheet sheet = doc as Sheet;
									sheet.SetLink(queryViewDocumentContent(sheet.id, DocumentContentType.link, null));
								}
							}
						}
					}


					List<Responce> document_parts_data = queryViewDocumentParts(DocumentPartType.sheet, DocumentContentType.path, null);
					if (document_parts_data != null)
					{
						foreach (Responce row in document_parts_data)
						{
							if (row.location != null)
							{
								IDocument doc = documentsCacheGet(row.part_external_uuid);
								if (doc != null)
								{
									Sheet sheet = doc as Sheet;
									sheet.SetLink(queryViewDocumentContent(sheet.id, DocumentContentType.link, null));
								}
							}
						}
					}
					return ResultInfo.Ok;
				}
			);
		}

		/// <summary>
		/// Appends an underscore and the suffix, while a null suffix returns uuid unchanged.
		/// Example: abc and 3 give abc_3, which SplitSheetUuidEx splits back.
		/// </summary>
		public static string makeSheetUUID(string uuid, string uuid_suffix)
		{
			if (uuid_suffix == null)
				return uuid;
			return uuid + "_" + uuid_suffix;
		}

		private static string getSheetShortUUID(string uuid)
		{
			return SplitSheetUuidEx(uuid, out _);
		}

		/// <summary>
		/// Splits at the first underscore, so abc_3_x returns abc with suffix 3_x. A uuid that is
		/// null, empty or has no underscore comes back as it is, with suffix null. A leading
		/// underscore gives an empty prefix.
		/// </summary>
		public static string SplitSheetUuidEx(string uuid, out string suffix)
		{
			suffix = null;
			if (string.IsNullOrEmpty(uuid))
				return uuid;

			int index = uuid.IndexOf('_');
			if (index < 0)
				return uuid;

			suffix = uuid.Substring(index + 1);
			return uuid.Substring(0, index);
		}

		/// <summary>
		/// Looks up one sheet by external uuid. With revision null it searches the current revision
		/// and uses and fills the cache; with a given revision it bypasses the cache entirely. A
		/// suffixed uuid such as abc_2 first tries the cache for abc_2, then for abc. The database
		/// search tries a top-level document with the exact uuid first, then document parts whose
		/// uuid starts with the short form, preferring the exact uuid over the short one. It
		/// returns null when nothing with a body location is found.
		/// </summary>
		public Sheet GetSheet(string external_uuid, ProjectRev revision = null)
		{
			ProjectRev rev = currentProjectRev;
			if (revision == null)
			{
				// use current revision cache
				IDocument doc = documentsCacheGet(external_uuid);
				if (doc != null)
					return doc as Sheet;
			}
			else
			{
				rev = revision;
			}

			// need all because there are doc_parts with external_uuid+"_"+page_num and without
			string shortExternalUuid = getSheetShortUUID(external_uuid);
			string[] uuids;
			if (!String.Equals(shortExternalUuid, external_uuid))
			{
				if (revision == null)
				{
					// try short, but carefully
					IDocument doc = documentsCacheGet(shortExternalUuid);
					if (doc != null)
						return (doc as Sheet);
				}
				uuids = new string[] { external_uuid, shortExternalUuid };
			}
			else
			{
				uuids = new string[] { external_uuid };
			}

			Sheet sheet = null;

			try_transaction_rollback(
				delegate (SQLiteConnection dbc)
				{
					Responce path = queryDocumentContentExternal(external_uuid, DocumentContentType.path, rev);
					Responce body = null;
					if (path != null && path.location != null)
					{
						body = queryDocumentContent(path.id, DocumentContentType.body, rev);
					}
					else
					{
						// The short uuid followed by % fetches the parts for every suffix of the
						// same sheet in one query.
						List<Responce> lst = queryDocumentPartContentExternalList(shortExternalUuid + "%", DocumentContentType.path, rev);
						if (lst != null && lst.Count > 0)
						{
							// uuids is scanned in order, so the full uuid wins over the short one.
							// The inner break leaves only the row loop, and the check after it
							// stops the uuid loop too. Example: for a request of abc_2 with parts
							// abc, abc_1 and abc_2 listed, abc_2 matches on the first pass.
							foreach (var u in uuids)
							{
								foreach (Responce row in lst)
								{
									if (row != null && row.location != null && row.part_external_uuid == u)
									{
										body = queryDocumentPartContent(row.part_id, DocumentContentType.body, rev);
										if (body != null)
										{
											path = row;
											break;
										}
									}
								}
								if (body != null)
									break;
							}
						}
					}

					// The cache key is the requested uuid, so a later call with abc_2 hits the
					// cache even when the row found was abc.
					if (body != null && body.location != null)
					{
						sheet = new Sheet(this, path, body);

						sheet.SetLink(queryDocumentContent(sheet.id, DocumentContentType.link, rev));

						if (revision == null)
							documentsCacheAdd(external_uuid, sheet); // no overlap with other revision
					}
					return ResultInfo.Ok;
				}
			);

			return sheet;
		}

		/// <summary>
		/// Groups description values by key across all sheets from GetListSheets. Each key maps to
		/// the set of distinct values seen, kept in key order by SortedList. Sheets without a
		/// descriptor or without descriptions are skipped.
		/// </summary>
		public IDictionary<string, HashSet<string>> GetSheetGroups()
		{
			List<Sheet> listSheets = GetListSheets();
			SortedList<string, HashSet<string>> groups = new SortedList<string, HashSet<string>>();

			foreach (Sheet sheet in listSheets)
			{
				SSheet s = sheet.sheet;
				if (s == null || s.desc == null || s.desc.descriptions == null)
					continue;

				foreach (var kvp in s.GetDesc())
				{
					addSheetDesc(groups, kvp.Key, kvp.Value, s.id);
				}
			}

			return groups;
		}

		/// <summary>
		/// Creates the set for a key on its first value. Duplicate values collapse in the HashSet.
		/// </summary>
		private void addSheetDesc(IDictionary<string, HashSet<string>> groups, string desc_key, string desc_value, int sheet_id)
		{
			HashSet<string> sheets;
			if (!groups.TryGetValue(desc_key, out sheets))
			{
				sheets = new HashSet<string>();
				groups.Add(desc_key, sheets);
			}
			sheets.Add(desc_value);
		}

		/// <summary>
		/// True when the current revision has a scene definition whose file name resolves to a
		/// non-empty string.
		/// </summary>
		public bool Prj4_IsExistViewerScene()
		{
			return !string.IsNullOrEmpty(Prj4_ViewerScene_DefinitionLocalFileName());
		}

		/// <summary>
		/// Returns the definition's file name, taken from item 0 of its location and joined to the
		/// row's branch folder when one is set. It returns null when there is no row or no
		/// location, or when deserialization throws, which is logged.
		/// </summary>
		public string Prj4_ViewerScene_DefinitionLocalFileName()
		{
			Responce resp = queryContent(ContentType.v_scene_definition);
			if (resp != null && resp.location != null)
			{
				try
				{
					ItemsLocation path = ItemsLocation.Deserialize(resp.location);
					return string.IsNullOrEmpty(resp.branch_folder) ? path.items[0].file_name : Path.Combine(resp.branch_folder, path.items[0].file_name);
				}
				catch (Exception e)
				{
					Log.Write(e.ToString());
				}
			}
			return null;
		}

		/// <summary>
		/// Checks the last main-branch revision rather than the current one. Local projects, and
		/// projects whose main revision query returns 0, report false.
		/// </summary>
		public bool Prj4_IsViewerScenePresentOnCloud()
		{
			if(IsLocal)
				return false;

			bool exist = false;

			ResultInfo error = try_transaction_rollback(
				delegate (SQLiteConnection dbc)
				{
					int main_revision_id = Prj4_QueryLastRevision(ProjectBranchType.main);
					if (main_revision_id == 0)
						return ResultInfo.Ok;

					var mainProjectRev = dbc.Table<ProjectRev>().Where(row => row.id == main_revision_id).First();

					Responce resp = queryContent(ContentType.v_scene_definition, mainProjectRev);
					exist = (resp != null && resp.location != null);
					return ResultInfo.Ok;
				}
			);

			return exist;
		}

		/// <summary>
		/// Removes the scene from the current revision. It returns false on main and true at once
		/// when there is no definition. If the definition row belongs to the current revision,
		/// every content row of that revision with a type ordered before v_scene_SIZE is deleted.
		/// If a definition is still found, a definition row with no location is inserted for the
		/// current revision, which the location checks here treat as no scene. opViewerSceneChanged
		/// is called even when the commit fails.
		/// </summary>
		public bool Prj4_RemoveViewerScene()
		{ 
			if (CurrentProjectRevIsMain())
				return false;

			Responce resp = queryContent(ContentType.v_scene_definition);
			if (resp == null || resp.location == null)
				return true;

			ResultInfo error = try_transaction_commit(
				delegate (SQLiteConnection dbc)
				{
					var rev = currentProjectRev;
					if (resp.project_revision_id == rev.id)
					{
						var table = dbc.Table<db.Content>().Where(row => row.project_revision_id == rev.id && row.content_type < ContentType.v_scene_SIZE);
						if (table != null)
						{
							foreach ( var cont in table )
							{
								dbc.Delete<db.Content>(cont.id);
							}
						}

						// The lookup is repeated after the deletes; if a definition is still
						// found, the location-less row below is still needed.
						resp = queryContent(ContentType.v_scene_definition);
						if (resp == null || resp.location == null)
							return ResultInfo.Ok;
					}
					db.Content item = new db.Content()
					{
						uuid = Guid.NewGuid().ToString("N"),
						project_revision_id = rev.id,
						content_type = ContentType.v_scene_definition
					};
					dbc.Insert(item);
					return ResultInfo.Ok;
				}
			);

			opViewerSceneChanged(true);
			return error.IsOk;
		}

		/// <summary>
		/// Disposes the cached properties object unless it is already disposed, then clears the
		/// field so the next ViewerSceneOpenProps builds a fresh one.
		/// </summary>
		private void ViewerSceneDisposeProps()
		{
			if (prj4_viewerSceneProps != null)
			{
				if (!prj4_viewerSceneProps.IsDisposed)
					prj4_viewerSceneProps.Dispose();
				prj4_viewerSceneProps = null;
			}
		}

		/// <summary>
		/// Returns the single cached properties object while it is not disposed. A disposed one is
		/// dropped and rebuilt from the v_scene_property content. It returns null, leaving the
		/// field null, when that content or its location is missing.
		/// </summary>
		public ViewerSceneProps ViewerSceneOpenProps()
		{
			if (prj4_viewerSceneProps != null)
			{
				if (prj4_viewerSceneProps.IsDisposed)
					prj4_viewerSceneProps = null;
				else
					return prj4_viewerSceneProps;
			}

			Responce resp = queryContent(ContentType.v_scene_property);
			if (resp == null || resp.location == null)
				return null;

			ViewerScenePropsContent vsp_cont = new ViewerScenePropsContent(this, resp);
			prj4_viewerSceneProps = new ViewerSceneProps(vsp_cont);
			return prj4_viewerSceneProps;
		}

		/// <summary>
		/// Returns the properties object only when BeginGetIfcGuid succeeds, otherwise null. Pair a
		/// non-null result with Prj4_ViewerScenePropsEndIfcGuid.
		/// </summary>
		public ViewerSceneProps Prj4_ViewerScenePropsBeginGetIfcGuid()
		{
			ViewerSceneProps vsp = ViewerSceneOpenProps();
			if (vsp != null && vsp.BeginGetIfcGuid())
				return vsp;
			return null;
		}

		/// <summary>
		/// Follows the same pattern for BeginFindByIfcGuid, closed by the same End method.
		/// </summary>
		public ViewerSceneProps Prj4_ViewerScenePropsBeginFindByIfcGuid()
		{
			ViewerSceneProps vsp = ViewerSceneOpenProps();
			if (vsp!= null && vsp.BeginFindByIfcGuid())
				return vsp;
			return null;
		}

		/// <summary>
		/// Accepts null, so it can be given whatever a Begin method returned.
		/// </summary>
		public void Prj4_ViewerScenePropsEndIfcGuid(ViewerSceneProps viewerSceneProps)
		{
			if (viewerSceneProps != null)
				viewerSceneProps.EndIfcGuid();
		}

		/// <summary>
		/// Lists viewpoints of the current revision the same way GetListSheets lists sheets,
		/// documents then parts, through the same cache. A ViewPoint is built from the path row
		/// before its body is checked and is dropped when no body location is found. The body row
		/// is kept on body_responce.
		/// </summary>
		public List<ViewPoint> GetViewPoints()
		{
			List<ViewPoint> lst = new List<ViewPoint>();

			memDB.MakeViewDocumentContent(currentProjectRev);
			memDB.MakeViewDocumentPartContent(currentProjectRev);

			try_transaction_rollback(
				delegate (SQLiteConnection dbc)
				{
					List<Responce> documents_data = queryViewDocuments(DocumentType.view, DocumentContentType.path, null);
					if (documents_data != null)
					{
						foreach (Responce row in documents_data)
						{
							if (row.location != null)
							{
								IDocument doc = documentsCacheGet(row.external_uuid);
								if (doc != null)
								{
									lst.Add(doc as ViewPoint);
									continue;
								}

								ViewPoint vp = new ViewPoint(this, row);
								Responce body = queryViewDocumentContent(vp.id, DocumentContentType.body, null);

								if (body != null && body.location != null)
								{
									vp.body_responce = body;
									vp.SetLink(queryViewDocumentContent(vp.id, DocumentContentType.link, null));
									lst.Add(vp);
									documentsCacheAdd(row.external_uuid, vp);
								}
							}
						}
					}


					List<Responce> document_parts_data = queryViewDocumentParts(DocumentPartType.view, DocumentContentType.path, null);
					if (document_parts_data != null)
					{
						foreach (Responce row in document_parts_data)
						{
							if (row.location != null)
							{
								IDocument doc = documentsCacheGet(row.part_external_uuid);
								if (doc != null)
								{
									lst.Add(doc as ViewPoint);
									continue;
								}

								ViewPoint vp = new ViewPoint(this, row);
								// Part bodies are looked up by part_id, while the link below still
								// uses vp.id.
								Responce body = queryViewDocumentPartContent(vp.part_id, DocumentContentType.body, null);

								if (body != null && body.location != null)
								{
									vp.body_responce = body;
									vp.SetLink(queryViewDocumentContent(vp.id, DocumentContentType.link, null));
									// Viewpoints found as document parts are cached and added
									// to the returned list.
									lst.Add(vp);
									documentsCacheAdd(row.part_external_uuid, vp);
								}
							}
						}
					}
					return ResultInfo.Ok;
				}
			);

			return lst;
		}

		/// <summary>
		/// Works like UpdateSheetsLink: only links of cached viewpoints are refreshed.
		/// </summary>
		public void UpdateViewPointsLink()
		{
			memDB.MakeViewDocumentContent(currentProjectRev);
			memDB.MakeViewDocumentPartContent(currentProjectRev);

			try_transaction_rollback(
				delegate (SQLiteConnection dbc)
				{
					List<Responce> documents_data = queryViewDocuments(DocumentType.view, DocumentContentType.path, null);
					if (documents_data != null)
					{
						foreach (Responce row in documents_data)
						{
							if (row.location != null)
							{
								IDocument doc = documentsCacheGet(row.external_uuid);
								if (doc != null)
								{
									ViewPoint vp = doc as ViewPoint;
									vp.SetLink(queryViewDocumentContent(vp.id, DocumentContentType.link, null));
								}
							}
						}
					}


					List<Responce> document_parts_data = queryViewDocumentParts(DocumentPartType.view, DocumentContentType.path, null);
					if (document_parts_data != null)
					{
						foreach (Responce row in document_parts_data)
						{
							if (row.location != null)
							{
								IDocument doc = documentsCacheGet(row.part_external_uuid);
								if (doc != null)
								{
									ViewPoint vp = doc as ViewPoint;
									vp.SetLink(queryViewDocumentContent(vp.id, DocumentContentType.link, null));
								}
							}
						}
					}
					return ResultInfo.Ok;
				}
			);
		}
	}
}
