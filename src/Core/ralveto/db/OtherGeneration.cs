using System;
using SQLite;

namespace ralveto.db
{
    // Rows and columns named by the parts of the project code that were written for another
    // generation of the project format (Project.cs checkSchemaDB's 2.0.0 conversion, projprivate.cs
    // Copy37ToViewer, ClearCloudFlags, RenameGuids). No job of this build reaches them but RenameGuids,
    // on a local project's upload; README names
    // them under "Limits of the build".

    /// <summary>Scheme version of a project database; a new project has none (the 2.0.0 conversion never runs).</summary>
    public class ProjectInfo
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public int version { get; set; }
        public byte[] packed_memdb_content { get; set; }
    }

    /// <summary>Bytes received so far of a cloud item being downloaded.</summary>
    public class LenReceivedAmazonItem
    {
        [PrimaryKey]
        public string key { get; set; }
        public long len { get; set; }
    }

    /// <summary>A document copied in a revision from the revision it documents.</summary>
    public class DocumentRevisionRelation
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public int document_id { get; set; }
        public int created_revision_id { get; set; }
        public int duty_revision_id { get; set; }
    }

    /// <summary>Locations of a project item by its name.</summary>
    public class Config
    {
        [PrimaryKey]
        public string name { get; set; }
        public byte[] locations { get; set; }
    }

    public partial class Document
    {
        public string name { get; set; }
    }

    public partial class DocumentContent
    {
        public int revision_id { get; set; }
        /// <summary>Key of the content on the server.</summary>
        public string server_id { get; set; }

        /// <summary>A local file to take the content from.</summary>
        [Ignore]
        public FileStream stream { get; set; }

        /// <summary>A file opened to be stored in the cloud under Key (its path).</summary>
        public class FileStream : System.IO.FileStream
        {
            public string Key { get; private set; }

            public FileStream(string path, System.IO.FileMode mode) : base(path, mode)
            {
                Key = path;
            }
        }

        [Ignore]
        public bool locationIsEmpty { get { return location == null || location.Length == 0; } }

        [Ignore]
        public bool blobIsNotEmpty { get { return stream != null && stream.Length > 0; } }
    }

    public partial class DocumentPartContent
    {
        [Ignore]
        public int part_id { get { return document_part_id; } }
    }

    public partial class CloudContent
    {
        /// <summary>Fills the table from a 2.0.0 project scheme, which this build does not convert.</summary>
        public static void __fill_002(SQLiteConnection dbc)
        {
            throw new NotSupportedException("2.0.0 project schemes are not converted");
        }
    }
}
