using System;
using SQLite;

namespace ralveto.db
{
    /// <summary>
    /// Single record of the working folder update log.
    /// </summary>
    public class Import
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public ImportRecordType type { get; set; }
        /// <summary>
        /// Stored without a time zone, so readers must treat it as local and not convert it.
        /// </summary>
        public DateTime date { get; set; } //without time zone

        public string bucketName { get; set; }
        public string folderName { get; set; }
        public string cad_uuid { get; set; }
        public string cad_file_path { get; set; }
        public string project_title { get; set; }

        /// <summary>
        /// Outcome code; result_info and user_info hold its text.
        /// </summary>
        public int result { get; set; }
        public string result_info { get; set; }
        public string user_info { get; set; }

        /// <summary>
        /// Update duration in milliseconds.
        /// </summary>
        public long update_time { get; set; }

        /// <summary>
        /// Export duration in milliseconds.
        /// </summary>
        public long export_time { get; set; }

        /// <summary>
        /// Convert duration in milliseconds.
        /// </summary>
        public long convert_time { get; set; }

        /// <summary>
        /// Commit duration in milliseconds.
        /// </summary>
        public long commit_time { get; set; }


        public string model_name { get; set; }
    }
}
