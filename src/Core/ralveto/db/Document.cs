/*
 * SQLite row for a document: an auto-incremented id, its own UUID and an external UUID, a document
 * type, and the id of the revision that created it.
 */
using SQLite;

namespace ralveto.db
{
    public partial class Document
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string uuid { get; set; }
        public string external_uuid { get; set; }
        public DocumentType type { get; set; }
        public int created_project_revision_id { get; set; }
    }
}
