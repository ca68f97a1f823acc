/*
 * Adds members to several document types nested in Project: the Cad import-location update, the
 * SceneDesc and SheetContent content wrappers, the Folder part and the Sheet part. Each content
 * wrapper overrides the responce property so that reading it serializes the in-memory location
 * into Responce.location bytes, and setting it deserializes those bytes back. Database work runs
 * inside lambdas passed to project.try_transaction_commit, or to project.try_transaction_rollback
 * when the code only re-reads state. Sheet ties these together: UpdateRegular copies files into
 * the branch folder under content-hash names and writes a body row, RestoreRevision copies older
 * path and body rows into the current revision, and UpdateAfterSynk re-reads rows and reports
 * changes to the project's document cache.
 */
using System;
using System.IO;
using System.Security;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using SQLite;

using amazon.lib;
using vim;
using ralveto.db;

namespace ralveto
{
    public partial class Project
    {
        public partial class Cad : Document
        {
            /// <summary>
            /// With update_db set, a null location is rejected and returns false, and import_local
            /// is assigned before the transaction opens. The field therefore keeps the new value
            /// even when the commit fails. The result is the IsOk of the commit.
            /// </summary>
            public bool ImportLocalUpdate(ImportLocalLocation importLocalLocation, bool update_db=true)
            {
                if (update_db)
                {
                    if (importLocalLocation == null) return false;
                    import_local = importLocalLocation;
                    return project.try_transaction_commit(
                        dbc =>
                        {
                            int document_id = id;
                            // On an import branch, a document whose database row was created by
                            // the current project revision is passed to importLocalUpdate with id
                            // 0 rather than its own id. Every other case passes the document's id
                            // unchanged.
                            if (project.currentProjectRev.branch_type == ProjectBranchType.import)
                            {
                                // check first - this document is located in import?
                                db.Document qDocument = dbc.Table<db.Document>().Where(row => row.id == document_id).FirstOrDefault();
                                if (qDocument != null && qDocument.created_project_revision_id == project.currentProjectRev.id)
                                {
                                    document_id = 0;
                                }
                            }
                            importLocalUpdate(project, dbc, document_id, importLocalLocation);
                            return ResultInfo.Ok;
                        }
                        ).IsOk;
                }
                else
                {
                    // Without a database update only the in-memory field changes. Null is accepted
                    // here, and the method returns true.
                    import_local = importLocalLocation;
                    return true;
                }
            }
            /// <summary>
            /// The this(project) call runs first, so the three CadContent members already exist
            /// when the inherited responce setter runs.
            /// </summary>
            public Cad(Project project, Responce responce):this(project)
            {
                this.responce = responce; //for anchestor
            }
            /// <summary>
            /// Starts property, user_property and body as separate empty CadContent objects bound
            /// to the same project.
            /// </summary>
            public Cad(Project project):base(project)
            {
                property = new CadContent(project);
                user_property = new CadContent(project);
                body = new CadContent(project);
            }
            //from wrapper
            public ModelBasePoints BasePoints
            {
                // Goes through link. The getter gives null when there is no link, and the setter
                // does nothing when there is no link.
                get { return link != null ? link.base_points : null; }
                set { if (link != null) link.base_points = value; }
            }



        }
        /// <summary>
        /// Keeps the description as a deserialized SceneDescContent in data, and rebuilds the
        /// location bytes from it on every read of responce.
        /// </summary>
        public class SceneDesc : Content
        {
            //description
            SceneDescContent data;
            public SceneDescContent Data { get { return data; } }

            /// <summary>
            /// Compares raw bytes. Because the responce getter re-serializes data first, the
            /// comparison sees any in-memory edits to Data.
            /// </summary>
            public override bool IsLocalEquals(byte[] otherLocation)
            {
                return Utils.IsEquals(responce.location, otherLocation);
            }

            //from wrapper
            public override Responce responce
            {
                get
                {
                    // Writes a fresh serialization of data into the Responce that base.responce
                    // returns, so callers read the current description rather than the bytes that
                    // were loaded. When data is null, the base location is left as it is.
                    Responce res = base.responce;
                    if(data != null)res.location = SceneDescContent.SerializeToBytes(data);
                    return res;
                }
                set
                {
                    base.responce = value;
                    // data is replaced only when the incoming location is non-null. A Responce
                    // with a null location leaves the previous description in place.
                    if (value.location != null) data = SceneDescContent.Deserialize(value.location);
                }
            }

            /// <summary>
            /// The chained constructor runs first, then the responce setter deserializes the
            /// description.
            /// </summary>
            public SceneDesc(Project project, Responce responce) : this(project)
            {
                this.responce = responce; //for anchestor
            }
            public SceneDesc(Project project) :base(project)
            {
            }
        }
        /// <summary>
        /// Plain holder that pairs a file with the time it was last opened. It has no behavior of
        /// its own.
        /// </summary>
        public class GCLastOpenFile
        {
            public DateTime last_open;
            public FileInfo file;
        }
        /// <summary>
        /// This is "Section" virtual folder for user.
        /// </summary>
        /// <remarks>DocumentType.view</remarks>
        public class Folder : DocumentPart
        {
            /// <summary>
            /// ViewPointFolder is an alias with the same value as View, so the two compare equal
            /// and cannot be told apart at run time.
            /// </summary>
            public enum SubTypeEnum : int { View, Sheet, ViewPointFolder = View }
            /// <summary>
            /// Derived from path_sub_type. Only sheet_tiles maps to Sheet, and every other value,
            /// including the default, maps to View.
            /// </summary>
            public Folder.SubTypeEnum SubType
            {
                get
                {
                    switch (path_sub_type)
                    {
                        case DocumentContentSubType.sheet_tiles: return SubTypeEnum.Sheet;
                        default:
                            return SubTypeEnum.View;
                    }
                }
            }
            /// <summary>
            /// True when this folder is not a document part.
            /// </summary>
            public bool IsReadOnly
            {
                get
                {
                    return !IsPart; //in not part folder "view" may have just one path .../<View Name>
                }
            }
            /// <summary>
            /// Refuses with false on the main revision. In other revisions, an unchanged folder
            /// commits an empty transaction and returns true. A changed folder returns false when
            /// base.SaveChanges fails, because the lambda then reports SQLError.
            /// </summary>
            public override bool SaveChanges()
            {
                if (project.CurrentProjectRevIsMain()) return false;
                return project.try_transaction_commit(
                    dbc =>
                    {
                        if (IsChanged())
                        {
                            if (!base.SaveChanges()) return new ResultInfo(Result.SQLError);
                        }
                        return ResultInfo.Ok;
                    }
                    ).IsOk;
            }
            /// <summary>
            /// Folders have no selectable or restorable revisions: SelectRevision always gives null
            /// and RestoreRevision always gives false.
            /// </summary>
            public override IDocument SelectRevision(ProjectRev revision)
            {
                return null;
            }
            public override bool RestoreRevision(ProjectRev revision)
            {
                return false;
            }

            /// <summary>
            /// Re-reads the folder's path content inside the rollback wrapper; the lambda only
            /// queries. The part table is used for parts and the document table otherwise. A
            /// missing path row or path location removes the folder from the documents cache by
            /// external_uuid. Differing path bytes replace responce and report a Path change for
            /// UUID. Equal bytes report nothing.
            /// </summary>
            public override void UpdateAfterSynk()
            {
                project.try_transaction_rollback(
                    dbc =>
                    {
                        Responce path_responce = null;
                        if (IsPart) path_responce = project.queryViewDocumentPartContent(part_id, DocumentContentType.path);
                        else path_responce = project.queryViewDocumentContent(id, DocumentContentType.path);
                        if (path_responce == null || path_responce.location == null)
                        {
                            project.documentsCacheRemove(external_uuid, this);
                            return ResultInfo.Ok;
                        }
                        DocumentChange.Field changes = DocumentChange.Field.None;
                        if (!Utils.IsEquals(path_responce.location, responce.location))
                        {
                            changes |= DocumentChange.Field.Path;
                            responce.isPart = IsPart;
                            responce = path_responce;
                        }
                        if(changes != DocumentChange.Field.None)
                            project.documentsCacheChange(UUID, this, changes);
                        return ResultInfo.Ok;
                    }
                );
            }

            // CONSTRUCTORS
            public Folder(Project project, Responce responce): this(project)
            {
                this.responce = responce; //for anchestor
            }


            private Folder(Project project):base(project)
            {
            }
        }
        /// <summary>
        /// Holds a sheet's two stored files: index 0 is the preview and index 1 is the sheet body.
        /// Both are described by a SheetLocation whose sheet is mirrored in the sheet property.
        /// </summary>
        public class SheetContent : Content
        {
            //vim
            public SheetLocation location { get; protected set; }
            public SSheet sheet { get; private set; }
            /// <summary>
            /// Replaces only sheet and leaves location.sheet untouched. The responce getter copies
            /// sheet into location before serializing, so the new sheet reaches storage on the next
            /// read of responce.
            /// </summary>
            public void _setSSheet(SSheet newSheet) { sheet = newSheet; }

            //propiere
            public Sheet.BodyTypeEnum BodyType { get; private set; } //for 4.0 relations need it

            //vib.IContent
            public override int Pathes() { return 2; }
            /// <summary>
            /// Index 0 maps to Preview and index 1 maps to Sheet. Any other index gives NumElems.
            /// </summary>
            protected override ContentSubtype contentSubtypeByIndx(int indx)
            {
                switch (indx)
                {
                    case 0: return ContentSubtype.Preview;
                    case 1: return ContentSubtype.Sheet;
                }
                return ContentSubtype.NumElems;
            }
            /// <summary>
            /// Valid indices are 0 and 1; others give null. The method reads location directly, so
            /// location must already be set by responce or setLocation.
            /// </summary>
            public override ItemLocation GetLocation(int indx) { if (indx < 0 || indx > 1) return null; return location.items[indx]; }
            //location for Prj.Attachment
            public void setLocation(SheetLocation location) { this.location = location; if (location != null) sheet = location.sheet; else sheet = null; }
            /// <summary>
            /// Undecodable bytes are logged and count as not equal. A null argument is passed on as
            /// a null location to SheetLocation.IsLocalEquals.
            /// </summary>
            public override bool IsLocalEquals(byte[] otherLocation)
            {
                SheetLocation other_location = null;
                if (otherLocation != null)
                {
                    try
                    {
                        other_location = SheetLocation.Deserialize(otherLocation);
                    }
                    catch (Exception exc)
                    {
                        Log.Write(exc.ToString());
                        return false;
                    }
                }
                return SheetLocation.IsLocalEquals(location, other_location);
            }
            /// <summary>
            /// Out-of-range indices count as empty. Otherwise an item is empty only when both the
            /// shared location.file_name and the item's own file_name are null or empty.
            /// </summary>
            public override bool IsEmpty(int indx)
            {
                if (indx < 0 || indx > 1) return true;
                // A ZENROVEX link counts as content even when both file names are empty.
                if (IsZENROVEXLinkByIndex(indx)) return false;
                bool res = string.IsNullOrEmpty(location.file_name);
                if(res)res = string.IsNullOrEmpty(location.items[indx].file_name);
                return res;
            }
            /// <summary>
            /// Resolves the relative path of a stored file using two naming schemes. When the
            /// shared location.file_name is set and the item has its own file_name, that item name
            /// is used as is. Otherwise the path is derived from the shared name: for example, "A1"
            /// gives ".sheets/.thumbnails" with "A1.png" for Preview, ".sheets" with "A1.pdf" for a
            /// PDF body, ".sheets" with "A1.dwf" for DWF, and ".sheets/.tiles" with "A1" for Tiles.
            /// Unhandled subtypes or body types give null. The result goes through
            /// Utils.PathNormalise.
            /// </summary>
            protected override string commonPath(ContentSubtype subtype)
            {
                string rel_path = null;
                int indx = GetIndexBySubtype(subtype);
                if (! string.IsNullOrEmpty(location.file_name))
                {
                    if (!string.IsNullOrEmpty(location.items[indx].file_name))
                    {
                        rel_path = location.items[indx].file_name;
                    }
                    else
                    {
                        //location.file_name must be not empty here
                        if (string.IsNullOrEmpty(location.file_name)) return null;

                        //calculate file by original name
                        switch (subtype)
                        {
                            case ContentSubtype.Preview:
                                rel_path = Path.Combine(".sheets/.thumbnails", location.file_name + ".png");
                                break;
                            case ContentSubtype.Sheet:
                                switch (BodyType)
                                {
                                    case Sheet.BodyTypeEnum.Tiles:
                                        rel_path = Path.Combine(".sheets/.tiles", location.file_name);
                                        break;
                                    case Sheet.BodyTypeEnum.PDF:
                                        rel_path = Path.Combine(".sheets", location.file_name + ".pdf");
                                        break;
                                    case Sheet.BodyTypeEnum.DWF:
                                        rel_path = Path.Combine(".sheets", location.file_name + ".dwf");
                                        break;
                                    default:
                                        return null;
                                }
                                break;
                            default:
                                return null;
                        }
                    }

                }
                else
                {
                    // With no shared name, an item that also has no file name has no path, so the
                    // method returns null.
                    if (string.IsNullOrEmpty(location.items[indx].file_name)) return null;
                    switch (subtype)
                    {
                        case ContentSubtype.Preview: 
                            rel_path = Path.Combine(".sheets/.thumbnails", location.items[indx].file_name);
                            break;
                        case ContentSubtype.Sheet:
                            // Any body type other than PDF, Tiles included, goes to
                            // ".sheets/.dwfs". For example, "42.pdf" from UpdateRegular with a PDF
                            // body resolves to ".sheets/.pdfs" with "42.pdf".
                            if (BodyType == Sheet.BodyTypeEnum.PDF)
                                rel_path = Path.Combine(".sheets/.pdfs", location.items[indx].file_name);
                            else
                                rel_path = Path.Combine(".sheets/.dwfs", location.items[indx].file_name);
                            break;
                        default: return null;
                    }
                }
                return Utils.PathNormalise(rel_path);
            }
            /// <summary>
            /// The in-memory item is replaced before the transaction and stays replaced even if the
            /// commit fails. Inside the transaction, the serialized responce location is written
            /// into the existing content row found by content_id. The part table is used when
            /// isPart is set and the document table otherwise. The row is expected to exist.
            /// </summary>
            public override bool UpdateLocation(int indx, ItemLocation location)
            {
                if (indx < 0 || indx > 1) return false;
                this.location.items[indx] = location;
                return project.try_transaction_commit(
                    dbc =>
                    {
                        Responce res = responce;
                        if (isPart)
                        {
                            DocumentPartContent content = dbc.Table<DocumentPartContent>().Where(row => row.id == content_id).First();
                            content.location = res.location;
                            dbc.Update(content);
                        }
                        else
                        {
                            DocumentContent content = dbc.Table<DocumentContent>().Where(row => row.id == content_id).First();
                            content.location = res.location;
                            dbc.Update(content);
                        }
                        return ResultInfo.Ok;
                    }
                    ).res == Result.Ok;
            }

            //from wrapper
            public override Responce responce
            {
                // Copies sheet into location.sheet before serializing, so a sheet set through
                // _setSSheet is included in the returned bytes.
                get
                {
                    Responce res = base.responce;
                    location.sheet = sheet;
                    res.location = SheetLocation.SerializeToBytes(location);
                    return res;
                }
                // Deserializes the incoming bytes into location and takes sheet from it, keeping
                // the two in step.
                set
                {
                    base.responce = value;
                    location = SheetLocation.Deserialize(value.location);
                    sheet = location.sheet;
                }
            }
            /// <summary>
            /// The index must be 0 or 1; any other index reports no link.
            /// </summary>
            public override bool IsZENROVEXLinkByIndex(int indx)
            {
                if (indx < 0 || indx > 1) return false;
                return location.items[indx].IsZENROVEXLink;
            }
            /// <summary>
            /// Same index rule as above; out-of-range indices give null, and valid ones resolve the
            /// item's link against the project.
            /// </summary>
            public override ZENROVEXLink GetZENROVEXLinkByIndex(int indx)
            {
                if (indx < 0 || indx > 1) return null;
                return location.items[indx].GetZENROVEXLink(project);
            }

            /// <summary>
            /// BodyType is set by the chained constructor before the responce setter parses the
            /// location.
            /// </summary>
            public SheetContent(Project project, Sheet.BodyTypeEnum bodyType, Responce responce):this(project, bodyType)
            {
                this.responce = responce; //for anchestor
            }
            public SheetContent(Project project, Sheet.BodyTypeEnum bodyType) : base(project)
            {
                BodyType = bodyType;
            }

            /// <summary>
            /// Falls back to "Unknown sheet" before any sheet has been loaded.
            /// </summary>
            public override string ToString()
            {
                return sheet == null ? "Unknown sheet" : sheet.GetName();
            }

        }
        public partial class Sheet : DocumentPart //subtypes
        {
            //Project.Sheet.BodyTypeEnum -> vim.SSheet.SheetType
            public static SSheet.SheetType SSheetType(Sheet.BodyTypeEnum bodyType)
            {
                // Maps the three known body types one to one. Any other value gives UNKNOWN.
                switch(bodyType)
                {
                    case Sheet.BodyTypeEnum.Tiles: return vim.SSheet.SheetType.Tiles;
                    case Sheet.BodyTypeEnum.PDF: return vim.SSheet.SheetType.Pdf;
                    case Sheet.BodyTypeEnum.DWF: return vim.SSheet.SheetType.Dwf;
                }
                return vim.SSheet.SheetType.UNKNOWN;
            }
            /// <summary>
            /// Classifies by the lowercased file extension: ".png" is sheet_tiles, ".pdf" is
            /// sheet_pdf, and ".dwf", ".dwfx" and ".xps" are sheet_dwf. For example, "Plan.DWFX"
            /// gives sheet_dwf. A null or empty path, or any other extension, gives _default.
            /// </summary>
            public static DocumentContentSubType SubType(string path)
            {
                if (string.IsNullOrEmpty(path)) return DocumentContentSubType._default;
                switch (Path.GetExtension(path).ToLower())
                {
                    case ".png": return DocumentContentSubType.sheet_tiles;
                    case ".pdf": return DocumentContentSubType.sheet_pdf;
                    case ".dwf":
                    case ".dwfx":
                    case ".xps":
                        return DocumentContentSubType.sheet_dwf;
                    default: return DocumentContentSubType._default;
                }
            }

            public SheetContent body { get; protected set; }
            public override IContent Body { get { return body; } }
            /// <summary>
            /// Adds the body's revision id to the base list only when a body exists.
            /// </summary>
            protected override System.Collections.Generic.List<int> getContentRevisionIds()
            {
                System.Collections.Generic.List<int> ids = base.getContentRevisionIds();
                if (Body != null) ids.Add(Body.revision_id);
                return ids;
            }
            public override IDocument SelectRevision(ProjectRev revision)
            {
                return project.GetSheet(UUID, revision);
            }
            /// <summary>
            /// Runs the base restore first and stops with false if it fails. In the chosen table it
            /// then reads the path and body rows as of the given revision. If either is missing, it
            /// yields false without writing, though the transaction itself reports Ok. Each of the
            /// two rows is copied forward only when both its content id and its bytes differ from
            /// the latest row. The copy updates the latest row in place when that row belongs to
            /// the current revision, and otherwise inserts a new row there under a fresh uuid.
            /// </summary>
            public override bool RestoreRevision(ProjectRev revision) //move previous last revision content as a new last
            {
                bool res;
                if (!base.RestoreRevision(revision)) return false;
                res = true;
                ResultInfo qdc = ResultInfo.Ok;
                if (IsPart)
                {
                    qdc = project.try_transaction_commit(
                        dbc =>
                        {
                            Responce pseudo_path_responce = project.queryDocumentPartContent(part_id, DocumentContentType.path, revision);
                            if (pseudo_path_responce == null || pseudo_path_responce.location == null)
                            {
                                res = false;
                                return ResultInfo.Ok;
                            }
                            Responce qBody_Responce = project.queryDocumentPartContent(part_id, DocumentContentType.body, revision);
                            if (qBody_Responce == null || qBody_Responce.location == null)
                            {
                                res = false;
                                return ResultInfo.Ok;
                            }
                            Responce path_responce_last = project.queryDocumentPartContent(part_id, DocumentContentType.path);
                            // Equal ids mean the requested revision already holds the latest row,
                            // and equal bytes mean nothing would change. Either case skips the
                            // write.
                            if (pseudo_path_responce.content_id != path_responce_last.content_id && !Utils.IsEquals(pseudo_path_responce.location, path_responce_last.location))
                            {
                                if (path_responce_last.project_revision_id != project.currentProjectRev.id)
                                {
                                    dbc.Insert(new DocumentPartContent() { uuid = Guid.NewGuid().ToString("N"), document_part_id = part_id, project_revision_id = project.currentProjectRev.id, type = DocumentContentType.path, location = pseudo_path_responce.location });
                                }
                                else
                                {
                                    DocumentPartContent qContent = dbc.Table<DocumentPartContent>().Where(row => row.id == path_responce_last.content_id).First();
                                    qContent.location = pseudo_path_responce.location;
                                    dbc.Update(qContent);
                                }
                            }
                            Responce body_responce_last = project.queryDocumentPartContent(part_id, DocumentContentType.body);
                            if (qBody_Responce.content_id != body_responce_last.content_id && !Utils.IsEquals(qBody_Responce.location, body_responce_last.location))
                            {
                                if (body_responce_last.project_revision_id != project.currentProjectRev.id)//insert new row
                                {
                                    // The body copy carries sub_type as well as location, so
                                    // restoring also restores the body type, such as PDF or DWF.
                                    dbc.Insert(new DocumentPartContent { uuid = Guid.NewGuid().ToString("N"), document_part_id = part_id, project_revision_id = project.currentProjectRev.id, type = DocumentContentType.body, sub_type = qBody_Responce.sub_type, location = qBody_Responce.location });
                                }
                                else//update last row
                                {
                                    DocumentPartContent qContent = dbc.Table<DocumentPartContent>().Where(row => row.id == body_responce_last.content_id).First();
                                    qContent.sub_type = qBody_Responce.sub_type;
                                    qContent.location = qBody_Responce.location;
                                    dbc.Update(qContent);
                                }
                            }
                            return ResultInfo.Ok;
                        }
                    );
                }
                else
                {
                    qdc = project.try_transaction_commit(
                        dbc =>
                        {
                            Responce pseudo_path_responce = project.queryDocumentContent(id, DocumentContentType.path, revision);
                            if (pseudo_path_responce == null || pseudo_path_responce.location == null)
                            {
                                res = false;
                                return ResultInfo.Ok;
                            }
                            Responce qBody_Responce = project.queryDocumentContent(id, DocumentContentType.body, revision);
                            if (qBody_Responce == null || qBody_Responce.location == null)
                            {
                                res = false;
                                return ResultInfo.Ok;
                            }
                            Responce path_responce_last = project.queryDocumentContent(id, DocumentContentType.path);
                            if (pseudo_path_responce.content_id != path_responce_last.content_id && !Utils.IsEquals(pseudo_path_responce.location, path_responce_last.location))
                            {
                                if (path_responce_last.project_revision_id != project.currentProjectRev.id)
                                {
                                    // Same steps as the part branch, applied to DocumentContent
                                    // rows keyed by the document id.
                                    dbc.Insert(new DocumentContent() { uuid = Guid.NewGuid().ToString("N"), document_id = id, project_revision_id = project.currentProjectRev.id, type = DocumentContentType.path, location = pseudo_path_responce.location });
                                }
                                else
                                {
                                    DocumentContent qContent = dbc.Table<DocumentContent>().Where(row => row.id == path_responce_last.content_id).First();
                                    qContent.location = pseudo_path_responce.location;
                                    dbc.Update(qContent);
                                }
                            }
                            Responce body_responce_last = project.queryDocumentContent(id, DocumentContentType.body);
                            if (qBody_Responce.content_id != body_responce_last.content_id && !Utils.IsEquals(qBody_Responce.location, body_responce_last.location))
                            {
                                if (body_responce_last.project_revision_id != project.currentProjectRev.id)//insert new row
                                {
                                    dbc.Insert(new DocumentContent { uuid = Guid.NewGuid().ToString("N"), document_id = id, project_revision_id = project.currentProjectRev.id, type = DocumentContentType.body, sub_type = qBody_Responce.sub_type, location = qBody_Responce.location });
                                }
                                else//update last row
                                {
                                    DocumentContent qContent = dbc.Table<DocumentContent>().Where(row => row.id == body_responce_last.content_id).First();
                                    qContent.sub_type = qBody_Responce.sub_type;
                                    qContent.location = qBody_Responce.location;
                                    dbc.Update(qContent);
                                }
                            }
                            return ResultInfo.Ok;
                        }
                    );
                }
                // false if either the requested revision lacked a row or the transaction failed.
                // Only on success is the in-memory state refreshed from the database.
                res = res && qdc.IsOk; //result of restoring
                if (res) UpdateAfterSynk();
                return res;
            }
            /// <summary>
            /// Re-reads path and body inside the rollback wrapper. A missing path removes the sheet
            /// from the cache and stops. A changed path replaces responce. A body whose sub type or
            /// bytes differ rebuilds body, reloads it and recomputes transform. Changes are
            /// reported to the cache once, for UUID, as a Path and/or Body field mask.
            /// </summary>
            public override void UpdateAfterSynk() //have to to use cache rollback envolvier to use not current revision for select queries
            {
                // The two lambdas convert between Sheet.BodyTypeEnum and DocumentContentSubType by
                // numeric casts, so the comparison and the new SheetContent use the same value.
                Func<DocumentContentSubType> body_sub_type = () => (DocumentContentSubType)BodyType;
                Action<DocumentContentSubType> new_body = sub_type => { body = new SheetContent(project, (Sheet.BodyTypeEnum)sub_type); };
                project.try_transaction_rollback(
                    dbc =>
                    {
                        Responce path_responce = null;
                        if (IsPart) path_responce = project.queryViewDocumentPartContent(part_id, DocumentContentType.path);
                        else path_responce = project.queryViewDocumentContent(id, DocumentContentType.path);
                        if (path_responce == null || path_responce.location == null)
                        {
                            project.documentsCacheRemove(external_uuid, this);
                            return ResultInfo.Ok;
                        }
                        DocumentChange.Field changes = DocumentChange.Field.None;
                        if (!Utils.IsEquals(path_responce.location, responce.location))
                        {
                            changes |= DocumentChange.Field.Path;
                            responce = path_responce;
                        }

                        Responce body_responce = null;
                        if (IsPart) body_responce = project.queryViewDocumentPartContent(part_id, DocumentContentType.body);
                        else body_responce = project.queryViewDocumentContent(id, DocumentContentType.body);
                        if (body_responce != null)
                        {
                            // this.body_responce still reads the old body here, because new_body
                            // only runs after the comparison.
                            if (body_responce.sub_type != body_sub_type() || !Utils.IsEquals(body_responce.location, this.body_responce.location))
                            {
                                changes |= DocumentChange.Field.Body;
                                new_body(body_responce.sub_type);
                                makeBody(body_responce);
                                SetLink(project.queryViewDocumentContent(id, DocumentContentType.link));
                            }
                        }
                        if (changes != DocumentChange.Field.None)
                            project.documentsCacheChange(UUID, this, changes);
                        return ResultInfo.Ok;
                    }
                );

            }

            // struct content
            public Responce body_responce { get { return body.responce; } set { body.responce = value; } }
            /// <summary>
            /// Passes the row to the current body's responce setter, which parses the location.
            /// body must already exist.
            /// </summary>
            internal void makeBody(Responce responce_body) { body_responce = responce_body; }
            #region Body responce properties
            /// <summary>
            /// These properties read body.location directly, so they need a loaded body.
            /// </summary>
            public int PageNumber { get { return body.location.page_num; } }
            public string PageOCR { get { return body.location.page_ocr; } }
            public int Rotation { get { return body.location.rotation; } }
            public Project.Sheet.BodyTypeEnum BodyType { get { return body.BodyType; } }
            //can return null
            public CDEsCache.FileExt GetBodyZENROVEXLinkCacheFileExt() { if (body == null || !body.IsZENROVEXLinkByIndex(1)) return null; return project.cdesCache.GetFileExt(body.GetZENROVEXLinkByIndex(1)); }
            #endregion
            public SSheet sheet { get { return body.sheet; } }


            public Transform_d transform { get; private set; }

            /// <summary>
            /// With &amp;&amp; binding tighter than ||, this is true only when a sheet exists and
            /// either sceneBind is non-zero or owningSourceId is non-empty.
            /// </summary>
            public bool HasBinding { get { return ! (sheet == null || sheet.sceneBind == 0 && string.IsNullOrEmpty(sheet.owningSourceId)); } }
            /// <summary>
            /// Without a sheet the transform is the identity. Otherwise it comes from
            /// GetLinkTransform, fed with the link location resolved from the given row and the
            /// sheet's binding fields.
            /// </summary>
            public void SetLink(Responce responce)
            {
                if (sheet == null)
                {
                    transform = Transform_d.CreateIdentity();
                }
                else
                {
                    LinkLocation link = project.GetLinkLocation(responce);
                    transform = GetLinkTransform(link, sheet.existBind, sheet.sceneBind, sheet.owningSourceId);
                }
            }
            public System.Collections.Generic.Dictionary<string, string> GetDescriptions()
            {
                if (sheet != null)
                    return sheet.GetDesc();
                return null;
            }

            /// <summary> Sheet (automatic) binding - now is called from UI button </summary>
            public void SetBinding(ulong sceneId)
            {
                if (sheet == null) return;
                if (HasBinding || sceneId == 0 || sheet.viewPorts == null  || sheet.viewPorts.Count == 0 || !sheet.existBind) return;
                VimedTreeNode n3d = project.Prj4_GetBind3d(sceneId);
                if (n3d == null) return;
                Transform_d n3d_transform = new Transform_d(n3d.transform);
                foreach (SViewPort viewPort in sheet.viewPorts)
                    viewPort.cropBox.transform = Transform_d.AbsToRel(n3d_transform, viewPort.cropBox.transform);
                sheet.sceneBind = sceneId;
                UpdateSSheet(sheet);
            }
            /// <summary>
            /// Does nothing when the project has no scene description. Otherwise each viewport crop
            /// box transform is passed to the oldest description's ApplyProjectLocationAsFarOffset.
            /// </summary>
            private void ConvertViewportsTo46(SSheet newSheet)
            {
                SceneDesc qSceneDesc = project.Prj4_GetOldestSceneDesc();
                if(qSceneDesc==null)return;
                foreach (SViewPort viewPort in newSheet.viewPorts)
                {
                    qSceneDesc.Data.ApplyProjectLocationAsFarOffset(viewPort.cropBox.transform);
                }
            }
            /// <summary>
            /// Keeps the current body responce, installs the new sheet, and reads responce again so
            /// the sheet is serialized into it. On a successful save the result is stamped with the
            /// current revision id. On failure the old responce is put back and SQLError makes the
            /// commit report failure.
            /// </summary>
            private bool updateSSheet(SSheet newSheet)
            {
                return project.try_transaction_commit(
                    dbc =>
                    {
                        Responce body_responce_last = this.body_responce;
                        body._setSSheet(newSheet);
                        Responce body_responce = this.body_responce;
                        bool changed = false;
                        if (IsPart) changed = saveChangesDocumentPartContent(DocumentContentType.body, body_responce);
                        else changed = saveChangesDocumentContent(DocumentContentType.body, body_responce);
                        if (changed)
                        {
                            body_responce.project_revision_id = project.currentProjectRev.id;
                            this.body_responce = body_responce;
                        }
                        else
                        {
                            this.body_responce = body_responce_last;
                            return new ResultInfo(Result.SQLError);
                        }
                        return ResultInfo.Ok;
                    }
                ).IsOk;
            }
            /// <summary>
            /// Normalizes the sheet before saving. With no viewports, binding is cleared and
            /// existBind is set. A sheet with viewports but with no existBind, sceneBind or
            /// owningSourceId gets its viewports converted by ConvertViewportsTo46 and is then
            /// marked existBind. Only after a successful save are the transform recomputed and a
            /// Body change reported to the cache.
            /// </summary>
            public bool UpdateSSheet(SSheet newSheet)
            {
                if(newSheet.viewPorts == null || newSheet.viewPorts.Count == 0)
                {
                    newSheet.sceneBind = 0;
                    newSheet.owningSourceId = string.Empty;
                    newSheet.existBind = true;
                }
                else if (!newSheet.existBind && newSheet.sceneBind == 0 && string.IsNullOrEmpty(newSheet.owningSourceId)) //uncoverted sheet
                {
                    ConvertViewportsTo46(newSheet);
                    newSheet.existBind = true;
                }
                bool res = updateSSheet(newSheet);
                if (res)
                {
                    SetLink(project.queryViewDocumentContent(id, DocumentContentType.link));
                    project.documentsCacheChange(UUID, this, DocumentChange.Field.Body);
                }
                return res;
            }

            /// <summary>
            /// Boolean form of UpdateRegular that drops the error details.
            /// </summary>
            public bool Update(
                         string thumbPath, string sheetPath,
                         DocumentContentSubType sub_type, int page_number, string page_ocr, int rotation,
                         SSheet ssheet, string revision, bool useHashCache = false)
            {
                return UpdateRegular(thumbPath, sheetPath, sub_type, page_number, page_ocr, rotation, ssheet, revision, useHashCache).IsOk;

            }

            /// <summary>
            /// Refuses on the main revision and accepts only sheet_pdf or sheet_dwf bodies. It
            /// names the files by content hash and copies them into the branch folder, then writes
            /// the body row. A file copy failure returns IOError before any database write. Unlike
            /// UpdateSSheet, it neither recomputes the transform nor notifies the documents cache.
            /// </summary>
            public ResultInfo UpdateRegular(
                         string thumbPath, string sheetPath,
                         DocumentContentSubType sub_type, int page_number, string page_ocr, int rotation,
                         SSheet ssheet, string revision, bool useHashCache = false)
            {
                DocumentContentSubType qSubType = sub_type; //need local copy like
                if (project.CurrentProjectRevIsMain())
                {
                    return new ResultInfo(Result.UnexpectedError, "Current revizion is Main");
                }
                if (qSubType != DocumentContentSubType.sheet_pdf && qSubType != DocumentContentSubType.sheet_dwf)
                {
                    return new ResultInfo(Result.WrongParameters, "Unknown DocumentContentSubType");
                }
                // A passed sheet is round-tripped through bytes so that SetRevision below changes
                // a separate object. With no sheet but a revision string, a new SSheet is created
                // from the last path element and the document UUID.
                if (ssheet != null)
                    ssheet = SSheet.Deserialize(SSheet.SerializeToBytes(ssheet)); //copy
                else if(! string.IsNullOrEmpty(revision))
                    ssheet = vim.SSheet.Create(this.path[this.path.Count - 1], UUID);

                if (ssheet != null)
                    ssheet.SetRevision(revision);


                
                SheetLocation sheet_location = new SheetLocation()
                {
                    items = ItemLocation.CreateEmptyList(2),
                    page_num = page_number,
                    page_ocr = page_ocr,
                    rotation = rotation,
                    sheet = ssheet
                };

                // The thumbnail is named by the hash of its file content plus ".png", so an
                // identical file always maps to the same name. Without a thumbnail the name is
                // empty.
                if(!string.IsNullOrEmpty(thumbPath))
                {
                    //calculate name of destination file
                    ulong hash = Hash.file(0, thumbPath);
                    sheet_location.items[0].file_name = hash.ToString() + ".png"; //some name
                }
                else
                {
                    sheet_location.items[0].file_name = string.Empty;
                }

                if (! string.IsNullOrEmpty(sheetPath))
                {
                    //calculate name of destination file

                    ulong hash;
                    // _sheetHash remembers the last hashed path and its hash. With useHashCache
                    // set and the same path as last time, the stored hash is reused instead of
                    // reading the file again.
                    if (!useHashCache || _sheetHash.Key != sheetPath)
                    {
                        hash = Hash.file(0, sheetPath);
                        _sheetHash = new System.Collections.Generic.KeyValuePair<string, ulong>(sheetPath, hash);
                    }
                    else
                    {
                        hash = _sheetHash.Value;
                    }
                    // The name is the hash plus the lowercased extension; for example,
                    // "C:\in\Plan.PDF" hashing to 42 gives "42.pdf". Because location.file_name is
                    // left empty, commonPath resolves this under ".sheets/.pdfs".
                    sheet_location.items[1].file_name = hash.ToString() + Path.GetExtension(sheetPath).ToLower(); //some name
                }
                else
                {
                    sheet_location.items[1].file_name = string.Empty;
                }

                SheetContent body_content = new SheetContent(project, (Sheet.BodyTypeEnum)qSubType);
                body_content.setLocation(sheet_location);

                //copy content to prj
                try
                {
                    if(!string.IsNullOrEmpty(thumbPath))
                    {
                        // FullLocalPath places the commonPath result under the current branch
                        // folder. An existing file is left as it is, since a file with the same
                        // hash name is assumed to hold the same content.
                        string fullPath = body_content.FullLocalPath(ContentSubtype.Preview, project.currentProjectRev.branch_folder);
                        if (!File.Exists(fullPath))
                        {
                            Utils.EnsureDirectory(fullPath);
                            File.Copy(thumbPath, fullPath);
                        }
                    }
                    if (!string.IsNullOrEmpty(sheetPath))
                    {
                        string fullPath = body_content.FullLocalPath(ContentSubtype.Sheet, project.currentProjectRev.branch_folder);
                        if (!File.Exists(fullPath))
                        {
                            Utils.EnsureDirectory(fullPath);
                            File.Copy(sheetPath, fullPath);
                        }
                    }
                }
                catch(Exception exc)
                {
                    Log.Write("{0}", exc.ToString());
                    return new ResultInfo(Result.IOError, exc.Message, exc);
                }

                if (IsPart)
                {
                    DocumentPartContent body_part_content = new DocumentPartContent()
                    {
                        uuid = Guid.NewGuid().ToString("N"),
                        project_revision_id = project.currentProjectRev.id,
                        document_part_id = part_id,
                        type = DocumentContentType.body,
                        sub_type = qSubType,
                        location = SheetLocation.SerializeToBytes(sheet_location)
                    };
                    // The transaction looks up the body row visible in the current view. If there
                    // is none, or it belongs to another revision, a new row is inserted; otherwise
                    // that row is rewritten. An affected-row count of 0 from either call returns
                    // SQLError. On success body is rebuilt from the written row with its content
                    // id.
                    ResultInfo qdc = project.try_transaction_commit(
                        dbc =>
                        {
                            Responce qrb = project.queryViewDocumentPartContent(part_id, DocumentContentType.body);
                            int content_id;
                            // With no body in the current revision a new row is added (the sheet's new
                            // revision); otherwise that row is rewritten with a new uuid.
                            if (qrb == null || qrb.project_revision_id != project.currentProjectRev.id)
                            {
                                int res = dbc.Insert(body_part_content);
                                if (res == 0)
                                {
                                    Log.Write(Result.SQLError.ToString());
                                    return new ResultInfo(Result.SQLError);
                                }
                                content_id = body_part_content.id;
                            }
                            else
                            {
                                DocumentPartContent content = dbc.Table<DocumentPartContent>().Where(row => row.id == qrb.content_id).First();
                                content.uuid = body_part_content.uuid;
                                content.sub_type = body_part_content.sub_type;
                                content.location = body_part_content.location;
                                int res = dbc.Update(content);
                                if (res == 0)
                                {
                                    Log.Write(Result.SQLError.ToString());
                                    return new ResultInfo(Result.SQLError);
                                }
                                content_id = qrb.content_id;
                            }
                            //new body
                            body = null;
                            body = new SheetContent(project, (Sheet.BodyTypeEnum)qSubType, new Responce(body_part_content) { content_id = content_id });
                            return ResultInfo.Ok;
                        }
                    );
                    return qdc;

                }
                else
                {
                    // Same flow as the part branch, using DocumentContent rows keyed by the
                    // document id.
                    DocumentContent body_content_2 = new DocumentContent()
                    {
                        uuid = Guid.NewGuid().ToString("N"),
                        project_revision_id = project.currentProjectRev.id,
                        document_id = id,
                        type = DocumentContentType.body,
                        sub_type = qSubType,
                        location = SheetLocation.SerializeToBytes(sheet_location)
                    };
                    ResultInfo qdc = project.try_transaction_commit(
                        dbc =>
                        {
                            Responce qrb = project.queryViewDocumentContent(id, DocumentContentType.body);
                            int content_id;
                            // The same rule as the part branch: add a row for the current revision
                            // if none exists there, otherwise rewrite the existing one with a new
                            // uuid.
                            if (qrb == null || qrb.project_revision_id != project.currentProjectRev.id)
                            {
                                int res = dbc.Insert(body_content_2);
                                if (res == 0)
                                {
                                    Log.Write(Result.SQLError.ToString());
                                    return new ResultInfo(Result.SQLError);
                                }
                                content_id = body_content_2.id;
                            }
                            else
                            {
                                DocumentContent content = dbc.Table<DocumentContent>().Where(row => row.id == qrb.content_id).First();
                                content.uuid = body_content_2.uuid;
                                content.sub_type = body_content_2.sub_type;
                                content.location = body_content_2.location;
                                int res = dbc.Update(content);
                                if(res == 0)
                                {
                                    Log.Write(Result.SQLError.ToString());
                                    return new ResultInfo(Result.SQLError);
                                }
                                content_id = qrb.content_id;
                            }
                            //new body
                            body = null;
                            // The rebuilt body parses the freshly serialized location, so sheet,
                            // page number, OCR text and rotation come from the new values.
                            body = new SheetContent(project, (Sheet.BodyTypeEnum)qSubType, new Responce(body_content_2) { content_id = content_id });
                            return ResultInfo.Ok;
                        }
                    );
                    return qdc;
                }
            }
        }//Sheet
    }//Project
}//vib
