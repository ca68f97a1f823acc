/*
 * SQLite row with the same fields as DocumentContent, except that document_part_id replaces
 * document_id. It uses the same DocumentContentType and DocumentContentSubType enums.
 */
using SQLite;

namespace ralveto.db
{
    public partial class DocumentPartContent
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public string uuid { get; set; }

        public int document_part_id { get; set; }

        public DocumentContentType type { get; set; }

        public DocumentContentSubType sub_type { get; set; }

        public byte[] location { get; set; }

        public int project_revision_id { get; set; }
    }
}
