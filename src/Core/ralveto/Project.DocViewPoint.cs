/*
 * Records a viewpoint for the current CAD document. The constructor snapshots the existing view
 * parts and documents into lookup tables keyed by external uuid or id. Process then runs inside
 * one try_transaction_commit call: it reuses or inserts the document part, then inserts a path
 * content row and a serialized body content row, all tagged with the current project revision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using ralveto.db;
using vim;

namespace ralveto
{
	public partial class Project
	{
		private partial class CadViewpointsAdder
		{
			readonly Project prj;
			readonly int currentPrjRevisionId;
			readonly int currentCadDocumentId;

			readonly Dictionary<string, Responce> partsPathResponces;
			readonly Dictionary<int, Responce> partsBodyResponces;
			readonly Dictionary<string, Responce> pathResponces;
			readonly Dictionary<int, Responce> bodyResponces;

			/// <summary>
			/// Builds a dictionary from items, where a later item with the same key overwrites the
			/// earlier one. If two responses share an external uuid, only the second is kept.
			/// </summary>
			static Dictionary<TKey, TValue> ConvertToDictionary<TKey, TValue>(IEnumerable<TValue> items, Func<TValue, TKey> keyFunc)
			{
				var dictionary = new Dictionary<TKey, TValue>();

				foreach (var item in items)
				{
					var key = keyFunc(item);
					dictionary[key] = item;
				}

				return dictionary;
			}


			/// <summary>
			/// The revision and document ids are read once here, so every Process call on this
			/// instance writes against the revision and document that were current at construction.
			/// </summary>
			public CadViewpointsAdder(Project prj)
			{
				this.prj = prj;
				currentPrjRevisionId = prj.currentProjectRev.id;
				currentCadDocumentId = prj.data.CurrentDocumentId;

				partsPathResponces = ConvertToDictionary(
					prj.queryDocumentParts(DocumentPartType.view, DocumentContentType.path), item => item.part_external_uuid);

				partsBodyResponces = ConvertToDictionary(
					prj.queryDocumentParts(DocumentPartType.view, DocumentContentType.body), item => item.part_id);

				pathResponces = ConvertToDictionary(
					prj.queryDocuments(DocumentType.view, DocumentContentType.path), item => item.external_uuid);

				bodyResponces = ConvertToDictionary(
					prj.queryDocuments(DocumentType.view, DocumentContentType.body), item => item.id);
			}


			/// <summary>
			/// A null view, an empty guid or an empty path returns UnexpectedError from the
			/// transaction body before anything is inserted.
			/// </summary>
			public void Process(List<string> path, SViewPoint view)
			{
				prj.try_transaction_commit(dbc =>
				{
					var ret = new ResultInfo(Result.UnexpectedError);

					if (view == null || string.IsNullOrEmpty(view.guid))
						return ret;


					if (path == null || path.Count == 0)
						return ret;


					int document_part_id;


					// work with path

					{

						Responce pathResponce;
						partsPathResponces.TryGetValue(view.guid, out pathResponce);

						// A part is reused only when a cached path response exists for this guid
						// and its id equals the current document id. Otherwise a new part row is
						// inserted and its id is read back from the inserted object.
						if (pathResponce != null && pathResponce.id == currentCadDocumentId)
						{
							document_part_id = pathResponce.part_id;
						}
						else
						{
							var documentPart = new ralveto.db.DocumentPart()
							{
								uuid = Guid.NewGuid().ToString("N"),
								external_uuid = view.guid,
								type = DocumentPartType.view,
								document_id = currentCadDocumentId,
								created_project_revision_id = currentPrjRevisionId
							};
							dbc.Insert(documentPart);
							document_part_id = documentPart.id;
						}


						// get possibly new display name from A3DA
						var data = GetViewpointData(view.guid);
						if (data != null)
						{
							string lastPart = data.Path[data.Path.Count - 1];
							bool bDisplayNameChanged = lastPart != data.Name;
							// The viewpoint name is replaced only when the last path element
							// differs from the name returned for the guid. This must happen before
							// the body is serialized below, so that the body row carries the new
							// name.
							if (bDisplayNameChanged)
							{
								view.name = data.Name;
							}
						}


						var pathResponce2 = new DocumentPartContent()
						{
							uuid = Guid.NewGuid().ToString("N"),
							document_part_id = document_part_id,
							project_revision_id = currentPrjRevisionId,
							type = DocumentContentType.path,
							location = vim.PathLocation.SerializeToBytes(new vim.PathLocation()
												{
													items = path
												})
						};
						dbc.Insert(pathResponce2);

					} // work with path


					// work with sViewPoint

					{
						var viewResponce = new DocumentPartContent()
						{
							uuid = Guid.NewGuid().ToString("N"),
							document_part_id = document_part_id,
							project_revision_id = currentPrjRevisionId,
							type = DocumentContentType.body,
							location = vim.SViewPoint.SerializeToBytes(view)
						};
						dbc.Insert(viewResponce);
					}

					return ResultInfo.Ok;
				});
			}
		}
	}
}
