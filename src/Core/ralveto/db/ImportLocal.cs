/*
 * SQLite row that pairs an integer document id with a location blob under an auto-incremented key.
 */
using SQLite;

namespace ralveto.db
{
    public class ImportLocal
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public int document_id { get; set; }
        public byte[] location { get; set; }
    }
}
