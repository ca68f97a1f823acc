/*
 * Same shape as ImportLocal, but it refers to the document by a UUID string instead of an integer
 * id.
 */
using SQLite;

namespace ralveto.db
{
    public class ImportLocalSave
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string document_uuid { get; set; }
        public byte[] location { get; set; }
    }
}
