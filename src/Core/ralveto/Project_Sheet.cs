/*
 * Replaces a sheet's body with a PDF or DWF content record in the current project revision. Update
 * builds a two-item SheetLocation, with item 0 a preview image named by the thumbnail's hash and
 * item 1 the sheet file with its zenrovex link, then copies the thumbnail to the preview path. In
 * one transaction it updates the stored body row if that row belongs to the current revision or
 * else inserts a new one, rebuilds body and body_responce from the row and reports the change to
 * the documents cache. Parts use DocumentPartContent rows, whole documents use DocumentContent
 * rows.
 */
using System;
using System.IO;
using SQLite;
using ralveto.db;
using amazon;
using amazon.lib;

namespace ralveto
{
	public partial class Project
	{
		public partial class Sheet: DocumentPart
		{
			/// <summary>
			/// Update and the constructor turn a DocumentContentSubType into this enum by a plain
			/// numeric cast, so the body type follows the sub-type's underlying number.
			/// </summary>
			public enum BodyTypeEnum
			{
				UNKNOWN = 0,
				Tiles = 1,
				PDF = 2,
				DWF = 3,
				// 016's names: the older tiled sheets, and sheets of a document file (PDF) or drawing data (DWF)
				Legacy = Tiles,
				File = PDF,
				Data = DWF
			}

			public bool Update ( string thumbPath, string zenrovex_provider, string zenrovex_file_id, DocumentContentSubType sub_type, int page_number, string page_ocr , int rotation, vim.SSheet ssheet, string revision)
			{
				// Refuses to change a sheet while the main revision is current, and accepts only
				// the sheet PDF and DWF sub-types.
				if ( project .CurrentProjectRevIsMain () ) {
					return false;
				}

				if ( ( sub_type != DocumentContentSubType .sheet_pdf ) && ( sub_type != DocumentContentSubType .sheet_dwf ) ) {
					return false;
				}
				ZENROVEXLink prevLink = new ZENROVEXLink ( project, zenrovex_provider, zenrovex_file_id );
				// A given ssheet is copied through a serialize/deserialize round trip, so
				// SetRevision acts on the copy and not on the caller's object; with no ssheet, one
				// named after the last path element is created only when a revision is given.
				if (ssheet != null )
					ssheet = vim.SSheet .Deserialize ( vim.SSheet .SerializeToBytes ( ssheet ) );
				else if (!String.IsNullOrEmpty(revision) )
					ssheet = vim.SSheet.Create(path[path.Count - 1], this.UUID);
				if (ssheet != null) ssheet.SetRevision(revision);

				vim .SheetLocation loc = new vim .SheetLocation () {
					items = vim .ItemLocation .CreateEmptyList ( 2 ),
					page_num = page_number,
					page_ocr = page_ocr,
					rotation = rotation,
					sheet = ssheet
				};

				SheetContent c;
				if ( !string.IsNullOrEmpty ( thumbPath ) ) {
					// The preview name is the thumbnail file's hash in decimal plus ".png"; an
					// empty file name means the sheet has no preview.
					UInt64 hash = vim.Hash.file(0, thumbPath, -1);
					loc.items[0].file_name = hash.ToString() + ".png" ;
				} else {
					loc.items[0].file_name = String.Empty;
				}
				loc.items[1].file_name = path[path.Count - 1];
				loc.items[1].zenrovex_provider = prevLink.Provider;
				loc.items[1].zenrovex_file_id = prevLink.FileId;
				c = new SheetContent ( project, (BodyTypeEnum)sub_type ) ;
				c.setLocation ( loc );

				// The copy happens only when nothing exists yet at the preview path; a failure is
				// logged and returns false before any database change.
				if ( !string.IsNullOrEmpty ( thumbPath ) ) {
					try {
						string previewPath = c .FullLocalPath ( ContentSubtype .Preview, project .currentProjectRev .branch_folder );
						if ( !File .Exists ( previewPath ) ) {
							Utils.EnsureDirectory ( previewPath );
							File .Copy ( thumbPath, previewPath );
						}
					} catch ( Exception ex ) {
						Log .Write ( "{0}", ex.ToString () );
						return false;
					}
				}
				if ( IsPart ) {
					DocumentPartContent body_part_content = new DocumentPartContent () {
						uuid = Guid .NewGuid () .ToString ( "N" ),
						project_revision_id = project .currentProjectRev.id,
						type = DocumentContentType .body,
						sub_type = sub_type,
						location = vim .SheetLocation .SerializeToBytes ( loc )
					};
					// The stored body row is reused only if it was created in the current
					// revision; otherwise a new row with a fresh uuid is inserted, leaving the
					// older revision's row as it was. Either way body_part_content then refers to
					// the stored row, so its id goes into the new response.
					ResultInfo res = project .try_transaction_commit ( ( SQLiteConnection dbc ) => {
						// UPDATE OR ADD part body_content
						var body_part = dbc .Table<DocumentPartContent>() .Where(row => row.id == Body.content_id).FirstOrDefault();
						if (body_part != null && body_part.project_revision_id == project.currentProjectRev.id)
						{
							body_part.location = body_part_content.location;
							body_part.sub_type = sub_type;
							dbc.Update(body_part);
							body_part_content = body_part;
						}
						else
						{
							body_part_content.document_part_id = this.part_id;
							dbc.Insert(body_part_content);
						}

						Responce bodyResponce = new Responce () {
							content_id = body_part_content.id,
							project_revision_id = project .currentProjectRev .id,
							location = body_part_content.location,
							branch_folder = project .currentProjectRev .branch_folder,
							isPart = IsPart
						};
						// body and body_responce are rebuilt from the stored row, and the cache is
						// notified, inside the transaction callback.
						body = new SheetContent (project, (BodyTypeEnum)sub_type);
						body_responce = bodyResponce;
						project .documentsCacheChange ( UUID, this, DocumentChange .Field .Body );
						return ResultInfo .Ok;
					} );
					return res .res == Result .Ok;
				} else {
					DocumentContent body_content = new DocumentContent () {
						uuid = Guid .NewGuid () .ToString ( "N" ),
						project_revision_id = project .currentProjectRev.id,
						type = DocumentContentType .body,
						sub_type = sub_type,
						location = vim.SheetLocation.SerializeToBytes ( loc )
					};
					// Same update-or-insert as the part branch, except that a new row is linked by
					// the document id rather than the part id.
					ResultInfo res = project.try_transaction_commit ( ( SQLiteConnection dbc ) => {
						// UPDATE OR ADD body_content
						var doc = dbc.Table<DocumentContent>().Where(row => row.id == Body.content_id).FirstOrDefault();
						if (doc != null && doc.project_revision_id == project.currentProjectRev.id)
						{
							doc.location = body_content.location;
							doc.sub_type = sub_type;
							dbc.Update(doc);
							body_content = doc;
						}
						else
						{
							body_content.document_id = this.id;
							dbc.Insert(body_content);
						}
						Responce bodyResponce = new Responce() {
							content_id = body_content.id,
							project_revision_id = project.currentProjectRev.id,
							location = body_content.location,
							branch_folder = project .currentProjectRev .branch_folder,
							isPart = IsPart
						};
						body = new SheetContent (project, (BodyTypeEnum)sub_type);
						body_responce = bodyResponce;
						project .documentsCacheChange ( UUID, this, DocumentChange .Field .Body );
						return ResultInfo .Ok;
					} );
					return res .res == Result .Ok;
				}
			}

			public Sheet(Project project, Responce responce_path) : base(project)
			{
				responce = responce_path;
			}

			/// <summary>
			/// The body's type comes from the body response's sub_type before makeBody loads that
			/// response into it.
			/// </summary>
			public Sheet(Project project, Responce responce_path, Responce responce_body)
				: base(project)
			{
				responce = responce_path;
				body = new SheetContent(project, (BodyTypeEnum)responce_body.sub_type);
				makeBody(responce_body);
			}

			/// <summary>
			/// Full path of the sheet file, given only when the file exists locally; otherwise the
			/// method logs and returns null.
			/// </summary>
			public string LocalPath
			{
				get
				{
					if (Body.IsLocalExist(ContentSubtype.Sheet))
					{
						return Body.FullLocalPath(ContentSubtype.Sheet);
					}
					else
					{
						Log.Write("Trying to access missing local sheet content.");
						return null;
					}
				}
			}

			/// <summary>
			/// Without a sheet the text falls back to the last path element, then to an empty
			/// string.
			/// </summary>
			public override string ToString()
			{
				return sheet != null ? sheet.ToString() : (path != null && path.Count > 0 ? path[path.Count - 1] : "");
			}
		}

	}

}
