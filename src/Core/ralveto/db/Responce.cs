/*
 * Flat object that combines revision fields, Document fields, DocumentPart fields (prefixed part_)
 * and a content id, location and subtype in one record. Unlike the table classes, it carries no
 * SQLite attributes, so it declares no primary key.
 */
using System;

namespace ralveto.db
{
    public partial class Responce
    {
        public int number { get; set; }
        public int project_revision_id { get; set; }
        public string branch_folder { get; set; }
        public string author { get; set; }
        public DateTime created { get; set; }

        public int id { get; set; }
        public string uuid { get; set; }
        public string external_uuid { get; set; }
        public int created_project_revision_id { get; set; }
        public DocumentType document_type { get; set; }

        public int part_id { get; set; }
        public string part_uuid { get; set; }
        public string part_external_uuid { get; set; }
        public DocumentPartType document_part_type { get; set; }
        public int doc_created_project_revision_id { get; set; }


        public int content_id { get; set; }
        public byte[] location { get; set; }
        public DocumentContentSubType sub_type { get; set; }

        /// <summary>
        /// Defaults to false, so a record reads as a plain document unless a caller sets this flag.
        /// </summary>
        public bool isPart { get; set; } = false;
    }
}
