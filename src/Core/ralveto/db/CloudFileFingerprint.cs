/*
 * SQLite table that stores only long hashes; the primary key allows at most one row per hash.
 */
using SQLite;

namespace ralveto.db
{
    public class CloudFileFingerprint
    {
        [PrimaryKey]
        public long hash { get; set; }
    }
}
