/*
 * Queries the project's SQLite database for revisions and for the newest stored content of the
 * project, its documents and its document parts as seen from a given revision. Most helpers run
 * through query_try, which holds a lock on the shared sqliteConnection for the whole call and
 * turns any exception into a logged null; the two Prj4 methods go through try_transaction_rollback
 * instead. The versioned queries share one SQL shape: an inner GROUP BY picks the highest (or
 * lowest) number + branch_type among the revisions visible from a target revision, and the outer
 * query joins back to fetch the rows carrying that key. Visibility is bounded by
 * query_branch_type, by the target revision's number and by its id, and the target defaults to
 * currentProjectRev when none is passed. The View variants first ask memDB or memDB2 whether a
 * precomputed ViewDC or ViewDPC table can answer for that revision, and run the full query
 * otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using SQLite;

using ICSharpCode.SharpZipLib.Zip;


using amazon.lib;

using ralveto.db;


namespace ralveto
{
    public partial class Project : IEnumerable<ProjectEntry>, IDisposable
    {
		/// <summary>
		/// Вернуть список ревизий.
		/// Ошибка возвращает пустой список.
		/// </summary>
		public List<ralveto.db.ProjectRev> Prj4_GetListRevisions()
		{
			// The list is created outside the callback, so a list is returned whatever
			// try_transaction_rollback reports; its return value is not looked at.
			var list = new List<ralveto.db.ProjectRev>();

			try_transaction_rollback((dbc) =>
			{
				// Only main-branch revisions are collected, in whatever order SQLite returns them,
				// since no ordering is requested.
				var res = dbc
				.Table<ralveto.db.ProjectRev>()
				.Where(row => row.branch_type == ProjectBranchType.main);

				if (res != null)
				{
					foreach (var row in res)
					{
						list.Add(row);
					}
				}
				// Returning Ok reports success to try_transaction_rollback; the rows reach the
				// caller only through the captured list.
				return ResultInfo.Ok;
			});

			return list;
		}


		/// <summary>
		/// Вернуть ревизию по uuid.
		/// Ошибка или нет ревизии - <c>null</c>.
		/// </summary>
		public ralveto.db.ProjectRev Prj4_GetRevision(string uuid)
		{
			// Starts as null, so both a uuid with no match (FirstOrDefault yields null) and a
			// failed callback give null.
			ralveto.db.ProjectRev rev = null;

			try_transaction_rollback((dbc) =>
			{
				// Matching is exact on uuid; if several rows shared a uuid, only the first one
				// SQLite returns is kept.
				rev = dbc
				.Table<ralveto.db.ProjectRev>()
				.Where(row => row.uuid == uuid)
				.FirstOrDefault();

				return ResultInfo.Ok;
			});

			return rev;
		}



        /// <summary>
        /// Runs a single-result query while holding a lock on sqliteConnection, so callers in this
        /// class take turns on the one connection. Any exception is written to Log and turned into
        /// null, so null means either no row or an error.
        /// </summary>
        private Responce query_try(Func<SQLiteConnection, Responce> func)
        {
            try
            {
                // The lock is held for the whole callback, including reading the query results
                // into lists, so the lookups inside the callback see the connection without
                // interleaving from other callers.
                lock (sqliteConnection)
                {
                    return func(sqliteConnection);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// List-returning twin of the overload above. The compiler picks it from the callback's
        /// return type. It also yields null, not an empty list, on failure.
        /// </summary>
        private List<Responce> query_try(Func<SQLiteConnection, List<Responce>> func)
        {
            try
            {
                lock (sqliteConnection)
                {
                    return func(sqliteConnection);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Picks the response with the latest created value. On an equal created value, a response
        /// with a location replaces one without; otherwise the earlier entry stays. Example: [A
        /// created 5 without location, B created 5 with location, C created 3] gives B. A null or
        /// empty list gives null.
        /// </summary>
        private Responce selectLastCreated(List<Responce> responces)
        {
            if (responces != null && responces.Count > 0)
            {
                int count = responces.Count;
                // Seeded with the first element, so the loop compares from index 1 and a
                // single-element list returns that element unchanged.
                Responce last = responces[0];
                for (int i = 1; i < count; i++)
                {
                    Responce current = responces[i];
                    if (current.created > last.created)
                        last = current;
                    else if (current.created == last.created && current.location != null && last.location == null)
                        last = current;
                }
                return last;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the lowest-numbered revision of branchType: the inner query computes min(number)
        /// for that branch type and the outer query fetches the ProjectRev rows with that number.
        /// Only number, id, author and created are filled. If several rows share the minimum, the
        /// first SQLite returns is used; no rows or an error gives null.
        /// </summary>
        protected Responce queryFirstRevision(ProjectBranchType branchType)
        {
            return query_try((dbc) =>
            {
                // branchType is bound twice because the same branch filter appears in both the
                // inner and the outer query.
                List<Responce> content = dbc.Query<Responce>(
                    "SELECT pr.number AS number, "+
                    "pr.id AS id, " +
                    "pr.author AS author, pr.created AS created " +

                    "FROM ProjectRev pr,  (SELECT min(Tpr.number) AS number, Tpr.branch_type as pr_branch_type " +
                    "FROM ProjectRev Tpr " +
                    "WHERE Tpr.branch_type == ? " +
                    "GROUP BY Tpr.branch_type) maxres " +

                    "WHERE pr.branch_type == ? AND " +
                    "pr.number = maxres.number AND pr.branch_type = maxres.pr_branch_type",
                    branchType, branchType
                );
                if (content != null && content.Count > 0) return content[0];
                return null;
            });
        }

        /// <summary>
        /// Finds the newest main-branch revision by the key number + branch_type, which is also
        /// what the result's number column holds, not the raw revision number. Within one branch
        /// type the added offset is constant, so this ordering matches ordering by number alone.
        /// </summary>
        protected Responce queryLastRevision()
        {
            return query_try((dbc) =>
            {
                List<Responce> content = dbc.Query<Responce>(
                    "SELECT (pr.number + pr.branch_type) AS number, " +
                    "pr.id AS id, " +
                    "pr.author AS author, pr.created AS created " +

                    "FROM ProjectRev pr, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tpr.branch_type as pr_branch_type " +
                    "FROM ProjectRev Tpr " +
                    "WHERE Tpr.branch_type == ? " +
                    "GROUP BY Tpr.branch_type) maxres " +

                    "WHERE pr.branch_type == ? AND " +
                    "(pr.number + pr.branch_type) = maxres.number AND pr.branch_type = pr_branch_type",
                    ProjectBranchType.main, ProjectBranchType.main
                );
                if (content != null && content.Count > 0) return content[0];
                return null;
            });
        }
		
        /// <summary>
        /// Lists main-branch revisions whose number is greater than after, in ascending order;
        /// number here is the raw revision number. Example: after = 3 with main revisions 1 to 5
        /// returns 4 and 5. No match gives the empty list from Query, and an error gives null.
        /// </summary>
        protected List<Responce> queryRevisions(int after)
        {
            return query_try((dbc) =>
            {
                List<Responce> content = dbc.Query<Responce>(
                    "SELECT pr.number AS number, " +
                    "pr.id AS id, " +
                    "pr.author AS author, pr.created AS created " +

                    "FROM ProjectRev pr WHERE pr.branch_type == ? AND pr.number > ?" +
                    "ORDER BY pr.number",
                    ProjectBranchType.main,
                    after
                );
                return content;
            });
        }

        /// <summary>
        /// Returns the newest Content row of the given type visible from projectRev. A revision is
        /// visible when its number is at most projectRev.number and either its branch_type is
        /// within query_branch_type(projectRev) or it is projectRev itself. Among those, the inner
        /// GROUP BY takes the highest number + branch_type, and the outer query joins back to the
        /// Content row with that key.
        /// </summary>
        protected Responce queryContent(ContentType type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                // Defaulting happens inside the callback, so currentProjectRev is read while the
                // lock is held. If it is also null, the first dereference throws, which query_try
                // logs and turns into null.
                if (projectRev == null)
                    projectRev = currentProjectRev;

                // Parameters are listed twice, once for the inner and once for the outer filter,
                // and must stay identical or the outer join can miss the maximum. Example: if
                // visible revisions 6 and 9 of one branch type store this content type and
                // projectRev.number is 10, revision 9 wins; a revision 11 is ignored.
                List<Responce> content = dbc.Query<Responce>(
                    "SELECT (pr.number + pr.branch_type) AS number, " +
					"pr.id AS project_revision_id, " +
                    "pr.branch_folder AS branch_folder, " +
                    "pr.author AS author, pr.created AS created, " +
                    "c.id AS content_id, c.location AS location " +

                    "FROM Content c, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type " +
                    "FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id " +
                    "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tc.content_type == ? " +
                    "GROUP BY Tc.content_type) maxres " +

                    "INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
                    "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND c.content_type == ? AND " +
                    "(pr.number + pr.branch_type) = maxres.number AND c.content_type = maxres.c_content_type",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, type
                );
                // If several Content rows share the winning key, for example two rows of this type
                // in one revision, only the first returned is used.
                if (content != null && content.Count > 0) return content[0];
                return null;
            });
        }

        /// <summary>
        /// Same selection as queryContent but with min instead of max, so it returns the earliest
        /// visible Content row of the type. It is always judged from currentProjectRev.
        /// </summary>
        protected Responce queryContentOldestRevision(ContentType type)
        {
            return query_try((dbc) =>
            {
                // Read under the lock; a null currentProjectRev makes the parameter list throw,
                // and the method then returns null via query_try.
                ProjectRev last = currentProjectRev;
                List<Responce> content = dbc.Query<Responce>(
                    "SELECT (pr.number + pr.branch_type) AS number, " +
					"pr.id AS project_revision_id, " +
                    "pr.branch_folder AS branch_folder, " +
                    "pr.author AS author, pr.created AS created, " +
                    "c.id AS content_id, c.location AS location " +

                    "FROM Content c, (SELECT min(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type " +
                    "FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id " +
                    "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tc.content_type == ? " +
                    "GROUP BY Tc.content_type) maxres " +

                    "INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
                    "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND c.content_type == ? AND " +
                    "(pr.number + pr.branch_type) = maxres.number AND c.content_type = maxres.c_content_type",
                    query_branch_type(last), last.id, last.number, type,
                    query_branch_type(last), last.id, last.number, type
                );
                if (content != null && content.Count > 0) return content[0];
                return null;
            });
        }

        /// <summary>
        /// Variant that looks only at projectRev itself: both filters require its exact branch_type
        /// and id, so content from earlier revisions is never inherited. The result is null when
        /// projectRev holds no row of this type.
        /// </summary>
        protected Responce queryContentBranch(ContentType type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                List<Responce> content = dbc.Query<Responce>(
                    "SELECT (pr.number + pr.branch_type) AS number, " +
					"pr.id AS project_revision_id, " +
                    "pr.branch_folder AS branch_folder, " +
                    "pr.author AS author, pr.created AS created, " +
                    "c.id AS content_id, c.location AS location " +

                    "FROM Content c, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type " +
                    "FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id " +
                    "WHERE (Tpr.branch_type == ? AND Tpr.id == ?) AND Tpr.number <= ? AND Tc.content_type == ? " +
                    "GROUP BY Tc.content_type) maxres " +

                    "INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
                    "WHERE (pr.branch_type == ? AND pr.id == ?) AND pr.number <= ? AND c.content_type == ? AND " +
                    "(pr.number + pr.branch_type) = maxres.number AND c.content_type = c_content_type",
                    projectRev.branch_type, projectRev.id, projectRev.number, type,
                    projectRev.branch_type, projectRev.id, projectRev.number, type
                );
                if (content != null && content.Count > 0) return content[0];
                return null;
            });
        }

        /// <summary>
        /// Gives the highest branch type a query treats as shared history for projectRev: main
        /// stays main, and any other type maps to the enum value one below it. Combined with
        /// "branch_type &lt;= ? OR id == ?", other revisions of the same non-main type are
        /// excluded; only projectRev itself is kept. Example: a revision whose type has integer
        /// value 3 sees types up to 2 plus its own row.
        /// </summary>
        private ProjectBranchType query_branch_type(ProjectRev projectRev)
        {
            if (projectRev.branch_type == ProjectBranchType.main)
                return ProjectBranchType.main;
            else
                return (ProjectBranchType)((int)projectRev.branch_type - 1);
        }

        /// <summary>
        /// Lists, for each document of the given type, its current content of content_type as seen
        /// from projectRev. When memDB reports that its ViewDC table is valid for this revision,
        /// the view query is used; otherwise the full versioned query runs. Both paths run under
        /// one lock via query_try, and a failure in either gives null.
        /// </summary>
        protected List<Responce> queryViewDocuments(DocumentType type, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                // The view path filters only by document and content type and does not select
                // number, so Responce.number is not filled on that path, unlike the full query.
                if (memDB.IsValidViewDocumentContent(projectRev))
                    return queryViewDocuments(dbc, type, content_type, projectRev);
                else
                    return queryDocuments(dbc, type, content_type, projectRev);
            });
        }

        /// <summary>
        /// Always uses the full versioned query and skips the memDB view check.
        /// </summary>
        protected List<Responce> queryDocuments(DocumentType type, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                return queryDocuments(dbc, type, content_type, projectRev);
            });
        }

        /// <summary>
        /// Reads precomputed rows from the ViewDC table of the memDB schema, joining its dc_id,
        /// d_id and r_id to the DocumentContent, Document and ProjectRev rows. The SQL filters only
        /// by d_type and type, so the revision choice comes from the rows stored in ViewDC.
        /// </summary>
        private List<Responce> queryViewDocuments(SQLiteConnection dbc, DocumentType type, DocumentContentType content_type, ProjectRev projectRev)
        {
            return dbc.Query<Responce>(
                "SELECT pr.id AS project_revision_id, " +
                "pr.branch_folder AS branch_folder, " +
                "pr.author AS author, pr.created AS created, " +
                "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
                "d.created_project_revision_id AS created_project_revision_id, " +
                "dc.id AS content_id, dc.location AS location " +

                    " FROM memDB.ViewDC vdc " +
                    "INNER JOIN DocumentContent dc ON vdc.dc_id == dc.id " +
                    "INNER JOIN Document d ON vdc.d_id == d.id " +
                    "INNER JOIN ProjectRev pr ON vdc.r_id == pr.id " +

                    "WHERE vdc.d_type == ? AND vdc.type == ? ",
                type, content_type);
        }

        /// <summary>
        /// Full versioned query behind queryDocuments. The inner query groups DocumentContent of
        /// content_type by document, over documents of the given type in visible revisions, and
        /// keeps each document's highest number + branch_type. The outer query joins back to return
        /// one row per document from that revision. A document with no visible content of this type
        /// does not appear.
        /// </summary>
        private List<Responce> queryDocuments(SQLiteConnection dbc, DocumentType type, DocumentContentType content_type, ProjectRev projectRev)
        {
            // The ten parameters are the same five values in the same order, once for the inner
            // filter and once for the outer filter.
            return dbc.Query<Responce>(
                "SELECT (pr.number + pr.branch_type) AS number, " +
                "pr.id AS project_revision_id, " +
                "pr.branch_folder AS branch_folder, " +
                "pr.author AS author, pr.created AS created, " +
                "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
                "d.created_project_revision_id AS created_project_revision_id, " +
                "dc.id AS content_id, dc.location AS location " +

                "FROM DocumentContent dc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
                "FROM DocumentContent Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                "INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.type == ? AND Tdc.type == ? " +
                "GROUP BY Td.id) maxres " +

                "INNER JOIN Document d ON dc.document_id == d.id " +
                "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
                "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.type == ? AND dc.type == ? AND " +
                "(pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
                query_branch_type(projectRev), projectRev.id, projectRev.number, type, content_type,
                query_branch_type(projectRev), projectRev.id, projectRev.number, type, content_type);
        }

        /// <summary>
        /// Resolves one document's content by id, trying three sources in order: the memDB view,
        /// then the memDB2 view, then the full versioned query. It uses the first source whose
        /// IsValidViewDocumentContent accepts projectRev. Only the first row is returned; no row or
        /// an error gives null.
        /// </summary>
        public Responce queryViewDocumentContent(int id, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                List<Responce> result = null;
                if (memDB.IsValidViewDocumentContent(projectRev))
                    result = queryViewDocumentContent(dbc, id, content_type, projectRev);
                else
                    if (memDB2.IsValidViewDocumentContent(projectRev))
                        result = queryView2DocumentContent(dbc, id, content_type, projectRev);
                    else
                        result = queryDocumentContent(dbc, id, content_type, projectRev);

                if (result != null && result.Count > 0)
                    return result[0];
                return null;
            });
        }

        /// <summary>
        /// Same lookup as queryViewDocumentContent, but it never consults either view.
        /// </summary>
        public Responce queryDocumentContent(int id, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                List<Responce> content = queryDocumentContent(dbc, id, content_type, projectRev);
                if (content != null && content.Count > 0) return content[0];
                return null;
            });
        }

        /// <summary>
        /// Single-document read from memDB.ViewDC keyed by d_id. Unlike the list query from the
        /// same view, it also selects the document type and the content sub_type.
        /// </summary>
        private List<Responce> queryViewDocumentContent(SQLiteConnection dbc, int id, DocumentContentType content_type, ProjectRev projectRev)
        {
            return dbc.Query<Responce>(
                "SELECT pr.id AS project_revision_id, " +
                "pr.branch_folder AS branch_folder, " +
                "pr.author AS author, pr.created AS created, " +
                "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
                "d.created_project_revision_id AS created_project_revision_id, " +
                "d.type AS document_type, " +
                "dc.id AS content_id, dc.location AS location, dc.sub_type AS sub_type " +

                    " FROM memDB.ViewDC vdc " +
                    "INNER JOIN DocumentContent dc ON vdc.dc_id == dc.id " +
                    "INNER JOIN Document d ON vdc.d_id == d.id " +
                    "INNER JOIN ProjectRev pr ON vdc.r_id == pr.id " +

                    "WHERE vdc.d_id == ? AND vdc.type == ? ",
                id, content_type);
        }

        /// <summary>
        /// Same query against memDB2.ViewDC, the second source tried by queryViewDocumentContent.
        /// </summary>
        private List<Responce> queryView2DocumentContent(SQLiteConnection dbc, int id, DocumentContentType content_type, ProjectRev projectRev)
        {
            return dbc.Query<Responce>(
                "SELECT pr.id AS project_revision_id, " +
                "pr.branch_folder AS branch_folder, " +
                "pr.author AS author, pr.created AS created, " +
                "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
                "d.created_project_revision_id AS created_project_revision_id, " +
                "d.type AS document_type, " +
                "dc.id AS content_id, dc.location AS location, dc.sub_type AS sub_type " +

                    " FROM memDB2.ViewDC vdc " +
                    "INNER JOIN DocumentContent dc ON vdc.dc_id == dc.id " +
                    "INNER JOIN Document d ON vdc.d_id == d.id " +
                    "INNER JOIN ProjectRev pr ON vdc.r_id == pr.id " +

                    "WHERE vdc.d_id == ? AND vdc.type == ? ",
                id, content_type);
        }

        /// <summary>
        /// Full versioned lookup for one document id: picks the DocumentContent of content_type
        /// from the visible revision with the highest number + branch_type. Example: if document 12
        /// has content in main revisions 3 and 7 and projectRev is main revision 5, the number
        /// filter drops 7 and revision 3's row is returned.
        /// </summary>
        private List<Responce> queryDocumentContent(SQLiteConnection dbc, int id, DocumentContentType content_type, ProjectRev projectRev)
        {
            return dbc.Query<Responce>(
                "SELECT (pr.number + pr.branch_type) AS number, " +
                "pr.id AS project_revision_id, " +
                "pr.branch_folder AS branch_folder, " +
                "pr.author AS author, pr.created AS created, " +
                "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
                "d.created_project_revision_id AS created_project_revision_id, " +
                "d.type AS document_type, " +
                "dc.id AS content_id, dc.location AS location, dc.sub_type AS sub_type " +

                "FROM DocumentContent dc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
                "FROM DocumentContent Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                "INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.id == ? AND Tdc.type == ? " +
                "GROUP BY Td.id) maxres " +

                "INNER JOIN Document d ON dc.document_id == d.id " +
                "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +

                "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dc.type == ? AND " +
                "(pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
                query_branch_type(projectRev), projectRev.id, projectRev.number, id, content_type,
                query_branch_type(projectRev), projectRev.id, projectRev.number, id, content_type);
        }

        /// <summary>
        /// Same selection as the id overload, but it matches Document.uuid. Grouping is still by
        /// document id, so if several documents carried the same uuid each would produce a row, and
        /// only the first is returned.
        /// </summary>
        private Responce queryDocumentContent(string uuid, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                List<Responce> content = dbc.Query<Responce>(
                    "SELECT (pr.number + pr.branch_type) AS number, " +
					"pr.id AS project_revision_id, " +
                    "pr.branch_folder AS branch_folder, " +
                    "pr.author AS author, pr.created AS created, " +
                    "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
                    "d.created_project_revision_id AS created_project_revision_id, " +
						"d.type AS document_type, " +
                    "dc.id AS content_id, dc.location AS location, dc.sub_type AS sub_type " +

                    "FROM DocumentContent dc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
                    "FROM DocumentContent Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                    "INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                    "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.uuid == ? AND Tdc.type == ? " +
                    "GROUP BY Td.id) maxres " +

                    "INNER JOIN Document d ON dc.document_id == d.id " +
                    "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +

                    "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.uuid == ? AND dc.type == ? AND " +
                    "(pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, uuid, content_type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, uuid, content_type);

                if (content != null && content.Count > 0) return content[0];
                return null;
            });
        }

        /// <summary>
        /// Same again, keyed by Document.external_uuid, with the same first-row rule when several
        /// documents share that value.
        /// </summary>
        private Responce queryDocumentContentExternal(string external_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                List<Responce> content = dbc.Query<Responce>(
                    "SELECT (pr.number + pr.branch_type) AS number, " +
					"pr.id AS project_revision_id, " +
                    "pr.branch_folder AS branch_folder, " +
                    "pr.author AS author, pr.created AS created, " +
                    "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
                    "d.created_project_revision_id AS created_project_revision_id, " +
                    "d.type AS document_type, " +
                    "dc.id AS content_id, dc.location AS location, dc.sub_type AS sub_type " +

                    "FROM DocumentContent dc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
                    "FROM DocumentContent Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                    "INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                    "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.external_uuid == ? AND Tdc.type == ? " +
                    "GROUP BY Td.id) maxres " +

                    "INNER JOIN Document d ON dc.document_id == d.id " +
                    "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +

                    "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.external_uuid == ? AND dc.type == ? AND " +
                    "(pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, content_type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, content_type);

                if (content != null && content.Count > 0) return content[0];
                return null;
            });
        }

        /// <summary>
        /// Unlike the other document queries, this returns every link row of the document across
        /// revisions, not only the newest, and skips rows with an empty location. Revisions are
        /// limited by branch type only: up to main by default, or up to branchcomment when
        /// includeViewerRevision is true; there is no revision-number bound.
        /// </summary>
        private List<Responce> queryDocumentContentAllLinks(int doc_id, Boolean includeViewerRevision = false)
        {
            return query_try((dbc) =>
            {
                // select dc.* maps the DocumentContent columns onto Responce by name, so only
                // fields whose names match those columns are filled.
                List<Responce> content = dbc.Query<Responce>(
                "select dc.* from DocumentContent dc "+
                "inner join (select * from ProjectRev where branch_type <= ?) pr "+
                    "on dc.project_revision_id == pr.id "+
                "where dc.document_id = ? and dc.type = ? and length(dc.location) != 0",
                includeViewerRevision ? ProjectBranchType.branchcomment : ProjectBranchType.main,
                doc_id,
                DocumentContentType.link);

                // An empty result is turned into null, so callers see null both when there are no
                // links and on an error.
                if (content != null && content.Count > 0) return content;
                return null;
            });
        }


        /// <summary>
        /// For every cad document, returns the location of its newest non-empty link visible from
        /// projectRev. number holds the number + branch_type key, and no other columns are filled.
        /// </summary>
        private List<Responce> queryDocumentContentAllLinksCads(ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                // The length(location) filter is also in the inner query, so a later revision with
                // an empty link does not hide an earlier non-empty one. The inner query reuses the
                // aliases dc, d and pr, which are scoped to that subquery.
                List<Responce> content = dbc.Query<Responce>(
                "SELECT (pr.number + pr.branch_type) AS number, " +
                "dc.location AS location " +

                "FROM DocumentContent dc, (SELECT max(pr.number + pr.branch_type) AS number, d.id as d_id " +
                "FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id " +
                "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
                "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? " +
                    "AND d.type == ? AND dc.type == ? AND length(dc.location) != 0 " +
                "GROUP BY d.id) maxres " +

                "INNER JOIN Document d ON dc.document_id == d.id " +
                "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
                "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? " +
                    "AND d.type == ? AND dc.type == ? AND length(dc.location) != 0 " +
                "AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
                query_branch_type(projectRev), projectRev.id, projectRev.number, DocumentType.cad, DocumentContentType.link,
                query_branch_type(projectRev), projectRev.id, projectRev.number, DocumentType.cad, DocumentContentType.link);

                return content;
            });
        }

        /// <summary>
        /// For each part of document id, returns the newest DocumentPartContent of content_type
        /// visible from projectRev, grouped by part rather than by document. Rows carry the part's
        /// and the document's created_project_revision_id under separate names, plus the part type.
        /// </summary>
        protected List<Responce> queryDocumentParts(int id, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                List<Responce> content = dbc.Query<Responce>(
                "SELECT (pr.number + pr.branch_type) AS number, " +
				"pr.id AS project_revision_id, " +
                "pr.branch_folder AS branch_folder, " +
                "pr.author AS author, pr.created AS created, " +
                "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
                "dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, " +
                "dp.created_project_revision_id AS created_project_revision_id, " +
                "d.created_project_revision_id AS doc_created_project_revision_id, " +
                "dp.type AS document_part_type, " +
                "dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type " +

                "FROM DocumentPartContent dpc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id " +
                "FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                "INNER JOIN Document Td ON Tdp.document_id == Td.id " +
                "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdpc.type == ? AND Td.id == ? " +
                "GROUP BY Tdp.id) maxres " +

                "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +
                "INNER JOIN Document d ON dp.document_id == d.id " +
                "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +

                "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dpc.type == ? AND d.id == ? AND " +
                "(pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
                query_branch_type(projectRev), projectRev.id, projectRev.number, content_type, id,
                query_branch_type(projectRev), projectRev.id, projectRev.number, content_type, id);

                // Every returned row is marked with isPart; the null check only guards the loop.
                if (content != null)
                {
                    foreach (Responce resp in content)
                    {
                        resp.isPart = true;
                    }
                }
                return content;
            });
        }

        /// <summary>
        /// Lists parts of the given part type with content of content_type. It uses memDB's ViewDPC
        /// table when IsValidViewDocumentPartContent accepts projectRev; otherwise it calls
        /// queryDocumentParts with the open connection, still under the same lock. Each row is then
        /// marked isPart, as in the other part queries.
        /// </summary>
        protected List<Responce> queryViewDocumentParts(DocumentPartType part_type, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                List<Responce> content = null;
                if (memDB.IsValidViewDocumentPartContent(projectRev))
                    content = queryViewDocumentParts(dbc, part_type, content_type, projectRev);
                else
                    content = queryDocumentParts(dbc, part_type, content_type, projectRev);

                if (content != null)
                {
                    foreach (Responce resp in content)
                    {
                        resp.isPart = true;
                    }
                }
                return content;
            });
        }

        /// <summary>
        /// Same as queryViewDocumentParts, without the view check, and it marks each row isPart the
        /// same way.
        /// </summary>
        protected List<Responce> queryDocumentParts(DocumentPartType part_type, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try((dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                List<Responce> content = queryDocumentParts(dbc, part_type, content_type, projectRev);

                if (content != null)
                {
                    foreach (Responce resp in content)
                    {
                        resp.isPart = true;
                    }
                }
                return content;
            });
        }

        /// <summary>
        /// Reads parts from memDB.ViewDPC joined to DocumentPartContent, DocumentPart, Document and
        /// ProjectRev, filtered only by part type and content type. Like the other view queries, it
        /// selects no number column and leaves marking isPart to its caller.
        /// </summary>
        private List<Responce> queryViewDocumentParts(SQLiteConnection dbc, DocumentPartType part_type, DocumentContentType content_type, ProjectRev projectRev)
        {
            return dbc.Query<Responce>(
            "SELECT pr.id AS project_revision_id, " +
            "pr.branch_folder AS branch_folder, " +
            "pr.author AS author, pr.created AS created, " +
            "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
            "dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, " +
            "dp.created_project_revision_id AS created_project_revision_id, " +
            "d.created_project_revision_id AS doc_created_project_revision_id, " +
            "dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type " +

            "FROM memDB.ViewDPC vdpc " +
            "INNER JOIN DocumentPartContent dpc ON vdpc.dpc_id == dpc.id " +
            "INNER JOIN DocumentPart dp ON vdpc.dp_id == dp.id " +
            "INNER JOIN Document d ON vdpc.d_id == d.id " +
            "INNER JOIN ProjectRev pr ON vdpc.r_id == pr.id " +

            "WHERE dp.type == ? AND dpc.type == ?",
            part_type, content_type);
        }
    }
}
