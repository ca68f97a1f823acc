/*
 * Finds which stored content rows of documents and document parts are visible in a project
 * revision and turns them into content objects. The grouped queries rank each content row's
 * revision by number + branch_type. For each part they keep the rows at the highest rank among
 * revisions that are within the branch limit or are the requested revision itself, and that are
 * numbered no later than it. Single-part lookups try the memDB and memDB2 view tables when those
 * report valid, and otherwise use the grouped query; results are flagged isPart before they are
 * returned. Factory methods map type pairs to content classes and return null for kinds without
 * files. Prj4_AllContent and removeDocument build the memDB views before their transactions read
 * them, and removeDocument invalidates them again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ralveto.db;
using amazon.lib;
using SQLite;

namespace ralveto
{
	public partial class Project : IEnumerable<ProjectEntry>, IDisposable
	{
		/// <summary>
		/// Returns the visible content of every part of one part type and one content type in
		/// projectRev. The subquery groups rows by part and takes max(number + branch_type) among
		/// the visible revisions. The outer query joins back to the rows whose revision rank equals
		/// that maximum for the same part. Example: a part has content in revisions ranked 3 and 4,
		/// and projectRev has number 5, so only the rank 4 row comes back. If two revisions tie on
		/// rank for one part, both rows are returned. The rows are not flagged isPart here.
		/// </summary>
		private List<Responce> queryDocumentParts(SQLiteConnection dbc, DocumentPartType part_type, DocumentContentType content_type, ProjectRev projectRev)
		{
			// The ten bound values are the same five in the same order, given twice: the first
			// five fill the subquery's WHERE and the last five fill the outer WHERE. Reordering
			// either group breaks the match.
			return dbc.Query<Responce>("SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, d.created_project_revision_id AS doc_created_project_revision_id, dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type"
				+ " FROM DocumentPartContent dpc,"
												 + " (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id"
														 + " FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id"
														 + " WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.type == ? AND Tdpc.type == ?"
														 + " GROUP BY Tdp.id) maxres"
			 + " INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id"
			 + " WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.type == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
				query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, content_type, query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, content_type);
		}

		/// <summary>
		/// Unlike the grouped queries, this one returns only part content written in exactly this
		/// revision, with no visibility rule and no ranking. Here "number" is plain pr.number, not
		/// number + branch_type.
		/// </summary>
		protected List<Responce> queryDocumentPartsRevision(DocumentPartType part_type, ProjectRev projectRev)
		{
			return query_try(
				delegate(SQLiteConnection dbc)
				{
					List<Responce> res = dbc.Query<Responce>("SELECT pr.number AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, d.created_project_revision_id AS doc_created_project_revision_id, dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type"
						+ " FROM DocumentPartContent dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id"
						+ " WHERE pr.id == ? AND dp.type == ?", projectRev.id, part_type);
					// Every row is flagged as part content so that callers and content factories
					// can tell it apart from document content.
					if (res != null)
					{
						foreach (var o in res)
						{
							o.isPart = true;
						}
					}
					return res;
				}
			);
		}

		//----------------- public queryViewDocumentPartContent ------------
        public Responce queryViewDocumentPartContent(int part_id, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			// Resolves one part's content, taking the fastest valid source. It returns only the
			// first row, flagged isPart, or null when nothing matches.
			return query_try(
				delegate (SQLiteConnection dbc)
				{
					// A null projectRev means the current revision. The captured parameter is
					// reassigned inside the delegate, so the rest of the lambda sees the resolved
					// value.
					if (projectRev == null) projectRev = currentProjectRev;
					List<Responce> res = null;
                    // The order matters: the memDB view is tried first, then memDB2, then the full
                    // grouped query. Each view is used only when it reports itself valid for this
                    // revision, because the view queries filter by part id and type alone and
                    // never look at projectRev.
                    if (memDB.IsValidViewDocumentPartContent(projectRev)) res = queryViewDocumentPartContent(dbc, part_id, content_type, projectRev);
                    else if (memDB2.IsValidViewDocumentPartContent(projectRev)) res = queryView2DocumentPartContent(dbc, part_id, content_type, projectRev);
					else res = queryDocumentPartContent(dbc, part_id, content_type, projectRev);
					// The SQL has no ORDER BY, so when several rows match, the one returned is
					// whichever SQLite yields first.
					if (res != null && res.Count > 0)
					{
						res[0].isPart = true;
						return res[0];
					}
					else
					{
						return null;
					}
				}
			);
		}

        /// <summary>
        /// Same contract as queryViewDocumentPartContent, but it always runs the grouped query and
        /// never consults the memDB views.
        /// </summary>
        public Responce queryDocumentPartContent(int part_id, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try(
				delegate (SQLiteConnection dbc)
				{
					if (projectRev == null) projectRev = currentProjectRev;
					List<Responce> res = queryDocumentPartContent(dbc, part_id, content_type, projectRev);
					if (res != null && res.Count > 0)
					{
						res[0].isPart = true;
						return res[0];
					}
					else
					{
						return null;
					}
				}
			);
		}



		/// <summary>
		/// Reads the precomputed memDB.ViewDPC rows for the part and joins their ids back to the
		/// full tables. The revision choice was already made when the view was built, so projectRev
		/// is not used in the SQL. No number column is selected.
		/// </summary>
		private List<Responce> queryViewDocumentPartContent(SQLiteConnection dbc, int part_id, DocumentContentType content_type, ProjectRev projectRev)
		{
			return dbc.Query<Responce>("SELECT pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, d.created_project_revision_id AS doc_created_project_revision_id, dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type"
				+ " FROM memDB.ViewDPC vdpc INNER JOIN DocumentPartContent dpc ON vdpc.dpc_id == dpc.id INNER JOIN DocumentPart dp ON vdpc.dp_id == dp.id INNER JOIN Document d ON vdpc.d_id == d.id INNER JOIN ProjectRev pr ON vdpc.r_id == pr.id"
												 + " WHERE vdpc.dp_id == ? AND vdpc.type == ? ",
				part_id, content_type);
		}

        /// <summary>
        /// Identical to the memDB lookup, but it reads memDB2.ViewDPC. It is used only when the
        /// first view is not valid for the revision.
        /// </summary>
        private List<Responce> queryView2DocumentPartContent(SQLiteConnection dbc, int part_id, DocumentContentType content_type, ProjectRev projectRev)
        {
            return dbc.Query<Responce>("SELECT pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, d.created_project_revision_id AS doc_created_project_revision_id, dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type"
                + " FROM memDB2.ViewDPC vdpc INNER JOIN DocumentPartContent dpc ON vdpc.dpc_id == dpc.id INNER JOIN DocumentPart dp ON vdpc.dp_id == dp.id INNER JOIN Document d ON vdpc.d_id == d.id INNER JOIN ProjectRev pr ON vdpc.r_id == pr.id"
                                                 + " WHERE vdpc.dp_id == ? AND vdpc.type == ? ",
                part_id, content_type);
        }

		/// <summary>
		/// The grouped ranking query narrowed to a single part id. It still groups by part, so it
		/// yields the highest-ranked visible row or rows for that part. It takes ten bound values,
		/// five per WHERE.
		/// </summary>
		private List<Responce> queryDocumentPartContent(SQLiteConnection dbc, int part_id, DocumentContentType content_type, ProjectRev projectRev)
		{
			return dbc.Query<Responce>("SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, d.created_project_revision_id AS doc_created_project_revision_id, dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type"
				+ " FROM DocumentPartContent dpc,"
												 + " (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id"
														 + " FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id"
														 + " WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.id == ? AND Tdpc.type == ?"
														 + " GROUP BY Tdp.id) maxres"
			 + " INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id"
			 + " WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.id == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
				query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, content_type, query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, content_type);
		}




		/// <summary>
		/// The same grouped lookup keyed by the part's uuid instead of its id. It returns the first
		/// matching row flagged isPart, or null.
		/// </summary>
		private Responce queryDocumentPartContent(string part_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try(
				delegate (SQLiteConnection dbc)
				{
					if (projectRev == null) projectRev = currentProjectRev;
					var res = dbc.Query<Responce>("SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid,d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, d.created_project_revision_id AS doc_created_project_revision_id, dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type"
						+ " FROM DocumentPartContent dpc,"
														 + " (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id"
																 + " FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id"
																 + " WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.uuid == ? AND Tdpc.type == ?"
																 + " GROUP BY Tdp.id) maxres"
					 + " INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id"
					 + " WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.uuid == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
						query_branch_type(projectRev), projectRev.id, projectRev.number, part_uuid, content_type, query_branch_type(projectRev), projectRev.id, projectRev.number, part_uuid, content_type);
					if (res != null && res.Count > 0)
					{
						res[0].isPart = true;
						return res[0];
					}
					else
					{
						return null;
					}
				}
			);
		}

		/// <summary>
		/// Keyed by the part's external uuid. Several parts, for example in different documents,
		/// can share an external uuid. Grouping is per part id, so this yields a row per matching
		/// part, and the whole flagged list goes to selectLastCreated to pick one.
		/// </summary>
		private Responce queryDocumentPartContentExternal(string part_external_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try(
				delegate (SQLiteConnection dbc)
				{
					if (projectRev == null) projectRev = currentProjectRev;
					var res = dbc.Query<Responce>("SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, d.created_project_revision_id AS doc_created_project_revision_id, dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type"
						+ " FROM DocumentPartContent dpc,"
														 + " (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id"
																 + " FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id"
																 + " WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.external_uuid == ? AND Tdpc.type == ?"
																 + " GROUP BY Tdp.id) maxres"
					 + " INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id"
					 + " WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.external_uuid == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
						query_branch_type(projectRev), projectRev.id, projectRev.number, part_external_uuid, content_type, query_branch_type(projectRev), projectRev.id, projectRev.number, part_external_uuid, content_type);
					if (res != null)
					{
						foreach (var o in res)
						{
							o.isPart = true;
						}
					}
					return selectLastCreated(res);
				}
			);
		}

		/// <summary>
		/// Matches external uuids with LIKE, so a caller's % or _ wildcards select many parts at
		/// once. It returns all the rows flagged isPart, and null rather than an empty list when
		/// nothing matches.
		/// </summary>
		private List<Responce> queryDocumentPartContentExternalList(string part_external_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try(
				delegate (SQLiteConnection dbc)
				{
					if (projectRev == null) projectRev = currentProjectRev;
					var res = dbc.Query<Responce>("SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, d.created_project_revision_id AS doc_created_project_revision_id, dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type"
						+ " FROM DocumentPartContent dpc,"
														 + " (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id"
																 + " FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id"
																 + " WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.external_uuid LIKE ? AND Tdpc.type == ?"
																 + " GROUP BY Tdp.id) maxres"
					 + " INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id"
					 + " WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.external_uuid LIKE ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
						query_branch_type(projectRev), projectRev.id, projectRev.number, part_external_uuid, content_type, query_branch_type(projectRev), projectRev.id, projectRev.number, part_external_uuid, content_type);
					if (res != null && res.Count > 0)
					{
						foreach (var res0 in res)
						{
							// Each element is null-checked before it is flagged.
							if (res0 != null) res0.isPart = true;
						}
						return res;
					}
					else
					{
						return null;
					}
				}
			);
		}

		/// <summary>
		/// Adds a document id filter to the external uuid lookup, so an external uuid shared by
		/// parts in different documents resolves within one document. Both WHEREs take six bound
		/// values.
		/// </summary>
		private Responce queryDocumentPartContentExternal(int doc_id, string part_external_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try(
				delegate (SQLiteConnection dbc)
				{
					if (projectRev == null) projectRev = currentProjectRev;
					List<Responce> res = dbc.Query<Responce>("SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, d.created_project_revision_id AS doc_created_project_revision_id, dpc.id AS content_id, dpc.location AS location, dpc.sub_type AS sub_type"
						+ " FROM DocumentPartContent dpc,"
														 + " (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id"
																 + " FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id"
																 + " WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.id == ? AND Tdp.external_uuid == ? AND Tdpc.type == ?"
																 + " GROUP BY Tdp.id) maxres"
					 + " INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id"
					 + " WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dp.external_uuid == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
						query_branch_type(projectRev), projectRev.id, projectRev.number, doc_id, part_external_uuid, content_type, query_branch_type(projectRev), projectRev.id, projectRev.number, doc_id, part_external_uuid, content_type);
					if (res != null && res.Count > 0)
					{
						res[0].isPart = true;
						return res[0];
					}
					else
					{
						return null;
					}
				}
			);
		}

		/// <summary>
		/// Gathers every content object visible in the current revision: document contents, then
		/// part contents, then the revision's own contents. It returns null if the transaction does
		/// not report OK. Entries whose factory produced null are dropped at the end.
		/// </summary>
		public List<IContent> Prj4_AllContent(bool checkSkipCadBody = true)
		{
			var all_content = new List<IContent>();
			// The queries below read memDB.MaxViewDC and memDB.MaxViewDPC, so both views must be
			// built for the current revision before the transaction starts.
			memDB.MakeViewDocumentContent(currentProjectRev);
			memDB.MakeViewDocumentPartContent(currentProjectRev);
			ResultInfo ri = try_transaction_rollback(delegate (SQLiteConnection dbc)
			{
				{
					// Keeps only content whose revision ranks no higher than the revision in the
					// details row, which is the content's own revision (memDB.MaxViewDC); each
					// content object is tied to that revision id.
					var responces = dbc.Query<Responce>("SELECT (pr.number + pr.branch_type) AS response_number, pr.id AS project_revision_id, pr.number AS project_cevizion_number, pr.branch_folder AS branch_folder, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dc.id AS content_id, dc.location AS location, d.type AS doc_type, dc.type AS doc_content_type, dc.sub_type AS doc_sub_type,"
						+ " ru.number AS uuid_response_number, ru.id AS uuid_project_revision_id"
						+ " FROM DocumentContent dc, memDB.MaxViewDC md INNER JOIN MaxViewDocumentContentResponceUetails ru ON md.id = ru.id"
						+ " INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id WHERE (pr.number + pr.branch_type) <= (ru.number + ru.branch_type) AND dc.id = md.dc_id; ");
					int revizion_id = currentProjectRev.id;
					foreach (var res in responces)
					{
						int revizion_number = res.uuid_response_number;
						int revizion_id2 = res.uuid_project_revision_id;
						// The filter compares the document's external uuid. With the default true,
						// documents whose external uuid is "cad.body" are left out; passing false
						// keeps them.
						if (checkSkipCadBody == false || res.external_uuid != "cad.body")
						{
							// Each object is tied to the revision id from the details row, not to
							// the current revision. The factory returns null for kinds without
							// files, such as links, imports, views and track properties.
							all_content.Add(createDocumentContent(res.content_id, res.doc_type, res.doc_content_type, res.doc_sub_type, res.location, revizion_id2));
						}
					}
				}
				{
					// The part-content counterpart: each part content row is matched to
					// memDB.MaxViewDPC by its id and kept only when its revision rank does not
					// exceed the rank in the joined details row.
					var responces = dbc.Query<Responce>("SELECT (Tpr.number + Tpr.branch_type) AS response_number, Tpr.id AS project_revision_id, Tpr.branch_folder AS branch_folder, "
						+ " Td.id AS doc_id, Td.uuid AS uuid, Td.external_uuid AS external_uuid, "
						+ " Tdp.id AS part_id, Tdp.uuid AS part_uuid, Tdp.external_uuid as part_external_uuid, Tdpc.id AS content_id, Tdpc.location AS location, Tdp.type AS part_type, Tdpc.type AS part_content_type, Tdpc.sub_type AS part_sub_type, "
						+ " ru.number AS uuid_response_number, ru.id AS uuid_project_revision_id "
						+ " FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id "
						+ " INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id, memDB.MaxViewDPC md "
						+ " INNER JOIN MaxViewDocumentPartContentResponceUetails2 ru ON md.id = ru.id "
						+ "WHERE (Tpr.number + Tpr.branch_type) <= (ru.number + ru.branch_type) AND Tdpc.id = md.dpc_id ");

					foreach (var res in responces)
					{
						int revizion_number = res.uuid_response_number;
						int revizion_id2 = res.uuid_project_revision_id;
						if (checkSkipCadBody == false || res.external_uuid != "cad.body")
						{
							// Only sheet parts with body content become objects; every other part
							// kind gives null here.
							all_content.Add(createDocumentPartContent(res.content_id, res.part_type, res.part_content_type, res.part_sub_type, res.location, revizion_id2));
						}
					}
				}
				return ResultInfo.Ok;
			});
			// A failed transaction yields null instead of a partially filled list.
			if (ri.res != Result.OK)
			{
				return null;
			}
			// The revision's own contents (viewer scene, settings, thumbnail) belong to the project's
			// content too: a full download takes them and GC keeps them.
			for (int t = 0; t < (int)ContentType.count; t++)
				all_content.Add(GetContent((ContentType)t, null));
			// Contents with no files of their own (paths, links, views) are made as null.
			all_content.RemoveAll(c => c == null);
			return all_content;
		}

		/// <summary>
		/// Like the document half of Prj4_AllContent, but it keeps only documents of type cad. It
		/// has no "cad.body" filter, no part content and no revision-level contents.
		/// </summary>
		public List<IContent> Prj4_AllCadsContent()
		{
			var all_content = new List<IContent>();
			// Both views are rebuilt for the current revision, although only MaxViewDC is read
			// below.
			memDB.MakeViewDocumentContent(currentProjectRev);
			memDB.MakeViewDocumentPartContent(currentProjectRev);
			ResultInfo ri = try_transaction_rollback(delegate (SQLiteConnection dbc)
			{
				var responces = dbc.Query<Responce>("SELECT (pr.number + pr.branch_type) AS response_number, pr.id AS project_revision_id, pr.number AS project_cevizion_number, pr.branch_folder AS branch_folder, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dc.id AS content_id, dc.location AS location, d.type AS doc_type, dc.type AS doc_content_type, dc.sub_type AS doc_sub_type,"
					+ " ru.number AS uuid_response_number, ru.id AS uuid_project_revision_id"
					+ " FROM DocumentContent dc, memDB.MaxViewDC md INNER JOIN MaxViewDocumentContentResponceUetails ru ON md.id = ru.id"
					+ " INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id WHERE (pr.number + pr.branch_type) <= (ru.number + ru.branch_type) AND dc.id = md.dc_id AND d.type = ?;", DocumentType.cad);
				int revizion_id = currentProjectRev.id;
				foreach (var res in responces)
				{
					int revizion_number = res.uuid_response_number;
					int revizion_id2 = res.uuid_project_revision_id;
					all_content.Add(createDocumentContent(res.content_id, res.doc_type, res.doc_content_type, res.doc_sub_type, res.location, revizion_id2));
				}
				return ResultInfo.Ok;
			});
			if (ri.res != Result.OK)
			{
				return null;
			}
			// Removes the nulls the factory gives for cad links, imports and paths.
			all_content.RemoveAll(c => c == null);
			return all_content;
		}

		/// <summary>
		/// Builds a revision-level content object from a stored db.Content row, with no branch
		/// folder.
		/// </summary>
		protected IContent createContent(db.Content dbContent)
		{
			return createContent(dbContent.id, dbContent.content_type, dbContent.location, dbContent.project_revision_id, null);
		}

		/// <summary>
		/// Wraps the location and ids in a Responce and picks a class by content type. Every viewer
		/// scene variant shares ViewerSceneContent. Settings, sky and watermark share ItemContent.
		/// </summary>
		protected IContent createContent(int content_id, ContentType content_type, byte[] location, int revizion_id, string branch_folder = null)
		{
			var dfs = new Responce
			{
				content_id = content_id,
				branch_folder = branch_folder,
				project_revision_id = revizion_id,
				location = location
			};
			// scene_desc and any type not listed return null, so those contents have no object.
			switch (content_type)
			{
				case ContentType.v_scene_definition:
				case ContentType.v_scene_items:
				case ContentType.v_scene_texs:
				case ContentType.v_scene_lights:
				case ContentType.v_scene_texs_dxt:
				case ContentType.v_scene_texs_pvrtc:
					return new ViewerSceneContent(this, dfs);
				case ContentType.v_scene_property:
					return new ViewerScenePropsContent(this, dfs);
				case ContentType.scene_desc:
					return null;
				case ContentType.e_settings:
				case ContentType.e_sky:
				case ContentType.e_watermark:
					return new ItemContent(this, dfs, null);
				case ContentType.thumb:
					return new Trumb(this, dfs);
			}
			return null;
		}

		/// <summary>
		/// Adapter that unpacks a stored DocumentContent row; the document type comes from the
		/// caller because the row does not carry it.
		/// </summary>
		protected IContent createDocumentContent(DocumentContent dbDocumentContent, DocumentType dbDocumentType)
		{
			return createDocumentContent(dbDocumentContent.id, dbDocumentType, dbDocumentContent.type, dbDocumentContent.sub_type, dbDocumentContent.location, dbDocumentContent.project_revision_id);
		}

		/// <summary>
		/// Maps a document type and content type pair to a content class. Track body gives
		/// TrackContent, sheet body gives SheetContent, and cad property, user_property or body
		/// gives CadContent. Every other pair, including every view document, returns null.
		/// Example: cad with link reaches the break and then returns null.
		/// </summary>
		protected IContent createDocumentContent(int document_content_id, DocumentType document_type, DocumentContentType document_content_type, DocumentContentSubType document_content_sub_type, byte[] location, int revizion_id)
		{
			var dfs = new Responce
			{
				content_id = document_content_id,
				branch_folder = null,
				project_revision_id = revizion_id,
				location = location
			};
			switch (document_type)
			{
				case DocumentType.track:
					switch (document_content_type)
					{
						case DocumentContentType.link:
						case DocumentContentType.import:
						case DocumentContentType.property:
						case DocumentContentType.user_property:
							break;
						case DocumentContentType.body:
							return new TrackContent(this, dfs);
						case DocumentContentType.path:
							break;
					}
					break;
				case DocumentType.sheet:
					switch (document_content_type)
					{
						case DocumentContentType.link:
						case DocumentContentType.import:
						case DocumentContentType.property:
						case DocumentContentType.user_property:
							break;
						case DocumentContentType.body:
							// The stored sub type's numeric value is reused directly as the sheet
							// body type.
							return new SheetContent(this, (Sheet.BodyTypeEnum)document_content_sub_type, dfs);
						case DocumentContentType.path:
							break;
					}
					break;
				case DocumentType.view:
					break;
				case DocumentType.cad:
					switch (document_content_type)
					{
						case DocumentContentType.link:
							break;
						case DocumentContentType.import:
							break;
						case DocumentContentType.property:
						case DocumentContentType.user_property:
						case DocumentContentType.body:
							return new CadContent(this, dfs);
						case DocumentContentType.path:
							break;
					}
					break;
			}
			return null;
		}

		/// <summary>
		/// Adapter that unpacks a stored DocumentPartContent row, with the part type supplied by
		/// the caller.
		/// </summary>
		protected IContent createDocumentPartContent(DocumentPartContent dbDocumentPartContent, DocumentPartType dbDocumentPartType)
		{
			return createDocumentPartContent(dbDocumentPartContent.id, dbDocumentPartType, dbDocumentPartContent.type, dbDocumentPartContent.sub_type, dbDocumentPartContent.location, dbDocumentPartContent.project_revision_id);
		}

		/// <summary>
		/// Same mapping for part content, with isPart set on the Responce. Only a sheet part's body
		/// content gives an object; view parts and all other combinations return null.
		/// </summary>
		protected IContent createDocumentPartContent(int document_part_content_id, DocumentPartType document_part_type, DocumentContentType document_content_type, DocumentContentSubType document_content_sub_type, byte[] location, int revizion_id)
		{
			var dfs = new Responce
			{
				content_id = document_part_content_id,
				branch_folder = null,
				project_revision_id = revizion_id,
				location = location,
				isPart = true
			};
			switch (document_part_type)
			{
				case DocumentPartType.sheet:
					switch (document_content_type)
					{
						case DocumentContentType.link:
						case DocumentContentType.import:
						case DocumentContentType.property:
							return null;
						case DocumentContentType.body:
							return new SheetContent(this, (Sheet.BodyTypeEnum)document_content_sub_type, dfs);
						default:
							return null;
					}
				case DocumentPartType.view:
					break;
			}
			return null;
		}

		/// <summary>
		/// Returns null when the revision has no row for this type or the row has no location.
		/// Otherwise it builds the object with the row's own revision id and branch folder.
		/// </summary>
		public IContent GetContent(ContentType content_type, ProjectRev projectRev = null)
		{
			var dfds = queryContent(content_type, projectRev);
			if (dfds == null || dfds.location == null) return null;
			return createContent(dfds.content_id, content_type, dfds.location, dfds.project_revision_id, dfds.branch_folder);
		}

		/// <summary>
		/// True only when the branch query finds a row that has a location; a row whose location is
		/// null counts as absent.
		/// </summary>
		public bool ExistBranchContent(ContentType content_type, ProjectRev projectRev)
		{
			var dfds = queryContentBranch(content_type, projectRev);
			if (dfds == null || dfds.location == null) return false;
			return true;
		}

		/// <summary>
		/// Removes a document from the current revision and returns false on the main revision or
		/// on failure. A document created in this revision with no parts other than views is
		/// deleted outright. Otherwise it is marked removed by a path content row with a null
		/// location. All of this runs under the connection lock in one committed transaction.
		/// </summary>
		protected bool removeDocument(int id, IDocument idoc)
		{
			if (CurrentProjectRevIsMain()) return false;
			lock (sqliteConnection)
			{
				// Cached views are dropped and change tracking is suspended while the edit runs.
				// The views are then rebuilt for the current revision, because
				// queryViewDocumentContent inside the transaction reads them.
				memDB.InvalidAll();
				memDB.IsIgnoreChanges = true;
				memDB.MakeViewDocumentContent(currentProjectRev);
				memDB.MakeViewDocumentPartContent(currentProjectRev);
				ResultInfo ri = try_transaction_commit(delegate (SQLiteConnection dbc)
				{
					var cur = currentProjectRev;
					// First() throws when no document has this id, which ends the transaction
					// delegate early.
					var doc = dbc.Table<db.Document>().Where(row => row.id == id).First();
					bool exist_other_documentParts = false;


					var other_parts = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.document_id == id);
					if (other_parts != null)
					{
						foreach (var part in other_parts)
						{
							// View parts are removed along with the document, each through
							// removeDocumentPart with its cached document if caching is on. If any
							// removal fails, the transaction returns SQLError.
							if (part.type == DocumentPartType.view)
							{
								IDocument o = null;
								if (isDocumentsCacheEnabled()) o = documentsCacheGet(part.external_uuid);
								if (removeDocumentPart(part.id, o) == false)
									return new ResultInfo(Result.SQLError, null, null);
							}
							else
							{
								// Any non-view part means the document cannot be deleted outright
								// and must take the marking path below.
								exist_other_documentParts = true;
							}
						}
					}


					// A hard delete happens only when the document was created in this very
					// revision and has no non-view parts. Older documents must stay visible to
					// earlier revisions.
					if (doc.created_project_revision_id == cur.id && exist_other_documentParts == false)
					{
						dbc.Delete<db.Document>(id);
						// Only content rows written in the current revision are deleted with the
						// document.
						var contents = dbc.Table<DocumentContent>().Where(row => row.document_id == id && row.project_revision_id == cur.id);
						if (contents != null)
						{
							foreach (var item in contents)
							{
								{
									dbc.Delete<DocumentContent>(item.id);
								}
							}
						}
					}
					else
					{
						// The path content visible to this revision is looked up. If there is
						// none, the document is left unmarked, although its cache entry is still
						// removed below.
						var content = queryViewDocumentContent(id, DocumentContentType.path, null);
						if (content != null)
						{
							// A path row from an earlier revision is never edited, because earlier
							// revisions still see it. A new null-location path row is inserted for
							// the current revision instead. A path row already in this revision
							// has its location cleared in place.
							if (content.project_revision_id != cur.id)
							{
								var thumb = new DocumentContent();
								thumb.uuid = Guid.NewGuid().ToString("N");
								thumb.type = DocumentContentType.path;
								thumb.document_id = id;
								thumb.location = null;
								thumb.project_revision_id = cur.id;
								{
									dbc.Insert(thumb);
								}
							}
							else
							{
								var documentContent = dbc.Table<DocumentContent>().Where(row => row.id == content.content_id).First();
								documentContent.location = null;
								dbc.Update(documentContent);
							}
							// Other contents written in this revision are dropped, leaving the
							// null path row as the document's only current-revision content.
							var content_others = dbc.Table<DocumentContent>().Where(row => row.document_id == id && row.project_revision_id == cur.id);
							if (content_others != null)
							{
								foreach (var item in content_others)
								{
									if (item.type != DocumentContentType.path)
										dbc.Delete<DocumentContent>(item.id);
								}
							}
						}
					}
					// The cache entry is removed in both the delete and the marking branches.
					documentsCacheRemove(doc.external_uuid, idoc, true);
					return ResultInfo.Ok;
				});
				// Tracking resumes, and the views are invalidated again because the commit changed
				// the tables they were built from.
				memDB.IsIgnoreChanges = false;
				memDB.InvalidAll();
				return ri.IsOk;
			}
		}
	}
}
