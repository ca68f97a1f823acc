/*
 * SQLite row that links a bucket and folder to a CAD id and CAD file path, with a positioning
 * value. It also has equality checks that compare links by content and never by their database id.
 */
using System;
using SQLite;

namespace ralveto.db
{
    public class ProjectLink
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public string bucketName { get; set; }
        public string folderName { get; set; }
        public string cad_id { get; set; } //uuid for vim 
        public string cad_file_path { get; set; }
        public int positioning { get; set; }

        /// <summary>
        /// Lowercases folderName with the invariant culture, because EqualsExceptPositioning
        /// compares folders case-sensitively. A null or empty folderName is left as it is.
        /// </summary>
        public void Normalise()
        {
            if (!string.IsNullOrEmpty(folderName))
                folderName = folderName.ToLowerInvariant();
        }

        /// <summary>
        /// Returns true only for another ProjectLink that matches on every field except id. A
        /// stored copy and an unsaved copy of the same link therefore compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var oth = obj as ProjectLink;
            return oth != null && EqualsExceptPositioning(oth) && positioning == oth.positioning;
        }

        /// <summary>
        /// Bucket, folder and CAD id are compared case-sensitively. cad_file_path ignores case, so
        /// paths that differ only in letter case still match. Both id and positioning are ignored.
        /// </summary>
        public bool EqualsExceptPositioning(ProjectLink other)
        {
            return other != null &&
                   string.Equals(bucketName, other.bucketName) &&
                   string.Equals(folderName, other.folderName) &&
                   string.Equals(cad_id, other.cad_id) &&
                   string.Equals(cad_file_path, other.cad_file_path, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
