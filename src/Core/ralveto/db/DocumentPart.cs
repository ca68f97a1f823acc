/*
 * SQLite row for a part of a document: its own UUID and an external UUID, the parent document's
 * id, a part type, and the id of the revision that created it.
 */
using SQLite;

namespace ralveto.db
{
    public class DocumentPart
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public string uuid { get; set; }

        public string external_uuid { get; set; }

        public int document_id { get; set; }

        public DocumentPartType type { get; set; }

        public int created_project_revision_id { get; set; }
    }
}
