using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using amazon.lib;
using ralveto.db;

// Names used by the parts of the project code that were written for another generation of the project
// format: Project.cs checkSchemaDB's 2.0.0 conversion and projprivate.cs Copy37ToViewer, ClearCloudFlags
// and RenameGuids. No job of this build reaches the work of the first three (RenameGuids runs on a
// local project's upload): a new project has no ProjectInfo row to
// convert and no Config rows. Where their behaviour cannot be known from the code, they throw
// NotSupportedException, which the transaction wrappers around every caller turn into an error result.
// README lists them under "Limits of the build".

namespace SQLite.Extensions
{
    public static class ProjectQueries
    {
        /// <summary>The revision the project is at (ProjectProp last_revision_id) as project_revision_id; null when unset.</summary>
        public static Responce QueryCurrentProjectRev(this SQLiteConnection dbc)
        {
            var prop = dbc.Table<ProjectProp>().Where(row => row.id == ProjectPropType.last_revision_id).FirstOrDefault();
            return prop == null ? null : new Responce { project_revision_id = prop.asInt };
        }
    }
}

namespace ralveto
{
    /// <summary>Readers of the 2.0.0 project scheme.</summary>
    public static class IProjectScheme
    {
        public interface v200
        {
            Project.IContent getCameraContent();
            Project.IContent getDataContent();
            Project.IContent getScreenshotContent();
            Project.IContent getSceneContent();
            Project.IContent getVimPacketContent();
            Project.IContent getVimtableContent();
        }

        public static void __convert_200_to_211(SQLiteConnection dbc, ProjectInfo pi, v200 scheme)
        {
            throw new NotSupportedException("2.0.0 project schemes are not converted");
        }
    }

    public enum ProjectItemType
    {
        pdf,
        thumbnail,
        wsill,
        wordsheet
    }

    public class ProjectItem
    {
        public ProjectItemType type;
        public DateTime lastWriteTime;
    }

    public partial class ProjectEntry
    {
        /// <summary>Splits an entry name into its item type, path and scene and part indexes.</summary>
        public static void Deconstruct(string name, out ProjectItemType type, out string path, out int sceneIndex, out int partIndex)
        {
            throw new NotSupportedException("item names of another project format");
        }

        /// <summary>"a/b/c" gives dir "a/b" and item "c".</summary>
        public static void Deconstruct(string path, out string dir, out string item)
        {
            path = path.Replace('\\', '/');
            int slash = path.LastIndexOf('/');
            dir = slash < 0 ? "" : path.Substring(0, slash);
            item = path.Substring(slash + 1);
        }

        /// <summary>The folder's own name: "a/b" gives "b".</summary>
        public static void Deconstruct(string dir, out string name)
        {
            string parent;
            Deconstruct(dir, out parent, out name);
        }
    }

    /// <summary>Sheets of a drawing document of another project format.</summary>
    public static class ApiExtended
    {
        public class Document
        {
            public Document(SQLiteConnection dbc, Project project)
            {
                throw new NotSupportedException("drawing documents of another project format");
            }
        }

        public class DrawingsContainer
        {
            private readonly List<object> drawings = new List<object>();

            public DrawingsContainer(Document doc) { }

            public object this[int index] { get { return drawings[index]; } }

            public DrawingContent createDrawingContentType(object drawing, DocumentPartContent content)
            {
                throw new NotSupportedException("drawing documents of another project format");
            }
        }

        public abstract class DrawingContent
        {
            public abstract int Pathes();
            public abstract vim.ItemLocation GetLocation(int index);
            public abstract bool UpdateLocation(int index, vim.ItemLocation location);
        }
    }

    /// <summary>Merges the revision clouds of spreadsheet stat files.</summary>
    public static class Worksheet2xlsx
    {
        public static void MergeClouds(string document, string oldRevision, string currentRevision, string top, string bottom)
        {
            throw new NotSupportedException("spreadsheet revision clouds are not merged");
        }
    }

    public partial class Project
    {
        /// <summary>The project's identity in the cloud store.</summary>
        public class Common
        {
            public Guid GUID;
            /// <summary>A new identity.</summary>
            public Guid guid { get { return Guid.NewGuid(); } }

            /// <summary>Hyphens at the end of s become zeros: "ab-c--" gives "ab-c00".</summary>
            public string ReplaceTailHyphensByZero(string s)
            {
                string trimmed = s.TrimEnd('-');
                return trimmed + new string('0', s.Length - trimmed.Length);
            }
        }

        /// <summary>State of a revision kept in memory while it is being updated.</summary>
        public class RevisionState
        {
            public int last_project_revision_id;
            public int last_project_revision_number;
        }

        private Common common = new Common();
        private ProjectRev last_action_rev = null;

        /// <summary>Set once the project was copied from another one.</summary>
        public bool Prj4_unshared { get; set; }

        /// <summary>Window within which revisions count as matching.</summary>
        public double Prj4_overlayDelta { get; set; }

        public ProjectRev Prj4_findRevisionById(int id)
        {
            ProjectRev rev = null;
            try_transaction_rollback(dbc => {
                rev = dbc.Table<ProjectRev>().Where(row => row.id == id).FirstOrDefault();
                return ResultInfo.Ok;
            });
            return rev;
        }

        IProjectScheme.v200 createPacker_v200(SQLiteConnection dbc, ProjectInfo pi)
        {
            throw new NotSupportedException("2.0.0 project schemes are not converted");
        }

        ProjectItem findItem(Func<ProjectItem, bool> match)
        {
            throw new NotSupportedException("project items of another project format");
        }

        public string Prj4_documentPath(string name)
        {
            throw new NotSupportedException("documents of another project format");
        }

        public string pathToPdfOutputLocation(string fileName, ProjectRev revision, bool isPdf, int projectRevisionId)
        {
            throw new NotSupportedException("pdf output of another project format");
        }

        public db.Document insertUpdateDocumentRevisions(SQLiteConnection dbc, db.Document doc, object parent, bool update, bool isPdf, int number, vim.ItemLocation location, out string path)
        {
            throw new NotSupportedException("documents of another project format");
        }

        string Prj4_pdfStatPathForRevision(string path, ProjectRev revision)
        {
            throw new NotSupportedException("pdf output of another project format");
        }

        string Prj4_pdfStatPathForCurrentRevision(string path)
        {
            throw new NotSupportedException("pdf output of another project format");
        }

        ProjectRev _findMaxMatching(SQLiteConnection dbc, ProjectRev revision, double delta)
        {
            throw new NotSupportedException("revision matching of another project format");
        }

        ProjectRev _findMinMatching(SQLiteConnection dbc, ProjectRev revision, double delta)
        {
            throw new NotSupportedException("revision matching of another project format");
        }

        void updater(SQLiteConnection dbc, ProjectRev revision, Action<RevisionState> update)
        {
            throw new NotSupportedException("revision state of another project format");
        }

        Responce queryContent(ProjectItemType type)
        {
            throw new NotSupportedException("project items of another project format");
        }

        IContent createContent(Responce content)
        {
            throw new NotSupportedException("project items of another project format");
        }
    }
}
