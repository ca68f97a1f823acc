/*
 * SQLite table row that maps a long hash, used as the primary key, to a location blob.
 */
using SQLite;

namespace ralveto.db
{
    public partial class CloudContent
    {
        [PrimaryKey]
        public long hash { get; set; }

        public byte[] location { get; set; }
    }
}
