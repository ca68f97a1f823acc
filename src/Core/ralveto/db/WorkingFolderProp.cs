/*
 * SQLite row that maps an integer primary key to a raw byte-array value.
 */
using SQLite;

namespace ralveto.db
{
    public class WorkingFolderProp
    {
        [PrimaryKey]
        public int key { get; set; }

        public byte[] value { get; set; }
    }
}
