/*
 * SQLite row for a content item: a UUID, a content type, a location blob and the id of its project
 * revision. SQLite assigns the id on insert.
 */
using SQLite;

namespace ralveto.db
{
    public class Content
    {

        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string uuid { get; set; }
        public ContentType content_type { get; set; }
        public byte[] location { get; set; }
        public int project_revision_id { get; set; }
    }
}
