/*
 * SQLite row that holds a location blob for a document, labelled with a content type and subtype.
 * Integer ids tie it to a document and to a project revision.
 */
using SQLite;

namespace ralveto.db
{
    public partial class DocumentContent
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string uuid { get; set; }

        public int document_id { get; set; }

        public DocumentContentType type { get; set; }

        public DocumentContentSubType sub_type { get; set; }

        public byte[] location { get; set; }

        public int project_revision_id { get; set; }
    }
}
