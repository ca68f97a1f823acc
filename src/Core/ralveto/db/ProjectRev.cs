/*
 * SQLite row for one project revision: branch type and folder, number, author, creation time,
 * notes, description and project version. It also holds a home viewpoint UUID, a PDF id, a
 * thumbnail string, and the creation times of the PDF and thumbnail.
 */
using System;
using SQLite;

namespace ralveto.db
{
    public class ProjectRev
    {

        [PrimaryKey, AutoIncrement]
        public int id { get; set; }       
        public string uuid { get; set; }
        public ProjectBranchType branch_type { get; set; }
        public string branch_folder { get; set; }
        public int number { get; set; }
        public string author { get; set; }
        public DateTime created { get; set; }
        public string notes { get; set; }

        public string description { get; set; }

        public string project_version { get; set; }

        public string home_viewpoint_uuid { get; set; }

        public int pdf_id { get; set; }
        public string thumbnail { get; set; }
        public DateTime pdf_create_time { get; set; }
        public DateTime thumbnail_create_time { get; set; }
    }   
}
