/*
 * Exports Revit sheets and views into the project model: it gathers viewpoints from the host and
 * its linked documents, keeps the selected sheets that can be printed and have unique names,
 * groups them by source document, and prints each group as PNG images or as DWFX or DWF files.
 * Just before each sheet prints, a beforePrint callback fills its SSheet record with descriptions,
 * viewports, view ranges and cross-reference lines. When sheets come from documents other than the
 * active one, the active document is swapped for a template .rvt, each sheet document is opened in
 * turn through reloadShadowDoc, and the original is reopened at the end. MT_GetListOfPlans2D does
 * the whole job in one pass. GetListOfPlans2D keeps its progress in an ExportStateFile so a run
 * can resume in batches. Both write into the shared viewpoints and sheets lists and the
 * sheetCategoryName and existing_sheets fields.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Text;

using amazon.lib;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;

using vim;

namespace Evvirel
{
	/// <summary>
	/// Produces the viewpoint and sheet lists that the base exporter works with, plus the PNG,
	/// DWFX, DWF and PDF files in ImageOptionsFilePath that each SSheet.TempFilePath points to.
	/// </summary>
	class PlansExporter : ralveto.PlansExporter
	{
		/// <summary>
		/// Used by addView to turn one face of a section box into a plane: basis is the direction
		/// of the face and magnitude is the signed extent of the box along it.
		/// </summary>
		internal delegate void ProcessSectionBoxPlaneDelegate(XYZ basis, double magnitude);

		/// <summary>
		/// Set at the start of MT_GetListOfPlans2D: PDF when DWF-to-PDF conversion is on, otherwise
		/// DWFX. MT_exportDWFX uses it as the extension of each sheet's TempFilePath.
		/// </summary>
		string exportedVectorDocumentExtension;
		public const string DwfxExtension = ".dwfx";
		public const string DwfExtension = ".dwf";
		public const string PdfExtension = ".pdf";

		/// <summary>
		/// Holds a placeholder until an export runs. Each export then replaces it with the family
		/// name of the sheet ViewFamilyType, and SheetCategoryName returns it for building image
		/// file names.
		/// </summary>
		string sheetCategoryName = "Sheet";
		/// <summary>
		/// Distance trimmed from each end of a section line. It is applied after the 1/scale
		/// mapping, so it is in sheet units.
		/// </summary>
		const double sectCorrection = 0.06932419423556431;
		/// <summary>
		/// Sideways shift, in sheet units, that pushes each level bubble line outward: plus for the
		/// top bubble and minus for the bottom bubble.
		/// </summary>
		const double levelCorrection = 0.125;

		/// <summary>
		/// Supplies title block extents for sheets exported as vectors. Image sheets get no
		/// extents.
		/// </summary>
		readonly TitleBlocks titleBlocks = new TitleBlocks();
		/// <summary>
		/// Shared by both vector export paths. Views are not merged into one file, object data is
		/// left out and crop boxes are shown. The DWF path passes the same object as its
		/// DWFExportOptions base.
		/// </summary>
		readonly DWFXExportOptions _dwfxExportOptions = new DWFXExportOptions() { MergedViews = false, ExportObjectData = false, CropBoxVisible = true };

		/// <summary>
		/// When true, a background thread pumps Windows Forms events once a second and updateGui
		/// does nothing. It starts false, so updateGui pumps events inline instead.
		/// </summary>
		bool threadedUpdateGui = false;

		/// <summary>
		/// Revit UniqueIds of sheets that kept their old id for compatibility in FillSheetData. A
		/// second sheet that hits an id already in this set gets the combined id instead.
		/// GetListOfPlans2D loads the set from the state file and saves it back when it finishes.
		/// </summary>
		HashSet<String> existing_sheets = new HashSet<String>();
		/// <summary>
		/// Maps a document id to its scene bind number, as given to the constructor. A missing id
		/// gives 0 through TryGetValue.
		/// </summary>
		Dictionary<string, ulong> doc2bind;

		/// <summary>
		/// Runs the whole export in one pass. It gathers viewpoints, filters the selected sheets,
		/// orders the documents with the active one first, and for each document prints its image
		/// sheets and then its vector sheets, opening documents other than the active one as shadow
		/// documents. The result is NotSince when no sheets are requested or none can be printed,
		/// and Canceled on cancel. Otherwise it is Ok, because errors inside the main try are only
		/// logged. warningMessage lists any sheets skipped for a name collision.
		/// </summary>
		public ResultInfo MT_GetListOfPlans2D(ExportParams export_params, List<ViewSheet> selectedSheets, Document docum, ProgressBar progress, out string warningMessage)
		{
			Dictionary<string, List<Guid>> linked_model_guids = new Dictionary<string, List<Guid>>();
			Log.Write("Multi-thread sheet's export started");

			// Decides which extension MT_exportDWFX writes into TempFilePath for this run.
			exportedVectorDocumentExtension = export_params.export_dwf_to_pdf ? PdfExtension : DwfxExtension;

			// Both output lists are rebuilt from empty on every run, so a rerun does not append to
			// the previous result.
			viewpoints.viewpoints = new List<SViewPoint>();
			sheets.sheets = new List<SSheet>();
			warningMessage = "";

			// Path used in the finally block to reopen the user's document. If the lookup table
			// built by A360SearchingLocalCopyForProject has an entry for it, the mapped local path
			// is used instead.
			string activeDocPath = Utils.UIApp.ActiveUIDocument.Document.PathName;
			Utils.m_linkPathToAbsolutePath = (Utils.m_linkPathToAbsolutePath == null) ? new Dictionary<string, string>() : Utils.m_linkPathToAbsolutePath;
			Utils.A360SearchingLocalCopyForProject();

			if (Utils.m_linkPathToAbsolutePath.ContainsKey(Utils.UIApp.ActiveUIDocument.Document.PathName))
			{
				Utils.m_linkPathToAbsolutePath.TryGetValue(Utils.UIApp.ActiveUIDocument.Document.PathName, out activeDocPath);
			}
			// Per linked document path, the workset ids to open. reloadShadowDoc lets a non-empty
			// entry replace m_wsUUIDs for that document.
			Dictionary<string, HashSet<Guid>> ws_linked_for_open = SheetUtils.GetWorksetsForLinkedDocuments();

			Document activeDoc = Utils.UIApp.ActiveUIDocument.Document;
			Document template_doc = null;
			// Starts true in this method. It is cleared below only when every sheet belongs to the
			// active document, and then no document is swapped or closed.
			bool use_template = true;

			// UniqueIds of the worksets open in the active document, so that shadow documents open
			// the same worksets.
			HashSet<Guid> m_wsUUIDs = new HashSet<Guid>();
			foreach (Workset ws in new FilteredWorksetCollector(Utils.UIApp.ActiveUIDocument.Document))
			{
				if (ws.IsOpen)
				{
					m_wsUUIDs.Add(ws.UniqueId);
				}
			}
			ResultInfo result = ResultInfo.Ok;
			// Sets the ignorePrintingSettingsChangedForShadedViewsMessage flag around the whole
			// export, with true and false given as the two values for the scope.
			using (new Utils.ScopedLifetime<bool>(x => MarkersApp.Instance.ignorePrintingSettingsChangedForShadedViewsMessage = x, true, false))
			{
				ResultInfo resultCanceled = new ResultInfo(Result.Canceled);
				// Root progress node. It forwards value and message to the progress bar, appending
				// " : " and ExMessage when ExMessage is set, and returns false once the user
				// cancels, which makes SetValue on any child return false.
				ralveto.Utils.ProgressHelper pcFrame = new ralveto.Utils.ProgressHelper(
					(ralveto.Utils.ProgressHelper arg) =>
					{
						progress.Step(arg.Value, arg.Message + (String.IsNullOrEmpty(arg.ExMessage) ? "" : " : " + arg.ExMessage));
						return !progress.isCanceled;
					},
					"",
					progress.Current,
					1.0f);

				// Only the part of the bar not yet used is shared out. For example, with Current
				// at 0.3 and both views and sheets requested, viewpoints get 0.05 and sheets 0.95
				// of the remaining 0.7.
				float pgRest = 1.0f - progress.Current;
				ralveto.Utils.ProgressHelper pcMain = pcFrame.Child(pgRest, "views_and_sheets");

				// sync progress indicator
				float progressQuotaViewpoint = export_params.views_within_model ? 0.05f : 0;
				float progressQuotaSheets = export_params.sheets ? 1 - progressQuotaViewpoint : 0;

				// First throws when the document has no sheet family type. This happens outside
				// the inner try, so the exception leaves the method.
				ViewFamilyType vft = new FilteredElementCollector(docum).OfClass(typeof(ViewFamilyType)).
									Select(elem => new { elem, type = elem as ViewFamilyType }).
									Where(a => a.type.ViewFamily == ViewFamily.Sheet).Select(a => a.type).First();
				sheetCategoryName = vft.FamilyName;

				if (export_params.views_within_model)
				{
					ralveto.Utils.ProgressHelper phGetViews = pcMain.Child(progressQuotaViewpoint, "Gathering viewpoints...");
					using (var sw = new ralveto.Utils.LogStopwatch("Gathering viewpoints", () => phGetViews.SetValue(1, null), false, false))
					{
						// Visits the host and each linked document with its transform. Returning
						// false from the callback stops the walk on cancel. setHomeVP is true only
						// for the host, so the home viewpoint can only come from the host's active
						// 3D view.
						Utils.traverseLinkDocs(docum, Transform.Identity, (Document d, Transform tr) =>
						{
							var setHomeVP = d == docum;

							using (new ralveto.Utils.LogStopwatch("gathering views for doc : " + System.IO.Path.GetFileName(d.PathName), null, false, false))
							{
								addViews<ImageView>(d, viewpoints, progress, ref setHomeVP);
								if (!progress.isCanceled) addViews<ViewSection>(d, viewpoints, progress, ref setHomeVP);
								if (!progress.isCanceled) addViews<View3D>(d, viewpoints, progress, ref setHomeVP);

								if (progress.isCanceled) return false;
							}
							// Linked documents placed with a non-identity transform are recorded
							// so that the viewer can place their sheets.
							if (tr != null && !tr.IsIdentity)
							{
								if (sheets.documents == null) sheets.documents = new List<SheetDocument>();
								sheets.documents.Add(new SheetDocument { id = Utils.GetDocId(d), transform = fromTransform(tr) });
							}

							return true;
						});
					}
				}
				else
				{
					// Without full view gathering, only the default 3D view is added, as the
					// candidate home viewpoint.
					View3D view3d = Utils.Get3DView(docum);
					bool setHomeVP = true;
					addView(view3d, docum, viewpoints, ref setHomeVP);
				}

				// Viewpoints are already gathered at this point, so a views-only export still
				// fills viewpoints before returning NotSince.
				if (!export_params.sheets || selectedSheets == null || selectedSheets.Count == 0)
				{
					return new ResultInfo(Result.NotSince);
				}
				// The thread loops forever. The finally block aborts it.
				Thread uiUpdater = threadedUpdateGui ? new Thread(() => { while (true) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(1000); } }) : null;
				if (uiUpdater != null)
					uiUpdater.Start();

				try
				{
					ralveto.Utils.ProgressHelper pcExportSheets = pcMain.Child(progressQuotaSheets, "Sheets");

					// Sheet progress is split into 10% for gathering sheet info and 90% for
					// exporting images.
					float pgCollectInfo = 0.1f;
					float pgExportImages = 0.9f;

					// Step returns true when the user has canceled, so a true result ends the
					// export.
					if (progress.Step(-1, "Gathering sheets info...")) return resultCanceled;
					updateGui();

					List<SheetInfo> sheet_views = new List<SheetInfo>();
					List<ViewSheet> duplicated = new List<ViewSheet>();
					Dictionary<string, ViewSheet> unique = new Dictionary<string, ViewSheet>();
					ralveto.Utils.ProgressHelper phGetInfo = pcExportSheets.Child(pgCollectInfo, "Gathering sheets info...");
					using (var sw = new ralveto.Utils.LogStopwatch("Gathering sheets info", () => phGetInfo.SetValue(1, null), false, false))
					{
						int counter = 0;
						foreach (ViewSheet ws in selectedSheets)
						{
							if (progress.isCanceled) return resultCanceled;
							counter++;
							phGetInfo.ExMessage = string.Format("{0} of {1}", counter, selectedSheets.Count);

							// Sheets that cannot be printed are logged and dropped. Uniqueness
							// uses getSheetName, for example "docA - A101 - Ground Floor". The
							// first sheet with a key wins, and later ones go to duplicated for the
							// warning text.
							if (ws.CanBePrinted)
							{
								string uniqueName = getSheetName(ws);
								if (!unique.ContainsKey(uniqueName))
								{
									unique.Add(uniqueName, ws);
									vim.SSheet newSheet = null;
									// The SSheet starts null. beforePrint fills it just before the
									// sheet prints.
									sheet_views.Add(new SheetInfo(ws.Document) { id = ws.Id, FilePath = ws.Document.PathName, sheet = newSheet });
								}
								else
								{
									ViewSheet duplicatedSheet;
									unique.TryGetValue(uniqueName, out duplicatedSheet);
									Log.Write(String.Format("'{0}' from '{1}' already exist at '{2}'", uniqueName, Path.GetFileNameWithoutExtension(ws.Document.PathName), (duplicatedSheet == null) ? "Unknown" : Path.GetFileNameWithoutExtension(duplicatedSheet.Document.PathName)));
									duplicated.Add(ws);
								}
							}
							else
							{
								Log.Write("sheet '{1}::{0}' can't be printed", ws.Name, Path.GetFileNameWithoutExtension(ws.Document.PathName));
							}
							// SetValue returns false on cancel. For example, the 3rd of 4 sheets
							// sets 0.75 of the info slice.
							if (!phGetInfo.SetValue(1.0f * counter / selectedSheets.Count, phGetInfo)) return resultCanceled;
						}
					}

					if (progress.isCanceled) return resultCanceled;
					if (sheet_views.Count == 0) return new ResultInfo(Result.NotSince);

					// Runs once, before any file is written.
					PrepareSheetsFolders();

					if (progress.Step(-1, "Exporting sheets images...")) return resultCanceled;
					updateGui();

					View previewView = docum.ActiveView;

					updateGui();
					int sheets_found_MT = sheet_views.Count;

					ralveto.Utils.ProgressHelper phDoSheets = pcExportSheets.Child(pgExportImages, "Exporting sheets");
					using (var swExport = new ralveto.Utils.LogStopwatch("exporting docs images", () => phDoSheets.SetValue(1, null), false, false))
					{
						// Starts either the DWF converter with the preview maker or the sheets
						// preview maker for the image folder, with the expected sheet count. It is
						// disposed when this block ends.
						using (var exportParamsState = export_params.export_dwf_to_pdf ? ExportedFilesScanner.StartDwfConverterAndPreviewMaker(ImageOptionsFilePath, phDoSheets, sheets_found_MT) : ExportedFilesScanner.StartSheetsPreviewMaker(ImageOptionsFilePath, phDoSheets, sheets_found_MT))
						{
							exportParamsState.AsyncStart();
							Log.Write("exporting path : '{0}'", ImageOptionsFilePath);
							// order by document
							Dictionary<string, List<SheetInfo>> grouped = new Dictionary<string, List<SheetInfo>>();
							foreach (SheetInfo si in sheet_views)
							{
								List<SheetInfo> values;
								if (grouped.TryGetValue(si.DocPathName, out values))
								{
									values.Add(si);
								}
								else
								{
									values = new List<SheetInfo> { si };
									grouped.Add(si.DocPathName, values);
								}
							}
							// Template document that stays active while the real sheet documents
							// are opened and closed.
							string resource_rvt_file_path = getRevitTemplateFilePath();
							Document tl_doc = Utils.UIApp.ActiveUIDocument.Document;
							if (grouped.Count == 0)
							{
								return new ResultInfo(Result.NotSince);
							}

							// collect docs to list with active doc first
							List<KeyValuePair<string, List<SheetInfo>>> orderedDocs = new List<KeyValuePair<string, List<SheetInfo>>>();
							List<SheetInfo> tmp;
							if (grouped.TryGetValue(Utils.UIApp.ActiveUIDocument.Document.PathName, out tmp))
							{
								orderedDocs.Add(new KeyValuePair<string, List<SheetInfo>>(Utils.UIApp.ActiveUIDocument.Document.PathName, tmp));
								grouped.Remove(Utils.UIApp.ActiveUIDocument.Document.PathName);
							}
							foreach (KeyValuePair<string, List<SheetInfo>> kp in grouped)
							{
								orderedDocs.Add(kp);
							}
							// One group from the active document means nothing needs swapping, so
							// the template is not used.
							if (orderedDocs.Count == 1)
							{
								if (orderedDocs[0].Key == Utils.UIApp.ActiveUIDocument.Document.PathName)
								{
									use_template = false;
								}
							}
							// Set to false here and back to true in the outer finally.
							Utils.LinksOperation(false);

							foreach (KeyValuePair<string, List<SheetInfo>> kp in orderedDocs)
							{
								// Other documents need the template active first. The active
								// document is then relinquished and closed without saving, which
								// needs a different active document, and the sheet document is
								// opened. If the open fails, the group is skipped.
								if (use_template && Utils.UIApp.ActiveUIDocument.Document.PathName != kp.Key)
								{
									try
									{
										if (resource_rvt_file_path != Utils.UIApp.ActiveUIDocument.Document.PathName && Utils.UIApp.ActiveUIDocument.Document.IsValidObject)
										{
											Document doc_to_close = Utils.UIApp.ActiveUIDocument.Document;
											Utils.UIApp.OpenAndActivateDocument(resource_rvt_file_path);
											Utils.RelinquishDocument(doc_to_close);

											doc_to_close.Close(false);
										}
									}
									catch (Exception) { }

									// On success activeDoc refers to the newly opened shadow
									// document.
									if (!reloadShadowDoc(linked_model_guids, kp.Key, m_wsUUIDs, ref activeDoc, false, ws_linked_for_open))
									{
										continue;
									}
								}

								// For the first group this is still the user's own document when
								// it owns sheets.
								string doc_id = Utils.GetDocId(activeDoc);
								using (var sw = new ralveto.Utils.LogStopwatch(string.Format("doc : '{0}'", doc_id), null, false, false))
								{
									try
									{
										// split by unity type
										List<SheetInfo> vectorSheets = new List<SheetInfo>();
										List<SheetInfo> imageSheets = new List<SheetInfo>();
										foreach (SheetInfo view in kp.Value)
										{
											// Whether a sheet goes out as vectors or as a PNG is
											// decided per sheet id and document path.
											if (export_params.IsVectorSheet(view.id.IntegerValue, kp.Key))
											{
												vectorSheets.Add(view);
											}
											else
											{
												imageSheets.Add(view);
											}
										}
										// Fills the SSheet once, the first time its sheet is about
										// to print. A null result leaves the sheet out of
										// sheets.sheets, and the export functions then skip it.
										// This version always returns false, so printing goes on.
										// The bool argument tells FillSheetData to skip title
										// block extents for image sheets.
										Func<SheetInfo, ViewSheet, bool, bool> beforePrint = (view, viewSheet, sheetExportedAsImage) =>
										{
											if (view.sheet == null)
											{
												using (new ralveto.Utils.LogStopwatch("FillSheetData", null, true, true))
												{
													view.sheet = FillSheetData(viewSheet, export_params, sheetExportedAsImage);
													if (view.sheet != null)
													{
														sheets.sheets.Add(view.sheet);
													}
													else
													{
														Log.Write("FillSheetData returns null");
														Log.Warning(String.Format("sheet {0} not exported (FillSheetData)", view.Name));
													}
												}
											}
											updateGui();
											return false;
										};

										// for document get png
										MT_exportPNG(imageSheets, activeDoc, phDoSheets, beforePrint);
										// for document get dwfx
										MT_exportDWFX(vectorSheets, _dwfxExportOptions, activeDoc, beforePrint, export_params.export_dwf_to_pdf);

										// A cancel ends the method here. The finally below still
										// closes the shadow document first.
										if (progress.isCanceled) return resultCanceled;
									}
									catch (System.Exception ex)
									{
										// A failure in one document is recorded on its stopwatch,
										// and the loop moves on to the next document.
										sw.ExtInfo = ex.ToString();
										sw.ExceptionWasThrown = true;
									}
									finally
									{
										// Each shadow document is closed without saving as soon as
										// its sheets are printed. The template is activated first
										// because the active document cannot be closed.
										if (use_template && activeDoc != null && activeDoc.IsValidObject)
										{
											Log.Write("OnClose shadow document: {0}", activeDoc.PathName);
											Utils.UIApp.OpenAndActivateDocument(resource_rvt_file_path);
											Utils.RelinquishDocument(activeDoc);
											activeDoc.Close(false);
										}
									}

								}

							}
							swExport.ExtInfo = sheets_found_MT + " sheets exported";
						}

					}

					if (duplicated.Count > 0)
					{
						// Builds a multi-line warning with one line per skipped sheet, naming the
						// document whose sheet of the same name was kept. Sheets that are no
						// longer valid are left out.
						StringBuilder w = new StringBuilder("Some sheets skipped due name collision.");
						w.AppendLine("");
						w.AppendLine("Sheet(s):");
						foreach (ViewSheet ws in duplicated)
						{
							if (ws.IsValidObject)
							{
								ViewSheet duplicatedSheet;
								unique.TryGetValue(getSheetName(ws), out duplicatedSheet);
								w.AppendFormat("'{0}' from '{1}' already exist at '{2}'\n", getSheetName(ws), Path.GetFileNameWithoutExtension(ws.Document.PathName), (duplicatedSheet == null) ? "Unknown" : Path.GetFileNameWithoutExtension(duplicatedSheet.Document.PathName));
							}
						}
						warningMessage = w.ToString();
					}
				}
				catch (Exception ex)
				{
					Log.WriteError("GetListOfPlans2D", ex);
				}
				finally
				{
					try
					{
						// Closes the last shadow document and reopens the user's original
						// document, activated. The template is closed only if that reopen reports
						// success, so Revit is never left without an open document.
						if (use_template)
						{
							if (activeDoc != null && activeDoc.IsValidObject)
							{
								Utils.RelinquishDocument(activeDoc);
								activeDoc.Close(false);
							}

							template_doc = Utils.UIApp.ActiveUIDocument.Document;
							if (reloadShadowDoc(linked_model_guids, activeDocPath, m_wsUUIDs, ref activeDoc, true))
							{
								try
								{
									template_doc.Close(false);
								}
								catch (System.Exception ex)
								{
									Log.WriteError("template_doc.Close", ex);
								}
							}
						}
						// Cleared here in case reloadShadowDoc left it set.
						RevitToEvvirel.Instance.doQuitOpeningWorksetsDialog = false;
						Utils.LinksOperation(true);
					}
					catch (Exception ex)
					{
						Log.WriteError("sheets worksets", ex);
					}
					if (uiUpdater != null)
						uiUpdater.Abort();
				}
			}
			// result is never reassigned after Ok, so only the early returns give Canceled or
			// NotSince.
			return result;
		}

		// < sync with MT
		bool MT_exportDWFX(List<SheetInfo> views_for_export, DWFXExportOptions dwfxOpt, Document doc_for_export, Func<SheetInfo, ViewSheet, bool, bool> beforePrint, bool export_dwf_to_pdf)
		{
			using (Transaction tx = new Transaction(doc_for_export, "Print dwfx"))
			{
				string rnd_string = Guid.NewGuid().ToString("n");

				try
				{
					tx.Start();
					ViewSet vs = new ViewSet();

					if (doc_for_export == null || !doc_for_export.IsValidObject) doc_for_export = views_for_export.ElementAt(0).doc;

					// The path's hash code as text becomes the base name of the output file, so
					// different documents write to different names.
					string projName = doc_for_export.PathName.GetHashCode().ToString();

					foreach (SheetInfo view in views_for_export)
					{
						ViewSheet vSht = doc_for_export.GetElement(view.id) as ViewSheet;
						if (vSht != null)
						{
							if (beforePrint != null)
							{
								beforePrint(view, vSht, false);
							}

							if (view.sheet != null)  // добавляем в сет только если нужно трансформировать)
							{
								vs.Insert(vSht);

								string fileName = ImageExportOptions.GetFileName(doc_for_export, view.id).Replace(" ", String.Empty);
								// With one sheet the file is <folder>\<projName><ext>. With
								// several, the sheet's export name has its spaces removed and is
								// appended, for example <folder>\12345A101-Plan.dwfx.
								view.sheet.TempFilePath = (views_for_export.Count == 1) ? ralveto.Utils.ChangeExtension(System.IO.Path.Combine(ImageOptionsFilePath, projName), exportedVectorDocumentExtension) : ralveto.Utils.ChangeExtension(System.IO.Path.Combine(ImageOptionsFilePath, projName + fileName), exportedVectorDocumentExtension);
							}
						}
					}

					if (vs != null && !vs.IsEmpty)
					{
						using (var expWatch = new ralveto.Utils.LogStopwatch(Path.GetFileName(doc_for_export.PathName), null, false, false))
							if (!(export_dwf_to_pdf ? DoExportAsDWF(doc_for_export, ImageOptionsFilePath, projName, vs, dwfxOpt) : DoExportAsDWFX(doc_for_export, ImageOptionsFilePath, projName, vs, dwfxOpt)))
							{
								Log.Write("WARNING sheets from document '{0}' not exported", Path.GetFileName(doc_for_export.PathName));
								return false;
							}
					}
					return true;

				}
				catch (Exception ex)
				{
					Log.Write("Sheets from document {0} not exported :  [{1}]", Path.GetFileName(doc_for_export.PathName), ex.ToString());
				}
				finally
				{
					// Waits three seconds after printing, then rolls back.
					System.Threading.Thread.Sleep(3000);
					tx.RollBack();
				}
				return true;
			}

		}

		/// <summary>
		/// Exports each image sheet as its own PNG: beforePrint fills the SSheet, the image is
		/// written at 150 DPI and 64% zoom, and the file is then given a random name and a
		/// thumbnail. Progress advances by counter/total. It returns false only when the progress
		/// node reports cancel.
		/// </summary>
		bool MT_exportPNG(List<SheetInfo> views_for_export, Document doc_for_export, ralveto.Utils.ProgressHelper progress, Func<SheetInfo, ViewSheet, bool, bool> beforePrint)
		{
			float counter = 0.0f;
			foreach (SheetInfo view in views_for_export)
			{
				counter += 1.0f;
				try
				{
					// If the passed document has been closed, each sheet falls back to the
					// document it was gathered from.
					if (doc_for_export == null || !doc_for_export.IsValidObject) doc_for_export = view.doc;
					ViewSheet vSht = doc_for_export.GetElement(view.id) as ViewSheet;
					if (vSht != null)
					{
						if (beforePrint != null) beforePrint(view, vSht, true);
						SSheet svs = view.sheet;

						ImageExportOptions IEO = new ImageExportOptions();
						IEO.HLRandWFViewsFileType = ImageFileType.PNG;
						IEO.ImageResolution = ImageResolution.DPI_150;
						IEO.ExportRange = ExportRange.SetOfViews;
						IEO.ShouldCreateWebSite = false;
						IEO.ZoomType = ZoomFitType.Zoom;
						IEO.Zoom = 64;
						// The trailing separator makes Revit treat the path as a folder.
						IEO.FilePath = base.ImageOptionsFilePath + "\\";

						try
						{
							IEO.SetViewsAndSheets(new List<ElementId> { view.id });

							try
							{
								using (new ralveto.Utils.LogStopwatch(svs != null ? vimexp.SViewPoints.getSheetImageFileName(svs, this.SheetCategoryName, ".png") : Guid.NewGuid().ToString(), null, false, false))

									doc_for_export.ExportImage(IEO);
							}
							catch (InternalException ex)
							{
								// On an InternalException the sheet's record is removed from the
								// sheet list.
								Log.Write("Sheet not exported : {0} [{1}]", view.id.IntegerValue, ex.Message);
								int findId = sheets.sheets.FindIndex(sh => sh.id == view.id.IntegerValue);
								sheets.sheets.RemoveAt(findId);
							}

							progress.ExMessage = string.Format("{0} of {1}", counter, views_for_export.Count);
							if (!progress.SetValue(1.0f * counter / views_for_export.Count, progress)) return false;
							updateGui();
						}
						finally
						{
							if (IEO != null)
							{
								IEO.Dispose();
							}
						}
					}
					else
					{
						continue;
					}
				}
				catch (Exception ex)
				{
					Log.Write("WARNING sheet '{0}' not exported [{1}]", view.id, ex.Message);
				}

				// Sheets whose SSheet could not be filled get no file handling.
				if (view.sheet == null) continue;
				view.makeThumbFromPng = true;
				// Revit names the image after the view. The file is moved to a random name so that
				// each sheet image has its own name, and TempFilePath is set to that name before
				// the move.
				string sheetPath = ralveto.Utils.ChangeExtension(System.IO.Path.Combine(ImageOptionsFilePath, Autodesk.Revit.DB.ImageExportOptions.GetFileName(doc_for_export, view.id)), vim.SSheet.IMAGE_EXT);
				string newPath = Path.Combine(ImageOptionsFilePath, Guid.NewGuid().ToString("n") + SSheet.IMAGE_EXT);
				view.sheet.TempFilePath = newPath;
				ralveto.Utils.TryMove(sheetPath, newPath, ImageOptionsFilePath);

				// The thumbnail is made from the file at the new TempFilePath.
				MakePNGPreview(view);

			}
			return true;
		}

		#region < external API impl >

		/// <summary>
		/// doc2bind is kept as given and read later by FillSheetData and addView.
		/// </summary>
		public PlansExporter(vimexp.Project prj, Dictionary<string, ulong> doc2bind)
			: base(prj)
		{
			this.doc2bind = doc2bind;
		}

		/// <summary>
		/// The sheet family name found during the last export, or the placeholder before any
		/// export.
		/// </summary>
		public override string SheetCategoryName
		{
			get
			{
				return this.sheetCategoryName;
			}
		}

		public override string SheetExt { get; protected set; }
		#endregion

		/// <summary>
		/// Image sheets carry their extents in the image itself, so they get null.
		/// </summary>
		BoundingBox2 GetSheetDocumentExtents(ViewSheet vs, bool sheetExportedAsImage)
		{
			if (sheetExportedAsImage) return null;
			return titleBlocks.GetTitleBlockExtents(vs);
		}

		/// <summary>
		/// Starts from the view's crop box transform. For a rotated viewport it is multiplied by a
		/// 90-degree turn about Z around the outline center, scaled by view.Scale. For example,
		/// outline (0,0) to (2,1) at scale 100 turns around (100, 50, 0). Clockwise uses +π/2, any
		/// other rotation −π/2.
		/// </summary>
		Transform RotateSheetTransform(ViewportRotation rot, View view)
		{
			Transform ret = view.CropBox.Transform;
			if (rot == ViewportRotation.None) return ret;
			//create rotation about z axis aligned with center of view
			BoundingBoxUV v = view.Outline;

			UV center = (v.Max + v.Min) * view.Scale / 2;
			XYZ pt = new XYZ(center.U, center.V, 0);
			double angle = (rot == ViewportRotation.Clockwise) ? (Math.PI / 2) : -(Math.PI / 2);
			Transform rotation = Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, pt);

			return ret.Multiply(rotation);
		}

		/// <summary>
		/// Fills one SViewPort: phase data, far clipping for sections, the plan view range relative
		/// to the cut plane, the crop box in viewer coordinates, the viewport's box outline and
		/// detail number, and links drawn as 2D lines in sheet space for reference markers and
		/// level bubbles. On any exception it logs and returns false, and svp may then be only
		/// partly filled.
		/// </summary>
		bool fillViewport(View view, Viewport viewport, SViewPort svp)
		{
			try
			{
				// Elevation of the view's level. For plans the cut offset is added below, and the
				// result becomes the crop box origin's y.
				double? level = null;
				if (view.GenLevel != null) level = view.GenLevel.ProjectElevation;

				svp.ActivePhaseName = Phases.GetCurrentPhaseName(view);
				svp.ActivePhaseFilter = (int)Phases.GetPhaseFilterView(view);

				if (view is ViewSection)
				{
					ViewSection viewSection = view as ViewSection;

					// Section views keep their crop box state, with the far-clip offset taken from
					// the crop box's minimum Z.
					svp.farClipping = new FarClipping
					{
						Enabled = viewSection.CropBox.Enabled,
						Offset = viewSection.CropBox.Min.Z,
					};
				}

				ViewPlan vw = view as ViewPlan;

				if (vw != null)
				{


					PlanViewRange vrange = vw.GetViewRange();
					if (vrange != null)
					{

						// Top and bottom offsets are stored relative to the cut plane. For
						// example, cut 4, top 7 and bottom 0 give top CutOffset 3 and bottom −4.
						var savedOffset = vrange.GetOffset(PlanViewPlane.CutPlane);
						if (level == null) level = vrange.GetOffset(PlanViewPlane.CutPlane);
						else level += vrange.GetOffset(PlanViewPlane.CutPlane);

						svp.viewRange = new ViewRange();
						svp.viewRange.LevelTop = new LevelData
						{
							CutOffset = vrange.GetOffset(PlanViewPlane.TopClipPlane) - savedOffset,
						};
						svp.viewRange.LevelBottom = new LevelData
						{
							CutOffset = vrange.GetOffset(PlanViewPlane.BottomClipPlane) - savedOffset,
						};
						svp.viewRange.LevelCut = new CutLevelData
						{
							Name = vw.Name,
							Id = vw.Id.IntegerValue.ToString(),
						};

						ElementId id_top = vrange.GetLevelId(PlanViewPlane.TopClipPlane);
						// A positive id is a real level. The special ids Unlimited, LevelAbove and
						// Current are told apart only by IntegerValue. With an explicit top level
						// at elevation 10 and cut offset 4, CutOffset grows by 10 − 4.
						if (id_top.IntegerValue > 0)
						{
							svp.viewRange.LevelTop.isUnlimited = false;
							svp.viewRange.LevelTop.Id = id_top.IntegerValue.ToString();
							Level lvlExact_1 = vw.Document.GetElement(id_top) as Autodesk.Revit.DB.Level;
							if (lvlExact_1 != null)
							{
								svp.viewRange.LevelTop.Name = lvlExact_1.Name;
								svp.viewRange.LevelTop.CutOffset += (lvlExact_1.ProjectElevation - savedOffset);
							}
							else
							{
								svp.viewRange.LevelTop.Name = String.Empty;
							}
						}
						else
						{
							Level lvlAbove;
							Level lvlBelow;
							// Finds the current level and its neighbors. Only the level that
							// matches the special id is used.
							Level lvlCurrent = Utils.GetLevelTopAndBottom(savedOffset, vw.Document, out lvlAbove, out lvlBelow);

							if (id_top.IntegerValue == PlanViewRange.Unlimited.IntegerValue)
							{
								svp.viewRange.LevelTop.Id = "-1";
								svp.viewRange.LevelTop.isUnlimited = true;
							}
							else if (id_top.IntegerValue == PlanViewRange.LevelAbove.IntegerValue && lvlAbove != null)
							{
								svp.viewRange.LevelTop.Name = lvlAbove.Name;
								svp.viewRange.LevelTop.CutOffset += (lvlAbove.ProjectElevation - savedOffset);
							}
							else if (id_top.IntegerValue == PlanViewRange.Current.IntegerValue && lvlCurrent != null)
							{
								svp.viewRange.LevelTop.Name = lvlCurrent.Name;
							}
						}

						// The bottom plane follows the same pattern as the top. The subtraction
						// below equals adding elevation minus the cut offset, and the special case
						// is LevelBelow instead of LevelAbove.
						ElementId id_bottom = vrange.GetLevelId(PlanViewPlane.BottomClipPlane);
						if (id_bottom.IntegerValue > 0)
						{
							svp.viewRange.LevelBottom.isUnlimited = false;
							svp.viewRange.LevelBottom.Id = id_bottom.IntegerValue.ToString();
							Level lvlExact_2 = vw.Document.GetElement(id_bottom) as Autodesk.Revit.DB.Level;
							if (lvlExact_2 != null)
							{
								svp.viewRange.LevelBottom.Name = lvlExact_2.Name;
								svp.viewRange.LevelBottom.CutOffset -= (savedOffset - lvlExact_2.ProjectElevation);
							}
						}
						else
						{
							Level lvlAbove;
							Level lvlBelow;
							Level lvlCurrent = Utils.GetLevelTopAndBottom(savedOffset, vw.Document, out lvlAbove, out lvlBelow);

							if (id_bottom.IntegerValue == PlanViewRange.Unlimited.IntegerValue)
							{
								svp.viewRange.LevelBottom.isUnlimited = true;
								svp.viewRange.LevelBottom.Id = "-1";
							}
							else if (id_bottom.IntegerValue == PlanViewRange.Current.IntegerValue && lvlCurrent != null)
							{
								svp.viewRange.LevelBottom.Name = lvlCurrent.Name;
							}
							else if (id_bottom.IntegerValue == PlanViewRange.LevelBelow.IntegerValue && lvlBelow != null)
							{
								svp.viewRange.LevelBottom.Name = lvlBelow.Name;
								svp.viewRange.LevelBottom.CutOffset += (lvlBelow.ProjectElevation - savedOffset);
							}
						}

						// The cut level gets id "-1" when the cut plane is not tied to a real
						// level.
						ElementId id_cut = vrange.GetLevelId(PlanViewPlane.CutPlane);
						if (id_cut.IntegerValue > 0)
						{
							svp.viewRange.LevelCut.Id = id_cut.IntegerValue.ToString();
							Level lvlExact = vw.Document.GetElement(id_cut) as Autodesk.Revit.DB.Level;
							if (lvlExact != null)
							{
								svp.viewRange.LevelCut.Name = lvlExact.Name;
							}
						}
						else{
							svp.viewRange.LevelCut.Id = "-1";
						}
					}
					else
					{
						svp.viewRange = null;
					}
				}

				// The view outline is in the view's own UV plane. U goes to x and V to z of the
				// crop box.
				vim.Vector3d min = new vim.Vector3d { x = view.Outline.Min.U, z = view.Outline.Min.V };
				vim.Vector3d max = new vim.Vector3d { x = view.Outline.Max.U, z = view.Outline.Max.V };

				// The crop transform in viewer coordinates, with its origin height replaced by the
				// level computed above when there is one.
				vim.Transform_d tr = Utils.ToViewerCS(RotateSheetTransform(viewport.Rotation, view));

				if (level != null) tr.Orig.y = level.Value;

				vim.Vector3d center = (min + max) / 2;

				Transform tr2;
				// When the outline center lies far from the origin (squared length above 1000, for
				// example center (40, 0, 20) gives 2000), the box is re-centered at zero and the
				// origin is moved by the scaled center, so that the box and tr2 share the shifted
				// frame.
				if (center.LenghtSq() > 1000) //trick for views with zerro extents width. 1000*1000 = 1 km
				{

					min -= center;
					max -= center;
					center *= view.Scale;
					tr.Orig -= tr.TransformVector(center);
					center = vim.Vector3d.ConvertToNavis(center);
					tr2 = new Transform(RotateSheetTransform(viewport.Rotation, view));
					tr2.Origin -= view.CropBox.Transform.OfVector(new XYZ(center.x, center.y, center.z));
					tr2 = tr2.Inverse;
				}
				else
				{
					tr2 = view.CropBox.Transform.Inverse;
				}
				svp.cropBox = new vim.BoundingBoxXYZ
				{
					minPt = min,
					maxPt = max,
					transform = tr,
				};

				// A zero scale falls back to 100 for the stored scale and for the sheet mapping
				// below.
				int scale = (view.Scale != 0) ? view.Scale : 100;
				svp.cropBoxScale = scale;
				// The viewport box is taken in sheet coordinates without the axis swap that
				// toSVector3 would apply.
				svp.boxMin = toSVector3(viewport.GetBoxOutline().MinimumPoint, false);
				svp.boxMax = toSVector3(viewport.GetBoxOutline().MaximumPoint, false);
				svp.Id = viewport.UniqueId;

				Parameter detailNumberParam = viewport.get_Parameter(BuiltInParameter.DETAIL_NUMBER);

				if (detailNumberParam != null)
				{
					svp.detailNumber = detailNumberParam.AsString();
				}

				// Maps model points into sheet units. For example, at scale 100 a point 500 units
				// from the crop origin lands 5 units away on the sheet.
				Transform tr2Cs = tr2.ScaleBasisAndOrigin(1.0 / scale);

				svp.links = new System.Collections.Generic.List<vim.SheetLink>();

				// Both collectors use the view id, so they only return elements visible in this
				// view.
				var elRefView = new FilteredElementCollector(view.Document, view.Id)
								.OfCategory(BuiltInCategory.OST_ReferenceViewer);
				var elevationMarkerCollector = new FilteredElementCollector(view.Document, view.Id).
					OfClass(typeof(ElevationMarker));
				foreach (Element de in elRefView)
				{
					var elDef = view.Document.GetElement(de.GetTypeId());
					Autodesk.Revit.DB.BoundingBoxXYZ bb = de.get_BoundingBox(view);

					// VSIZE_REFERENCE holds the referenced view. A REFERENCE_VIEWER_ELEVATION
					// value of 1 sets isYellow, which chooses between the computed lines and the
					// crop-shape geometry in each branch below.
					Parameter v1BasePoint = null;
					v1BasePoint = de.get_Parameter(BuiltInParameter.VSIZE_REFERENCE);
					var marker = de.get_Parameter(BuiltInParameter.REFERENCE_VIEWER_ELEVATION);
					var isYellow = marker != null && marker.AsInteger() == 1;

					if (bb != null && v1BasePoint != null)
					{
						List<Line2> lines = new List<Line2>();
						View refView = null;
						var refViewId = v1BasePoint.AsElementId();
						// References back to this same view make no link.
						if (refViewId != view.Id)
						{
							refView = view.Document.GetElement(refViewId) as View;
							if (refView != null)
							{
								Parameter sheetNumberParam = de.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER);
								Parameter detailNumberParam2 = de.get_Parameter(BuiltInParameter.VIEWER_DETAIL_NUMBER);

								var sheetNum = (sheetNumberParam != null) ? sheetNumberParam.AsString() : null;
								var detailNum = (detailNumberParam2 != null) ? detailNumberParam2.AsString() : null;
								// A link is made only when both numbers exist and are not the
								// placeholders "---" and "-".
								if (sheetNum != null && sheetNum != @"---" && detailNum != null && detailNum != "-")
								{
									var crop = refView.CropBox;

									// The referenced view direction as seen on the sheet. A Z near
									// zero means the view looks sideways, so it is an elevation or
									// a section. Otherwise it is a callout.
									var v1_BlockCoords = tr2Cs.OfVector(refView.ViewDirection);
									vim.SheetLink.SymbolType symbType;

									if (Math.Abs(v1_BlockCoords.Z) < 0.01)
									{
										// Finds an elevation marker in this view that hosts the
										// referenced view in any of its slots. With no such marker
										// the reference counts as a section.
										var mark = elevationMarkerCollector.
											FirstOrDefault(em =>
											{
												for (int i = 0; i < ((ElevationMarker)em).MaximumViewCount; i++)
												{
													if (((ElevationMarker)em).GetViewId(i) == refViewId)
														return true;
												}
												return false;
											}
											);
										if (mark != null)
										{
											symbType = vim.SheetLink.SymbolType.Elevation;
											// The line starts at the center of the reference's
											// bounding box and runs along the mapped view
											// direction.
											var viewBBCenter = bb.Max.Add(bb.Min) * 0.5;
											if (!isYellow)
											{
												var p0Trasformed = tr2Cs.OfPoint(viewBBCenter);
												var p1Transformed = p0Trasformed + v1_BlockCoords;

												lines.Add(new Line2
												{
													end0 = new Vector2 { x = (float)p0Trasformed.X, y = (float)p0Trasformed.Y },
													end1 = new Vector2 { x = (float)p1Transformed.X, y = (float)p1Transformed.Y },
												});
											}
											else
											{
												var p0Trasformed = tr2Cs.OfPoint(viewBBCenter);
												var markBB = mark.get_BoundingBox(view);
												var genSymTransformdPoint = tr2Cs.OfPoint(markBB.Max.Add(markBB.Min) * 0.5);

												// A vertical segment at the reference's x, running
												// to the height of the marker's center.
												lines.Add(new Line2
												{
													end0 = new Vector2 { x = (float)p0Trasformed.X, y = (float)p0Trasformed.Y },
													end1 = new Vector2 { x = (float)p0Trasformed.X, y = (float)genSymTransformdPoint.Y },
												});
											}
										}
										else
										{
											symbType = vim.SheetLink.SymbolType.Section;
											if (!isYellow)
											{
												var _min = bb.Min;
												var _max = bb.Max;

												XYZ viewCenter = refView.Origin;
												XYZ v1_viewRight = refView.RightDirection;
												XYZ v1_viewSection = refView.ViewDirection;

												// When exactly one of the right direction's X and Y
												// is negative, the box's Y bounds are swapped so
												// that the min-to-max diagonal follows the section
												// line. For example, right (−1, 0, 0) swaps them,
												// while (−1, −1, 0) does not.
												if (v1_viewRight.X < 0.0 ^ v1_viewRight.Y < 0.0)
												{
													double x = _min.Y;
													_min = new XYZ(_min.X, _max.Y, _min.Z);
													_max = new XYZ(_max.X, x, _max.Z);
												}

												// Projects both corners onto the plane through the
												// view origin along the view direction: min moves
												// forward by d·(origin − min) and max moves back by
												// d·(max − origin), so both ends lie on the cut.
												XYZ currentPoint = _min.Add(v1_viewSection.Multiply(v1_viewSection.DotProduct(viewCenter.Subtract(_min))));
												XYZ otherPoint = _max.Subtract(v1_viewSection.Multiply(v1_viewSection.DotProduct(_max.Subtract(viewCenter))));

												_min = tr2Cs.OfPoint(currentPoint);
												_max = tr2Cs.OfPoint(otherPoint);

												// Both ends are pulled inward by sectCorrection
												// along the line.
												XYZ normalizedUp = _max.Subtract(_min).Normalize();
												_min = _min.Add(normalizedUp.Multiply(sectCorrection));
												_max = _max.Subtract(normalizedUp.Multiply(sectCorrection));

												// Keeps the line's direction consistent with the
												// view direction. For example, with the line along
												// (1,0,0) and the view direction along (0,1,0), the
												// cross product's Z is 1 and min-to-max is kept.
												// Otherwise the ends are swapped.
												if (Math.Abs(normalizedUp.CrossProduct(v1_BlockCoords).Z - 1) < 0.01)
												{
													lines.Add(new Line2
													{
														end0 = new Vector2 { x = (float)_min.X, y = (float)_min.Y },
														end1 = new Vector2 { x = (float)_max.X, y = (float)_max.Y },
													});
												}
												else
												{
													lines.Add(new Line2
													{
														end0 = new Vector2 { x = (float)_max.X, y = (float)_max.Y },
														end1 = new Vector2 { x = (float)_min.X, y = (float)_min.Y },
													});
												}
											}
											else
											{

												// Uses the reference's own crop shape. Segments of
												// zero length in plan are dropped, as is a segment
												// that only retraces the previous one in reverse.
												var mrefloopcollection = View.GetCropRegionShapeManagerForReferenceCallout(view.Document, de.Id);
												var loops = mrefloopcollection.GetCropShape();

												foreach (CurveLoop tmpLoop in loops)
												{
													foreach (Curve tmpCrv in tmpLoop)
													{
														XYZ p0 = tmpCrv.GetEndPoint(0);
														XYZ p1 = tmpCrv.GetEndPoint(1);

														if (Math.Abs(p0.X - p1.X) < vim.Constants.SameEps && Math.Abs(p0.Y - p1.Y) < vim.Constants.SameEps) continue;

														var pointf = tr2Cs.OfPoint(p0);
														var pointS = tr2Cs.OfPoint(p1);

														if (lines.Count > 0)
														{
															Line2 l2 = lines.Last();
															if (Math.Abs(l2.end0.x - pointS.X) < vim.Constants.SameEps && Math.Abs(l2.end0.y - pointS.Y) < vim.Constants.SameEps &&
																Math.Abs(l2.end1.x - pointf.X) < vim.Constants.SameEps && Math.Abs(l2.end1.y - pointf.Y) < vim.Constants.SameEps)
																continue;
														}

														lines.Add(new Line2
														{
															end0 = new Vector2 { x = (float)pointf.X, y = (float)pointf.Y },
															end1 = new Vector2 { x = (float)pointS.X, y = (float)pointS.Y },
														});
													}
												}

											}
										}
									}
									else
									{
										symbType = vim.SheetLink.SymbolType.Callout;
										if (!isYellow)
										{
											// A non-yellow callout becomes the closed outline of
											// the referenced crop rectangle at z = 0, mapped from
											// crop coordinates to the sheet. That gives four
											// segments in order: min-x/min-y, max-x/min-y,
											// max/max, min-x/max-y.
											var v1_crossTr = tr2Cs.Multiply(crop.Transform);
											var cmin = v1_crossTr.OfPoint(new XYZ(crop.Min.X, crop.Min.Y, 0));
											var cmax = v1_crossTr.OfPoint(new XYZ(crop.Max.X, crop.Min.Y, 0));
											var cm = v1_crossTr.OfPoint(new XYZ(crop.Max.X, crop.Max.Y, 0));
											var cM = v1_crossTr.OfPoint(new XYZ(crop.Min.X, crop.Max.Y, 0));
											lines.Add(new Line2
											{
												end0 = new Vector2 { x = (float)cmin.X, y = (float)cmin.Y },
												end1 = new Vector2 { x = (float)cmax.X, y = (float)cmax.Y },
											});
											lines.Add(new Line2
											{
												end0 = new Vector2 { x = (float)cmax.X, y = (float)cmax.Y },
												end1 = new Vector2 { x = (float)cm.X, y = (float)cm.Y },
											});
											lines.Add(new Line2
											{
												end0 = new Vector2 { x = (float)cm.X, y = (float)cm.Y },
												end1 = new Vector2 { x = (float)cM.X, y = (float)cM.Y },
											});
											lines.Add(new Line2
											{
												end0 = new Vector2 { x = (float)cM.X, y = (float)cM.Y },
												end1 = new Vector2 { x = (float)cmin.X, y = (float)cmin.Y },
											});

										}
										else
										{
											// Every curve of the crop shape is kept here, with no
											// filtering.
											var mrefloopcollection = View.GetCropRegionShapeManagerForReferenceCallout(view.Document, de.Id);
											var loops = mrefloopcollection.GetCropShape();

											foreach (CurveLoop tmpLoop in loops)
											{
												foreach (Curve tmpCrv in tmpLoop)
												{
													var pointf = tr2Cs.OfPoint(tmpCrv.GetEndPoint(0));
													var pointS = tr2Cs.OfPoint(tmpCrv.GetEndPoint(1));
														lines.Add(new Line2
														{
															end0 = new Vector2 { x = (float)pointf.X, y = (float)pointf.Y },
															end1 = new Vector2 { x = (float)pointS.X, y = (float)pointS.Y },
														});
												}
											}
										}


									}

									// Both parameters were checked as non-null above, so AsString
									// is safe to call here again.
									svp.links.Add(new vim.SheetLink
									{
										sheetNumber = sheetNumberParam.AsString(),
										detailNumber = detailNumberParam2.AsString(),
										lines = lines,
										symbol = symbType,
									});
								}
							}
						}
					}
				}

				// Adds a link for each visible level with a bubble shown. Each link points at the
				// first non-dependent floor plan of that level and draws one short vertical line
				// per shown bubble.
				var elLevel = new FilteredElementCollector(view.Document, view.Id).OfCategory(BuiltInCategory.OST_Levels);

				foreach (Element item in elLevel)
				{
					Level level2 = item as Level;

					bool showTopBubble = false;
					bool showBotBubble = false;
					try
					{
						// Any error while reading bubble visibility is logged and treated as no
						// bubble.
						if (level2.CanBeVisibleInView(view))
						{
							showTopBubble = level2.IsBubbleVisibleInView(DatumEnds.End1, view);
							showBotBubble = level2.IsBubbleVisibleInView(DatumEnds.End0, view);
						}
					}
					catch (Exception ex)
					{
						Log.Write("Exception at View {0} on get level bubble visibility : '{1}'", view.Name, ex.ToString());
					}

					if (showTopBubble || showBotBubble)
					{
						// GetPrimaryViewId returning InvalidElementId picks views that are not
						// dependent views. Only floor plans generated on this level qualify.
						var v1_planView = new FilteredElementCollector(view.Document).OfClass(typeof(ViewPlan))
							.OfType<ViewPlan>()
							.Select(viewplan => new { viewplan })
							.Where(a => a.viewplan.GetPrimaryViewId() == ElementId.InvalidElementId && a.viewplan.GenLevel != null && a.viewplan.GenLevel.Id == level2.Id
							&& a.viewplan.ViewType == ViewType.FloorPlan).Select(a => a.viewplan).FirstOrDefault();

						if (v1_planView != null)
						{
							var symbolNumberParam = v1_planView.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER);
							var symbolDetailNumberParam = v1_planView.get_Parameter(BuiltInParameter.VIEWER_DETAIL_NUMBER);

							var lvlBB = level2.get_BoundingBox(view);
							var v1v2_RightDirecntion = view.RightDirection;
							//get center level bubbles points
							var headCorrectionPTmin = new XYZ((v1v2_RightDirecntion.X < 0) ? lvlBB.Max.X : lvlBB.Min.X,
																	(v1v2_RightDirecntion.Y < 0) ? lvlBB.Max.Y : lvlBB.Min.Y,
																	level2.ProjectElevation);
							var headCorrectionPTmax = new XYZ((v1v2_RightDirecntion.X < 0) ? lvlBB.Min.X : lvlBB.Max.X,
																	(v1v2_RightDirecntion.Y < 0) ? lvlBB.Min.Y : lvlBB.Max.Y,
																	level2.ProjectElevation);

							var links = new List<vim.Line2>();
							if (showTopBubble)
							{
								var t_headCptMax = tr2Cs.OfPoint(headCorrectionPTmax);

								// The top bubble line moves outward by levelCorrection and rises
								// one sheet unit from the mapped point.
								var t_headCptMax2 = new vim.Vector2
								{
									x = (float)(t_headCptMax.X + levelCorrection),
									y = (float)t_headCptMax.Y
								};
								links.Add(new vim.Line2
								{
									end0 = t_headCptMax2,
									end1 = new vim.Vector2
									{
										x = t_headCptMax2.x,
										y = t_headCptMax2.y + 1
									}
								});
							}
							if (showBotBubble)
							{
								var t_headCptMin = tr2Cs.OfPoint(headCorrectionPTmin);

								// The bottom bubble line moves the other way by levelCorrection,
								// also one unit tall.
								var t_headCptMin2 = new vim.Vector2
								{
									x = (float)(t_headCptMin.X - levelCorrection),
									y = (float)t_headCptMin.Y
								};
								links.Add(new vim.Line2
								{
									end0 = t_headCptMin2,
									end1 = new vim.Vector2
									{
										x = t_headCptMin2.x,
										y = t_headCptMin2.y + 1,
									}
								});
							}

							// Missing sheet or detail parameters are stored as empty strings, not
							// null.
							svp.links.Add(new vim.SheetLink
							{
								sheetNumber = symbolNumberParam != null ? symbolNumberParam.AsString() : string.Empty,
								detailNumber = symbolDetailNumberParam != null ? symbolDetailNumberParam.AsString() : string.Empty,
								lines = links,
								symbol = vim.SheetLink.SymbolType.LevelBubble,
							});
						}
					}
				}

				return true;
			}
			catch (System.Exception ex)
			{
				Log.Write("Error on View {0} at fillViewport : '{1}'", view.Name, ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Returns null for an identity transform. Otherwise the transform is converted to viewer
		/// coordinates.
		/// </summary>
		static Transform_d fromTransform(Transform m)
		{
			if (m == Transform.Identity) return null;
			return Utils.ToViewerCS(m);
		}

		/// <summary>
		/// The key that decides name collisions, built as document id, sheet number and sheet name,
		/// for example "docA - A101 - Ground Floor".
		/// </summary>
		static string getSheetName(ViewSheet sheet)
		{
			return Utils.GetDocId(sheet.Document) + " - " + sheet.SheetNumber + " - " + sheet.Name;
		}

		/// <summary>
		/// Pumps pending Windows Forms messages only when no background pump thread is meant to
		/// run.
		/// </summary>
		void updateGui()
		{
			if (!threadedUpdateGui)
				System.Windows.Forms.Application.DoEvents();
		}
		/// <summary>
		/// Builds the SSheet for one sheet: descriptions from text parameters, revision data and
		/// discipline, a guid chosen by the overwrite rules, the outline and title block extents,
		/// and one SViewPort per suitable placed view. It also marks the document's scene as having
		/// sheets and grows the scene's box by the views' crop boxes. It returns null if it fails
		/// before the record is built, and a partly filled record if it fails afterwards.
		/// </summary>
		SSheet FillSheetData(ViewSheet vsheet, ExportParams export_params, bool sheetExportedAsImage)
		{
			SSheet result = null;

			try
			{
				Document doc = vsheet.Document;
				ICollection<ElementId> vports = vsheet.GetAllViewports();

				// titles and displays docid+titles
				Dictionary<string, string> displays = new Dictionary<string, string>();

				StringBuilder sb1 = new StringBuilder();
				StringBuilder sb2 = new StringBuilder();
				// Only text parameters with non-blank values count. The key is the group text plus
				// GROUP_DELIMETER plus the parameter name, or just the name when there is no group
				// text. A name already used as a plain key is skipped.
				foreach (Parameter p2 in vsheet.Parameters)
				{
					if (p2 != null && p2.HasValue && p2.Definition.ParameterType == ParameterType.Text)
					{
						if (string.IsNullOrWhiteSpace(p2.AsString())) continue;

						Utils.GetParamerterValue(p2, doc, sb2);

						if (sb2.Length == 0) continue;

						if (displays.ContainsKey(p2.Definition.Name)) continue;

						Utils.GetParamerterGroup(p2, sb1);
						if (sb1.Length == 0)
						{
							displays.Add(p2.Definition.Name, sb2.ToString());
						}
						else if (!displays.ContainsKey(sb1 + ralveto.Utils.GROUP_DELIMETER + p2.Definition.Name))
						{
							displays.Add(sb1 + ralveto.Utils.GROUP_DELIMETER + p2.Definition.Name, sb2.ToString());
						}
					}
				}

				string docId = Utils.GetDocId(doc);
				string docSceneId = Utils.GetDocSceneId(docId);

				// Sheets of documents without a scene binding get 0.
				UInt64 sceneBind = 0;
				doc2bind.TryGetValue(docId, out sceneBind);


				Log.Write("before outline");
				BoundingBoxUV outline = vsheet.Outline;

				Log.Write("after outline");
				string guid = vsheet.UniqueId;

				if (!export_params.overwrite_sheets_with_same_name)
				{

					// The combined id is the lookup key. A found sheet whose UUID matches neither
					// the combined id nor the Revit UniqueId leaves guid as the UniqueId.
					string sheetUidEx = Utils.GetSheetUuidEx(vsheet);
					ralveto.Project.Sheet s = project.GetSheet(sheetUidEx, null);
					if (s != null)
					{
						if (s.UUID == sheetUidEx)
						{
							//this sheet is exist and combined-style uid too
							guid = sheetUidEx;
							Log.Write("sheet uid : '{0}' (combined exist)", guid);
						}
						else if (s.UUID == guid)
						{
							//this sheet is exist, has uid from revit
							//probably this sheet exist from previous exports with old-style uids
							if (existing_sheets.Contains(guid))
							{
								//this sheet has same name with other sheet, update old sheet no-sense
								guid = sheetUidEx;
								Log.Write("sheet uid : '{0}' (one old already exist, use combined)", guid);
							}
							else
							{
								existing_sheets.Add(guid);
								Log.Write("sheet uid : '{0}' (use old for compatibility)", guid);
							}
						}
					}
					else
					{
						//this sheet isn't exist, use combined uid
						guid = sheetUidEx;
						Log.Write("sheet uid : '{0}' (new_combined)", guid);
					}
				}

				// The bool decides between null, for image sheets, and real title block extents.
				BoundingBox2 titleBlockExtents = GetSheetDocumentExtents(vsheet, sheetExportedAsImage);
				result = new SSheet(null, 0)
				{
					name = vsheet.Name,
					number = vsheet.SheetNumber,
					id = vsheet.Id.IntegerValue,
					sendToViewer = true,
					guid = guid,
					desc = new ObjectDescripData { descriptions = new List<EntryStringString>(displays.Count) },
					viewPorts = new List<SViewPort>(vports.Count),
					outline = new BoundingBox2
					{
						minPt = new Vector2d
						{
							x = outline.Min.U,
							y = outline.Min.V
						},
						maxPt = new Vector2d
						{
							x = outline.Max.U,
							y = outline.Max.V
						}
					}, // use 			vsheet.Outline instead vsheet.get_BoundingBox(vsheet);
					owningSourceId = docId,

					existBind = true,
					sceneBind = sceneBind,
					titleBlocksExtents = titleBlockExtents,
				};
				Log.Write("exiting FillSheetData try");


				// The revision number comes from GetRevisionNumberOnSheet, then from the cloud
				// number, and is left out when both fail. Date and sequence are added whenever a
				// current revision exists. Revision entries come before the parameter entries, and
				// discipline comes last.
				ElementId curRevId = vsheet.GetCurrentRevision();
				if (curRevId != ElementId.InvalidElementId)
				{
					Autodesk.Revit.DB.Revision rev = doc.GetElement(curRevId) as Autodesk.Revit.DB.Revision;
					if (rev != null)
					{
						string revNum = String.Empty;
						try
						{
							revNum = vsheet.GetRevisionNumberOnSheet(curRevId);
						}
						catch (Exception)
						{
							try
							{
								revNum = vsheet.GetRevisionCloudNumberOnSheet(curRevId);
							}
							catch (Exception)
							{

							}
						}

						if (!String.IsNullOrEmpty(revNum)) result.desc.descriptions.Add(new EntryStringString { key = "Revision Number", value = revNum });
						result.desc.descriptions.Add(new EntryStringString { key = "Revision Date", value = rev.RevisionDate });
						result.desc.descriptions.Add(new EntryStringString { key = "Revision Sequence Number", value = rev.SequenceNumber.ToString() });
					}
				}

				foreach (KeyValuePair<string, string> kp in displays)
				{
					result.desc.descriptions.Add(new EntryStringString { key = kp.Key, value = kp.Value });
				}

				// get discipline
				if (vsheet.HasViewDiscipline())
				{
					result.desc.descriptions.Add(new EntryStringString { key = "Discipline", value = vsheet.Discipline.ToString() });
				}

				// A null scene leaves scene flags and bounds untouched.
				vimexp.Project.Scene scene = project.FindScene(docSceneId);

				if (scene != null) scene.node.hasSheets = true;


				#region < viewports capture >
				ICollection<ElementId> elemIdSet = vsheet.GetAllPlacedViews();

				foreach (ElementId placedViewId in elemIdSet)
				{
					View placedView = doc.GetElement(placedViewId) as View;
					// Only views accepted for 3D overlay that also have a matching viewport on
					// this sheet become SViewPorts.
					if (Utils.IsViewSuitableFor3DOverlay(placedView))
					{
						Viewport vport = getCompatibleViewport(doc, placedView, vports);

						if (vport == null)
						{
							// a placed view may have no matching viewport on the sheet
							Log.Write("null viewport for sheet '{0}', view {1}", vsheet.Name, placedView.Name);
							continue;
						}

						SViewPort svp = new SViewPort();
						svp.viewGuid = placedView.UniqueId;
						svp.rotation = (SViewPort.ViewportRotation)vport.Rotation;
						// svp is added to the list whatever fillViewport returns.
						fillViewport(placedView, vport, svp);

						result.viewPorts.Add(svp);

						// Crop box corners are converted as (x, z, −y). For example, (1, 2, 3)
						// becomes (1, 3, −2). The box is created on first use.
						if (placedView.CropBoxActive)
						{
							var transform = placedView.CropBox.Transform;
							var pt1 = transform.OfPoint(placedView.CropBox.Min);
							var pt2 = transform.OfPoint(placedView.CropBox.Max);
							if (scene != null)
							{
								if(scene.node.aabb == null)
									scene.node.aabb = new vim.BoundingBoxXYZ();

								scene.node.aabb.AddPoint(new vim.Vector3d(pt1.X,pt1.Z,-pt1.Y));
								scene.node.aabb.AddPoint(new vim.Vector3d(pt2.X, pt2.Z, -pt2.Y));
							}
						}
					}
				}
				#endregion

			}
			catch (Exception ex)
			{
				Log.WriteError("FillSheetData", ex);
			}
			return result;
		}

		/// <summary>
		/// Returns null for views not fit for issue binding. The predicate stores each candidate in
		/// viewport, so when FirstOrDefault stops at a match, viewport holds that match.
		/// </summary>
		internal static Viewport getCompatibleViewport(Document doc, View view, ICollection<ElementId> sheetViewports)
		{
			if (!Utils.IsViewSuitableForIssueBinding(view)) return null;

			Viewport viewport = null;
			sheetViewports.FirstOrDefault(vpId =>
				(viewport = doc.GetElement(vpId) as Viewport) != null && viewport.ViewId == view.Id);

			return viewport;
		}

		/// <summary>
		/// Keeps one copy of the template in the temp folder and copies it from the install
		/// location only when it is missing. The path is returned even if the copy failed, and the
		/// failure is logged.
		/// </summary>
		public static string getRevitTemplateFilePath()
		{
			string rvt_file_name = "2018.rvt";
			string rvt_template_path = String.Empty;
			try
			{

				rvt_template_path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), rvt_file_name);
				if (File.Exists(rvt_template_path))
				{
					return rvt_template_path;
				}

				File.Copy(System.IO.Path.Combine(Utils.GetLighterLocation(), @"Bin\templates\rvt\" + rvt_file_name), rvt_template_path);
			}
			catch (System.Exception ex)
			{
				Log.WriteError("Copy of template file", ex);
			}
			return rvt_template_path;
		}
		//=======================
		private List<SheetInfo> addList(List<SheetInfo> lst, ref int c, int start_sheet_indx, int last_sheet_indx, ref bool hasMoreData)
		{
			c = lst.Count;
			if (start_sheet_indx < lst.Count)
			{
				if (last_sheet_indx > 0 && start_sheet_indx + lst.Count > last_sheet_indx)
				{
					c = last_sheet_indx - start_sheet_indx;
					hasMoreData = true;
				}

				return lst.GetRange(start_sheet_indx, c);


			}
			else
			{
				return null;
			}
		}
		/// <summary>
		/// Sorts sheets with the active document first and then splits the window from start to
		/// last into runs of the same document, each keyed by document name. For example,
		/// [A,A,B,B,B] with start 1 and last 4 gives A:[1] and B:[2,3], with hasMoreData true
		/// because 4 is less than 5.
		/// </summary>
		private List<KeyValuePair<string, List<SheetInfo>>> getDocSheets(List<SheetInfo> viewsid, string activeDocPath, Document activeDoc, Int32 start_sheet_indx, Int32 last_sheet_indx, out bool hasMoreData)
		{

			List<KeyValuePair<string, List<SheetInfo>>> docSheetsList = new List<KeyValuePair<string, List<SheetInfo>>>();

			// Sheets of the same document compare equal, and the active document sorts before any
			// other. Other pairs fall back to SheetInfo.Compare.
			viewsid.Sort(delegate(SheetInfo a, SheetInfo b) {
				if (a.doc.Equals(b.doc)) return 0;
				if (a.doc.Equals(activeDoc)) return -1;
				if (b.doc.Equals(activeDoc)) return 1;

				return SheetInfo.Compare(a, b);
			});


			int count;
			// The end is clamped to the list length. There is more data when the window stops
			// before the end.
			if (last_sheet_indx > 0)
			{
				count = last_sheet_indx - start_sheet_indx;
				if (last_sheet_indx > viewsid.Count)
				{
					last_sheet_indx = viewsid.Count;
				}
				hasMoreData = last_sheet_indx < viewsid.Count;
			}
			else
			{
				last_sheet_indx = viewsid.Count;
				count = viewsid.Count;
				hasMoreData = false;
			}


			Document ck = null;
			int cnt = 0;
			int docSheetsList_cnt = start_sheet_indx;

			// Each time the document changes, the run collected so far is added, starting at
			// docSheetsList_cnt with cnt items. The last run is added after the loop.
			for ( int i = start_sheet_indx; i < last_sheet_indx; i++ )
			{
				SheetInfo vi = viewsid[i];

				if (ck == null)
				{
					ck = vi.doc;
				}
				else
				{
					if (!vi.doc.Equals(ck))
					{

						Log.Write("{0} : {1}", docSheetsList.Count, Utils.GetDocName(ck));

						docSheetsList.Add(new KeyValuePair<string, List<SheetInfo>>(Utils.GetDocName(ck), viewsid.GetRange(docSheetsList_cnt, cnt)));

						ck = vi.doc;
						count -= cnt;

						docSheetsList_cnt += cnt;
						cnt = 0;
					}
				}
				cnt++;
				if (count <= 0) break;

			}
			if (cnt > 0)
			{
				Log.Write("{0} : {1}", docSheetsList.Count, Utils.GetDocName(ck));
				docSheetsList.Add(new KeyValuePair<string, List<SheetInfo>>(Utils.GetDocName(ck), viewsid.GetRange(docSheetsList_cnt, cnt)));

				count -= cnt;
			}
			return docSheetsList;
		}

		/// <summary>
		/// Resumable form of the export. An ExportStateFile in the branch folder records whether
		/// views are done, the next sheet index, the batch size, the first-step flag, the existing
		/// sheet ids and whether more sheets remain. One call exports one batch, and each
		/// successful print moves the saved index forward so that the next call continues from
		/// there. beforePrint can cancel mid-document, binding-only runs fill data without
		/// printing, and any exception is turned into the returned result.
		/// </summary>
		public ResultInfo GetListOfPlans2D(ExportParams export_params, List<ViewSheet> selectedSheets, Document docum, ProgressBar progress, out string warningMessage)
		{
			// Previews are written under the project's folder.
			MarkersApp.Instance.Previews_SetProjectPath(project.Prj4_FolderPath());

			Dictionary<string, List<Guid>> linked_model_guids = new Dictionary<string, List<Guid>>();
			ResultInfo result = ResultInfo.Ok;

			warningMessage = "";
			try
			{
				Log.Write("Single-thread sheet's export started");
				viewpoints.viewpoints = new List<SViewPoint>();
				sheets.sheets = new List<SSheet>();

				string activeDocPath = Utils.GetDocName(Utils.UIApp.ActiveUIDocument.Document);
				Utils.m_linkPathToAbsolutePath = (Utils.m_linkPathToAbsolutePath == null) ? new Dictionary<string, string>() : Utils.m_linkPathToAbsolutePath;
				Utils.A360SearchingLocalCopyForProject();

				if (Utils.m_linkPathToAbsolutePath.ContainsKey(Utils.GetDocName(Utils.UIApp.ActiveUIDocument.Document)))
				{
					Utils.m_linkPathToAbsolutePath.TryGetValue(Utils.GetDocName(Utils.UIApp.ActiveUIDocument.Document), out activeDocPath);
				}

				// Unlike the single-pass method, this one loads the linked model properties passed
				// to every shadow document open.
				linked_model_guids = SheetUtils.Get360ModelProperties();
				Document activeDoc = Utils.UIApp.ActiveUIDocument.Document;
				Document template_doc = null;
				bool use_template = false;

				HashSet<Guid> m_wsUUIDs = new HashSet<Guid>();
				foreach (Workset ws in new FilteredWorksetCollector(Utils.UIApp.ActiveUIDocument.Document))
				{
					if (ws.IsOpen)
					{
						m_wsUUIDs.Add(ws.UniqueId);
					}
				}
				// The state file is read at the start of every call, so later batches skip steps
				// that are already finished.
				vimexp.ExportStateFile export_params_state = new vimexp.ExportStateFile(project.CurrentBranchFolderPath());

				if (!export_params.overwrite_sheets_with_same_name)
				{
					Log.Write("overwrite_sheets_with_same_name = false");
					// Loads the ids kept from earlier batches so that FillSheetData keeps making
					// the same choices across calls.
					existing_sheets = new HashSet<string>(export_params_state.existingSheets);
				}
				using (new Utils.ScopedLifetime<bool>(x => MarkersApp.Instance.ignorePrintingSettingsChangedForShadedViewsMessage = x, true, false))
				{
					ResultInfo resultCanceled = new ResultInfo(Result.Canceled);

					ralveto.Utils.ProgressHelper pcFrame = new ralveto.Utils.ProgressHelper(
						(ralveto.Utils.ProgressHelper arg) =>
						{
							progress.Step(arg.Value, arg.Message + (String.IsNullOrEmpty(arg.ExMessage) ? "" : " : " + arg.ExMessage));
							return !progress.isCanceled;
						},
						"",
						progress.Current,
						1.0f);

					float pgRest = 1.0f - progress.Current;
					ralveto.Utils.ProgressHelper pcMain = pcFrame.Child(pgRest, "views_and_sheets");

					// sync progress indicator
					float progressQuotaViewpoint = export_params.views_within_model ? 0.05f : 0;
					float progressQuotaSheets = export_params.sheets ? 1 - progressQuotaViewpoint : 0;

					string projName = Utils.GetDocId(docum);
					ViewFamilyType vft = new FilteredElementCollector(docum).OfClass(typeof(ViewFamilyType)).
										Select(elem => new { elem, type = elem as ViewFamilyType }).
										Where(a => a.type.ViewFamily == ViewFamily.Sheet).Select(a => a.type).First();
					sheetCategoryName = vft.FamilyName;

					// Viewpoints are gathered once per export. Later batches see views_completed
					// and skip this step.
					if (export_params.views_within_model && !export_params_state.views_completed)
					{
						ralveto.Utils.ProgressHelper phGetViews = pcMain.Child(progressQuotaViewpoint, "Gathering viewpoints...");
						using (var sw = new ralveto.Utils.LogStopwatch("Gathering viewpoints", () => phGetViews.SetValue(1, null), false, false))
						{
							Utils.traverseLinkDocs(docum, Transform.Identity, (Document d, Transform tr) =>
							{
								var setHomeVP = d == docum;

								using (new ralveto.Utils.LogStopwatch("gathering views for doc : " + Utils.GetDocId(d), null, false, false))
								{
									addViews<ImageView>(d, viewpoints, progress, ref setHomeVP);
									if (!progress.isCanceled) addViews<ViewSection>(d, viewpoints, progress, ref setHomeVP);
									if (!progress.isCanceled) addViews<View3D>(d, viewpoints, progress, ref setHomeVP);

									if (progress.isCanceled) return false;
								}
								if (tr != null && !tr.IsIdentity)
								{
									if (sheets.documents == null) sheets.documents = new List<SheetDocument>();
									sheets.documents.Add(new SheetDocument { id = Utils.GetDocId(d), transform = fromTransform(tr) });
								}

								return true;
							});
						}
						export_params_state.SetViews();
					}
					else if (project.HomeViewPoint == null)
					{
						View3D view3d = Utils.Get3DView(docum);
						bool setHomeVP = true;
						addView(view3d, docum, viewpoints, ref setHomeVP);
					}
					else
					{
						Log.Write("skip adding HomeViewPoint : already exist");
					}

					if (!export_params.sheets || selectedSheets == null || selectedSheets.Count == 0)
					{
						return new ResultInfo(Result.NotSince);
					}

					Thread uiUpdater = threadedUpdateGui ? new Thread(() => { while (true) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(1000); } }) : null;
					if (uiUpdater != null)
						uiUpdater.Start();
					bool hasMoreData = false;

					try
					{
						ralveto.Utils.ProgressHelper pcExportSheets = pcMain.Child(progressQuotaSheets, "Sheets");

						float pgCollectInfo = 0.1f;
						float pgExportImages = 0.9f;

						if (progress.Step(-1, "Gathering sheets info...")) return resultCanceled;
						updateGui();

						List<SheetInfo> sheetviewOld = new List<SheetInfo>();
						List<ViewSheet> duplicated = new List<ViewSheet>();
						Dictionary<string, ViewSheet> unique = new Dictionary<string, ViewSheet>();

						ralveto.Utils.ProgressHelper phGetInfo = pcExportSheets.Child(pgCollectInfo, "Gathering sheets info...");
						using (var sw = new ralveto.Utils.LogStopwatch("Gathering sheets info", () => phGetInfo.SetValue(1, null), false, false))
						{
							int counter = 0;
							foreach (ViewSheet ws in selectedSheets)
							{
								if (progress.isCanceled) return resultCanceled;
								counter++;

								if (ws.CanBePrinted)
								{
									string uniqueName = getSheetName(ws);
									if (!unique.ContainsKey(uniqueName))
									{
										unique.Add(uniqueName, ws);
										vim.SSheet newSheet = null;
										// The UI name feeds progress messages and warnings.
										sheetviewOld.Add(new SheetInfo(ws.Document) { id = ws.Id, sheet = newSheet, Name = ws.UIName() });
										if (newSheet != null) sheets.sheets.Add(newSheet);
									}
									else
									{
										ViewSheet duplicatedSheet;
										unique.TryGetValue(uniqueName, out duplicatedSheet);
										Log.Write(String.Format("'{0}' from '{1}' already exist at '{2}'", uniqueName, Path.GetFileNameWithoutExtension(Utils.GetDocName(ws.Document)), (duplicatedSheet == null) ? "Unknown" : Path.GetFileNameWithoutExtension(Utils.GetDocName(duplicatedSheet.Document))));
										duplicated.Add(ws);
									}
								}
								else
								{
									Log.Write("sheet '{1}::{0}' can't be printed", ws.Name, Path.GetFileNameWithoutExtension(Utils.GetDocName(ws.Document)));
								}
							}
						}

						if (progress.isCanceled) return resultCanceled;
						if (sheets.sheets.Count == 0 && sheetviewOld.Count == 0) return new ResultInfo(Result.NotSince);

						// Folders are prepared only on the first step, so files from earlier
						// batches survive.
						if (export_params_state.FirstSheetStep)
						{
							PrepareSheetsFolders();
						}
						if (progress.Step(-1, "Exporting sheets images...")) return resultCanceled;
						updateGui();

						View previewView = docum.ActiveView;

						updateGui();

						ralveto.Utils.ProgressHelper phDoSheets = pcExportSheets.Child(pgExportImages, "Exporting sheets");

						using (var swExport = new ralveto.Utils.LogStopwatch("exporting docs images", () => phDoSheets.SetValue(1, null), false, false))
						{
							ExportParams.ExportFlags exportFlags = export_params.exportFlags;
							if (export_params.export_dwf_to_pdf)
							{
								exportFlags |= ExportParams.ExportFlags.enableDWFtoPDFConvertation;
							}
							// Binding-only runs fill sheet data but print nothing.
							IsSheetBindingOnly = exportFlags.HasFlag(ExportParams.ExportFlags.onlySheetBinding);
							Log.Write("exporting path : '{0}'", ImageOptionsFilePath);
							Log.Write(string.Format("IsSheetBindingOnly = {0}", IsSheetBindingOnly));

							string tmpactiveDocPath = Utils.GetDocName(Utils.UIApp.ActiveUIDocument.Document);
							Document docnn = Utils.UIApp.ActiveUIDocument.Document;
							Int32 start_sheet_indx;
							Int32 last_sheet_indx;
							// A batch size selects a window. For example, index 20 and size 10
							// export sheets 20 to 29. Without a batch size, everything goes.
							if (export_params_state.sheet_batch_size != 0)
							{
								start_sheet_indx = export_params_state.sheet_index;
								last_sheet_indx = (start_sheet_indx + export_params_state.sheet_batch_size);

								Log.Write("Export range : {0}..{1}", start_sheet_indx, last_sheet_indx);
							}
							else
							{
								start_sheet_indx = 0;
								last_sheet_indx = -1;
							}
							List<KeyValuePair<string, List<SheetInfo>>> orderedDocs = getDocSheets(sheetviewOld, tmpactiveDocPath, docnn, start_sheet_indx, last_sheet_indx, out hasMoreData);
							if (orderedDocs.Count == 0)
							{
								return new ResultInfo(Result.NotSince);
							}
							string resource_rvt_file_path = getRevitTemplateFilePath();
							Dictionary<string, HashSet<Guid>> ws_linked_for_open = SheetUtils.GetWorksetsForLinkedDocuments();

							// The template is needed unless every sheet in this batch belongs to
							// the active document.
							if (orderedDocs.Count == 1 && orderedDocs[0].Key == tmpactiveDocPath)
							{
								use_template = false;
							}
							else
							{
								use_template = true;

								// If the first group belongs to another document, the active
								// document is closed now, after the template is activated, because
								// only the first group could use it in place.
								if (orderedDocs[0].Key != tmpactiveDocPath)
								{

									Utils.UIApp.OpenAndActivateDocument(resource_rvt_file_path);
									Utils.RelinquishDocument(docnn);
									docnn.Close(false);
								}
							}

							// Counting starts at the batch start, so progress and the saved index
							// continue across batches. For example, start 20 of 50 shows "21/50"
							// first.
							int views_found = start_sheet_indx;
							int views_count = sheetviewOld.Count;
							Utils.LinksOperation(false);
							foreach (KeyValuePair<string, List<SheetInfo>> kp in orderedDocs)
							{
								if (use_template && tmpactiveDocPath != kp.Key)
								{
									try
									{
										string tmp_active_doc_path = Utils.GetDocName(Utils.UIApp.ActiveUIDocument.Document);
										if (resource_rvt_file_path != tmp_active_doc_path && Utils.UIApp.ActiveUIDocument.Document.IsValidObject)
										{
											using (var act_sw = new ralveto.Utils.LogStopwatch(string.Concat("close active document : ", tmp_active_doc_path), null, true, false))
											{
												Document doc_to_close = Utils.UIApp.ActiveUIDocument.Document;
												Utils.UIApp.OpenAndActivateDocument(resource_rvt_file_path);
												Utils.RelinquishDocument(doc_to_close);
												doc_to_close.Close(false);
											}
										}
									}
									catch (Exception ex)
									{
										Log.Write(ex.ToString());
									}

									if (!reloadShadowDoc(linked_model_guids, kp.Key, m_wsUUIDs, ref activeDoc, false, ws_linked_for_open))
									{
										continue;
									}

								}


								string doc_id = Utils.GetDocId(activeDoc);
								using (var sw = new ralveto.Utils.LogStopwatch(string.Format("doc : '{0}'", doc_id), null, false, false))
								{
									try
									{
										// split by unity type
										List<SheetInfo> vectorSheets = new List<SheetInfo>();
										List<SheetInfo> imageSheets = new List<SheetInfo>();
										foreach (SheetInfo view in kp.Value)
										{
											if (export_params.IsVectorSheet(view.id.IntegerValue, kp.Key))
											{
												vectorSheets.Add(view);
											}
											else
											{
												imageSheets.Add(view);
											}
										}
										// Returns true when progress reports cancel. exportPNG and
										// exportDWFX then return at once. In binding-only mode the
										// saved index moves forward here, because no print will
										// call afterPrint.
										Func<SheetInfo, ViewSheet, bool, bool> beforePrint = (view, viewSheet, sheetExportedAsImage) =>
										{
											if (view.sheet == null)
											{
												using (new ralveto.Utils.LogStopwatch("FillSheetData", null, true, true))
												{
													phDoSheets.ExMessage = string.Format(" {0}/{1} get info: {2}", views_found + 1, views_count, view.Name);
													if (!phDoSheets.SetValue(1.0f * views_found / views_count, phDoSheets)) return true;

													view.sheet = FillSheetData(viewSheet, export_params, sheetExportedAsImage);
													if (view.sheet != null)
													{
														sheets.sheets.Add(view.sheet);
													}
													else
													{
														Log.Write("FillSheetData returns null");
														Log.Warning(String.Format("sheet {0} not exported (FillSheetData)", view.Name));
													}
												}
											}
											updateGui();
											if (!IsSheetBindingOnly)
											{
												phDoSheets.ExMessage = string.Format(" {0}/{1} printing: {2}", views_found + 1, views_count, (null != view.sheet) ? view.sheet.name : "null");
												if (!phDoSheets.SetValue(1.0f * views_found / views_count, phDoSheets)) return true;
											}
											else
											{
												if (!progress.isCanceled) export_params_state.SetSheetIndex(++views_found);
											}
											return false;
										};

										// Runs after each successful print and saves the next
										// index, so an interrupted run resumes after the last
										// sheet that printed.
										Action afterPrint = () =>
										{
											if (!progress.isCanceled) export_params_state.SetSheetIndex(++views_found);
										};

										exportPNG(imageSheets, activeDoc, beforePrint, afterPrint, exportFlags);
										exportDWFX(vectorSheets, _dwfxExportOptions, activeDoc, beforePrint, afterPrint, exportFlags);
									}
									catch (System.Exception ex)
									{
										sw.ExtInfo = ex.ToString();
										sw.ExceptionWasThrown = true;
									}
									finally
									{
										if (use_template)
										{
											if (activeDoc != null && activeDoc.IsValidObject)
											{
												using (var sw2 = new ralveto.Utils.LogStopwatch(string.Concat("close shadow document : ", Utils.GetDocName(activeDoc)), null, true, false))
												{
													Utils.UIApp.OpenAndActivateDocument(resource_rvt_file_path);
													Utils.RelinquishDocument(activeDoc);
													activeDoc.Close(false);
												}
											}
										}
									}
								}
							}
							// Reports only the sheets handled in this batch and saves whether
							// another batch is needed.
							swExport.ExtInfo = (views_found - start_sheet_indx) + " sheets exported";
							export_params_state.SetHasMoreSheets(hasMoreData);
							if (hasMoreData)
							{
								swExport.ExtInfo += " (hasMoreData)";
							}
						}

						if (progress.isCanceled) return resultCanceled;

						if (duplicated.Count > 0)
						{
							StringBuilder w = new StringBuilder("Some sheets skipped due name collision.");
							w.AppendLine("");
							w.AppendLine("Sheet(s):");
							foreach (ViewSheet ws in duplicated)
							{
								if (ws.IsValidObject)
								{
									ViewSheet duplicatedSheet;
									unique.TryGetValue(getSheetName(ws), out duplicatedSheet);
									w.AppendFormat("'{0}' from '{1}' already exist at '{2}'\n", getSheetName(ws), Utils.GetDocId(ws.Document), (duplicatedSheet == null) ? "Unknown" : Utils.GetDocId(duplicatedSheet.Document));
								}
							}
							warningMessage = w.ToString();
						}
					}
					catch (Exception ex)
					{
						Log.WriteError("GetListOfPlans2D", ex);
					}
					finally
					{
						try
						{
							// Same restore as the single-pass method: close the shadow document,
							// reopen the original activated, then close the template only if the
							// reopen succeeded.
							if (use_template)
							{
								if (activeDoc != null && activeDoc.IsValidObject)
								{
									Utils.RelinquishDocument(activeDoc);
									activeDoc.Close(false);
								}

								template_doc = Utils.UIApp.ActiveUIDocument.Document;
								if (reloadShadowDoc(linked_model_guids, activeDocPath, m_wsUUIDs, ref activeDoc, true))
								{
									try
									{
										template_doc.Close(false);
									}
									catch (System.Exception ex)
									{
										Log.WriteError("template_doc.Close", ex);
									}
								}
							}

							Utils.LinksOperation(true);
						}
						catch (Exception ex)
						{
							Log.WriteError("sheets worksets", ex);
						}

						if (uiUpdater != null)
							uiUpdater.Abort();

						// Saves the compatibility ids for the next batch.
						if (!export_params.overwrite_sheets_with_same_name)
						{
							export_params_state.SetExistingSheets(existing_sheets.ToList());
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception that escapes is returned as the result rather than thrown to the
				// caller.
				result = ResultInfo.FromException(ex, "GetListOfPlans2D");
				Log.WriteError("GetListOfPlans2D", ex);
			}
			return result;
		}

		/// <summary>
		/// Writes a 248-pixel-wide thumbnail of a sheet PNG, keeping its aspect ratio. For example,
		/// 2480×1754 becomes 248×175 with integer division. Without TempFilePath it uses the
		/// standard image name. A missing file is logged and no thumbnail is made.
		/// </summary>
		void MakePNGPreview(SheetInfo si)
		{
			string sheetPath = si.sheet.TempFilePath;
			string sheetFileName;
			if (String.IsNullOrEmpty(sheetPath))
			{
				sheetFileName = vimexp.SViewPoints.getSheetImageFileName(si.sheet, this.SheetCategoryName, ".png");
				sheetPath = Path.Combine(ImageOptionsFilePath, sheetFileName);
			}
			else
			{
				sheetFileName = System.IO.Path.GetFileName(sheetPath);
			}

			if (!System.IO.File.Exists(sheetPath))
			{
				Log.Write("sheet file not found : '{0}'", sheetFileName);
				return;
			}

			string imgPath = GetThumbPath(sheetFileName);

			using (var image = new System.Drawing.Bitmap(sheetPath))
			using (var image2 = new System.Drawing.Bitmap(image, new System.Drawing.Size(248, (image.Size.Height * 248) / image.Size.Width)))
			{
				image2.Save(imgPath);
			}
		}

		/// <summary>
		/// Writes the ViewSet as DWFX into folder under fileName and returns Revit's success flag.
		/// </summary>
		static private bool DoExportAsDWFX(Document doc_for_export, string folder, string fileName, ViewSet vs, DWFXExportOptions dwfxOpt)
		{
			return doc_for_export.Export(folder, fileName, vs, dwfxOpt);
		}

		/// <summary>
		/// Same as DoExportAsDWFX but writes DWF. It accepts the DWFX options object through its
		/// DWFExportOptions base.
		/// </summary>
		static private bool DoExportAsDWF(Document doc_for_export, string folder, string fileName, ViewSet vs, DWFExportOptions dwfxOpt)
		{
			return doc_for_export.Export(folder, fileName, vs, dwfxOpt);
		}

		/// <summary>
		/// Exports one sheet under a random name. In PDF mode it writes a DWF, points TempFilePath
		/// at the future PDF and, when the DWF exists, marks the sheet as pdf and asks MarkersApp
		/// to convert it and make the thumbnail. In DWFX mode it points TempFilePath at the DWFX
		/// and asks for a preview. A missing file after a successful export is only logged. The
		/// return value is the export result.
		/// </summary>
		bool ExportSingleDWFX(Document doc_for_export, string fileName, ViewSet vs, SheetInfo view, DWFXExportOptions dwfxOpt, bool exportDwfToPdf)
		{
			bool exported;
			bool fileFound = false;
			string basePath = Path.Combine(ImageOptionsFilePath, fileName);
			if (exportDwfToPdf)
			{
				exported = DoExportAsDWF(doc_for_export, ImageOptionsFilePath, fileName, vs, dwfxOpt);
				if (exported)
				{
					string dwfPath = ralveto.Utils.ChangeExtension(basePath, DwfExtension);
					string pdfPath = ralveto.Utils.ChangeExtension(basePath, PdfExtension);
					view.sheet.TempFilePath = pdfPath;
					fileFound = File.Exists(dwfPath);
					if (fileFound)
					{
						string thumbPath = GetThumbPath(fileName);
						view.sheet.type = vim.SSheet.SheetType.pdf;
						MarkersApp.Instance.ConvertDwfToPdf_Request(dwfPath, pdfPath, thumbPath);
					}
				}
			}
			else
			{
				exported = DoExportAsDWFX(doc_for_export, ImageOptionsFilePath, fileName, vs, dwfxOpt);
				if (exported)
				{
					string dwfxPath = ralveto.Utils.ChangeExtension(basePath, DwfxExtension);
					view.sheet.TempFilePath = dwfxPath;
					fileFound = File.Exists(dwfxPath);
					if (fileFound)
					{
						string thumbPath = GetThumbPath(fileName);
						MarkersApp.Instance.Previews_Request(dwfxPath, thumbPath);
					}
				}
			}

			if (exported)
			{
				if (!fileFound)
				{
					Log.Write("sheet file not found : '{0}'", fileName);
				}
			}
			else
			{
				Log.Write("WARNING sheets from document '{0}' not exported", Utils.GetDocId(doc_for_export));
				Log.Warning("sheet " + view.Name + " not exported");
			}
			return exported;
		}

		/// <summary>
		/// True only when the project holds a sheet with this guid whose body is a ZENROVEX link of
		/// sheet subtype.
		/// </summary>
		bool isSheetZENROVEXLinked(string s_guid)
		{
				ralveto.Project.Sheet s = project.GetSheet(s_guid, null);
				return (s != null) && s.Body.IsZENROVEXLink(ralveto.Project.ContentSubtype.Sheet);
		}

		/// <summary>
		/// Prints each vector sheet to its own randomly named file inside one transaction that is
		/// always rolled back. Sheets whose data could not be filled are skipped. The dwfx type is
		/// set before the binding-only and ZENROVEX checks, so skipped sheets still record it. An
		/// error on one sheet is logged and the loop goes on. A true result from beforePrint ends
		/// the method at once.
		/// </summary>
		bool exportDWFX(List<SheetInfo> views_for_export, DWFXExportOptions dwfxOpt, Document doc_for_export, Func<SheetInfo, ViewSheet, bool, bool> beforePrint, Action afterPrint, ExportParams.ExportFlags exportFlags)
		{
			bool exportDwfToPdf = exportFlags.HasFlag(ExportParams.ExportFlags.enableDWFtoPDFConvertation);
			using (Transaction tx = new Transaction(doc_for_export, "Print dwfx"))
			{
				try
				{
					tx.Start();
					if (doc_for_export == null || !doc_for_export.IsValidObject) doc_for_export = views_for_export.ElementAt(0).doc;

					foreach (SheetInfo view in views_for_export)
					{
						try
						{
							// Each sheet gets a fresh name so that files from different documents
							// and batches never clash.
							var fileNameToExport = Guid.NewGuid().ToString("n");
							Element el = doc_for_export.GetElement(view.id);
							ViewSheet vSht = el as ViewSheet;

							using (new ralveto.Utils.LogStopwatch(view.Name, null, true, false))
							{

								ViewSet vs = new ViewSet();

								if (vSht != null)
								{
									if (beforePrint != null && beforePrint(view, vSht, false)) return true;

									if (view.sheet == null)  // добавляем в сет только если нужно трансформировать)
									{
										continue;
									}

									// ExportSingleDWFX may later change this to pdf when
									// converting.
									view.sheet.type = vim.SSheet.SheetType.dwfx;
									if (exportFlags.HasFlag(ExportParams.ExportFlags.onlySheetBinding))
									{
										continue;
									}

									// Sheets whose image comes from a ZENROVEX link are not printed
									// again, though their data is still recorded.
									if (isSheetZENROVEXLinked(view.sheet.guid))
									{
										Log.Write("skip printing zenrovex-linked sheet");
										continue;
									}

									vs.Insert(vSht);
									using (new ralveto.Utils.LogStopwatch("print dwfx", null, true, true))
									{
										if (ExportSingleDWFX(doc_for_export, fileNameToExport, vs, view, dwfxOpt, exportDwfToPdf))
										{
											if (afterPrint != null) afterPrint();
										}
									}
								}
								else
								{
									if (el == null)
									{
										Log.Write("sheet '{0}' not found at document", view.id);
									}
									else
									{
										Log.Write("element '{0}' is not ViewSheet ({1})", view.id, el.ToString());
									}
								}
							}
						}
						catch (Exception ex)
						{
							Log.Write("Sheet not exported :  [{0}]", ex.ToString());
							Log.Warning(string.Format("sheet {0} not exported", view.Name));
						}
					}
					return true;
				}
				catch (Exception ex)
				{
					Log.Write("Sheets from document {0} not exported :  [{1}]", Utils.GetDocId(doc_for_export), ex.ToString());
				}
				finally
				{
					tx.RollBack();
				}
				return true;
			}

		}

		/// <summary>
		/// PNG counterpart of exportDWFX. Each sheet has its data filled, is typed png, is skipped
		/// for binding-only runs and ZENROVEX links, and is otherwise exported, renamed to a random
		/// name and given a thumbnail. afterPrint runs right after ExportImage succeeds. Per-sheet
		/// errors are logged, and a true result from beforePrint ends the method.
		/// </summary>
		bool exportPNG(List<SheetInfo> views_for_export, Document doc_for_export, Func<SheetInfo, ViewSheet, bool, bool> beforePrint,Action afterPrint, ExportParams.ExportFlags exportFlags)
		{
			float counter = 0.0f;
			foreach (SheetInfo view in views_for_export)
			{
				using (new ralveto.Utils.LogStopwatch(view.Name, null, true, false))
				{
					counter += 1.0f;
					try
					{
						if (doc_for_export == null || !doc_for_export.IsValidObject) doc_for_export = view.doc;
						ViewSheet vSht = doc_for_export.GetElement(view.id) as ViewSheet;
						if (vSht != null)
						{
							if (beforePrint != null && beforePrint(view, vSht, true)) return true;

							if (view.sheet == null)  // добавляем в сет только если нужно трансформировать)
							{
								continue;
							}
							view.sheet.type = vim.SSheet.SheetType.png;
							// Binding-only runs and ZENROVEX-linked sheets keep their data but produce
							// no image.
							if (exportFlags.HasFlag(ExportParams.ExportFlags.onlySheetBinding) || isSheetZENROVEXLinked(view.sheet.guid))
							{
								continue;
							}
							ImageExportOptions IEO = new ImageExportOptions();
							IEO.HLRandWFViewsFileType = ImageFileType.PNG;
							IEO.ImageResolution = ImageResolution.DPI_150;
							IEO.ExportRange = ExportRange.SetOfViews;
							IEO.ShouldCreateWebSite = false;
							IEO.ZoomType = ZoomFitType.Zoom;
							IEO.Zoom = 64;
							IEO.FilePath = ImageOptionsFilePath + "\\";

							try
							{

								IEO.SetViewsAndSheets(new List<ElementId> { view.id });

								try
								{
									using (new ralveto.Utils.LogStopwatch("print png", null, true, true))
									{
										doc_for_export.ExportImage(IEO);
										if (afterPrint != null) afterPrint();
									}


								}
								catch (InternalException ex)
								{
									Log.Write("Sheet not exported : [{0}]", ex.Message);
									Log.Warning(string.Format("sheet {0} not exported", view.Name));
									int findId = sheets.sheets.FindIndex(sh => sh.id == view.id.IntegerValue);
									sheets.sheets.RemoveAt(findId);
								}


							}
							finally
							{
								if (IEO != null)
								{
									IEO.Dispose();
								}
							}
						}
						else
						{
							Log.Write("ViewSheet with id={0} not found", view.id);
							continue;
						}

						// The Revit-named image is moved to a random name, and TempFilePath is set
						// before the move.
						view.makeThumbFromPng = true;
						string sheetPath = ralveto.Utils.ChangeExtension(System.IO.Path.Combine(ImageOptionsFilePath, Autodesk.Revit.DB.ImageExportOptions.GetFileName(doc_for_export, view.id)), vim.SSheet.IMAGE_EXT);
						string newPath = Path.Combine(ImageOptionsFilePath, Guid.NewGuid().ToString("n") + SSheet.IMAGE_EXT);
						view.sheet.TempFilePath = newPath;
						ralveto.Utils.TryMove(sheetPath, newPath, ImageOptionsFilePath);

						using (new ralveto.Utils.LogStopwatch("export sheet thumb", null, true, false))
						{
							MakePNGPreview(view);
						}

					}
					catch (Exception ex)
					{
						Log.Write("WARNING sheet '{0}' not exported [{1}]", view.id, ex.Message);
						Log.Warning(string.Format("sheet {0} not exported", view.Name));
					}
				}

			}
			return true;
		}

		/// <summary>
		/// Opens the document at sheetPath as a shadow document: it first tries
		/// SheetUtils.OpenLinkedDocument, then opens the file directly with the wanted worksets,
		/// activated or in the background. Returns true when no exception occurred, false when the
		/// path cannot be converted or the open throws. The finally block restores the
		/// worksets-dialog flag and, for an A360 path of the active document, reloads the latest
		/// version.
		/// </summary>
		bool reloadShadowDoc(Dictionary<string, List<Guid>> linked_model_guids, string sheetPath, HashSet<Guid> m_wsUUIDs, ref Document shadow_doc, bool activate, Dictionary<string, HashSet<Guid>> ws_linked_for_open = null)
		{
			using (new ralveto.Utils.LogStopwatch("reloadShadowDoc : " + System.IO.Path.GetFileName(sheetPath), null, true, true))
			{
				bool prev_val = RevitToEvvirel.Instance.doQuitOpeningWorksetsDialog;
				try
				{
					HashSet<Guid> ws_for_open = null;
					if (ws_linked_for_open != null)
					{
						if (ws_linked_for_open.TryGetValue(sheetPath, out ws_for_open))
						{
							if (ws_for_open.Count > 0)
							{
								// A non-empty per-document set replaces the local reference only.
								// The caller's set is not changed.
								m_wsUUIDs = ws_for_open;
							}
						}
					}

					shadow_doc = SheetUtils.OpenLinkedDocument(linked_model_guids, sheetPath, m_wsUUIDs, activate);
					if (shadow_doc == null)
					{
						// Falls back to the absolute path mapped for this path when there is one.
						if (Utils.m_linkPathToAbsolutePath.ContainsKey(sheetPath))
						{
							Utils.m_linkPathToAbsolutePath.TryGetValue(sheetPath, out sheetPath);
						}

						using (ModelPath projectPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(sheetPath))
						{
							if (projectPath == null)
							{
								Log.Write("projectPath == null");
								return false;
							}

							// Raised only for this direct open. The finally block restores the
							// earlier value.
							RevitToEvvirel.Instance.doQuitOpeningWorksetsDialog = true;

							using (OpenOptions considerWSsettings = new OpenOptions())
							using (WorksetConfiguration wsSettings = new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets))
							{
								List<WorksetId> wsToOpen = new List<WorksetId>();
								try
								{
									// Reads the workset list from the file and opens those whose
									// UniqueId is in the wanted set. If reading fails, the error
									// is logged and the document opens with whatever options were
									// set.
									var p2 = WorksharingUtils.GetUserWorksetInfo(projectPath);

									foreach (WorksetPreview ws in p2)
									{
										if (m_wsUUIDs.Contains(ws.UniqueId))
										{
											wsToOpen.Add(ws.Id);
										}
									}
									if (wsToOpen.Count > 0)
									{
										wsSettings.Open(wsToOpen);
									}

									considerWSsettings.SetOpenWorksetsConfiguration(wsSettings);
								}
								catch (System.Exception ex)
								{
									Log.Write("trying to load worksets was unsuccessful : [{0}]", ex.Message);
								}

								if (activate)
								{
									Utils.UIApp.OpenAndActivateDocument(projectPath, considerWSsettings, false);
									Log.Write("active doc opened");
								}
								else
								{
									shadow_doc = Utils.UIApp.Application.OpenDocumentFile(projectPath, considerWSsettings);
									Log.Write("shadow doc opened");
								}
							}
						}
					}
					return true;
				}
				catch (Exception ex)
				{
					Log.WriteError("Open sheet's document", ex);
					return false;
				}
				finally
				{
					RevitToEvvirel.Instance.doQuitOpeningWorksetsDialog = prev_val;

					if (Utils.A360IsPath(Utils.UIApp.ActiveUIDocument.Document.PathName))
					{
						try
						{
							ReloadLatestOptions currentWorksetsOptions = new ReloadLatestOptions();

							Utils.UIApp.ActiveUIDocument.Document.ReloadLatest(currentWorksetsOptions);
						}
						catch (Exception ex)
						{
							Log.Write("ERROR while ReloadLatest : " + ex.Message);
						}
					}
				}
			}
		}

		internal static ralveto.Vector3 ConvertV3(vim.Vector3 v)
		{
			return new ralveto.Vector3(v.x, v.y, v.z);
		}

		/// <summary>
		/// Picks the section plane whose normal points most along the camera's forward direction,
		/// by largest dot product. No planes gives −1 and one plane gives 0. For example, forward
		/// (0,0,1) with normals (0,0,−1) and (0,0,1) picks index 1. The search starts at −1 with a
		/// strict greater-than, so index 0 stays if no dot product exceeds −1.
		/// </summary>
		internal static void FindObservableSection(ref SViewPoint vp)
		{
			if (vp.sections == null || vp.sections.planes == null) return;
			if (vp.sections.planes.Count == 0)
			{
				vp.sections.singleSectionToUse = -1;
				return;
			}
			if (vp.sections.planes.Count == 1)
			{
				vp.sections.singleSectionToUse = 0;
				return;
			}
			int indx = 0;

			vim.Vector3 w_f = vp.camera.forwardBind;
			float maxval = -1;
			for (int i = 0, l = vp.sections.planes.Count; i < l; i++)
			{
				float tmp = vim.Vector3.Dot(w_f, vp.sections.planes[i].normalBind);
				if (tmp > maxval)
				{
					maxval = tmp;
					indx = i;
				}
			}

			vp.sections.singleSectionToUse = indx;
		}

		/// <summary>
		/// Builds an SViewPoint for a printable view and adds it. Views are matched by name: an
		/// existing entry is replaced only when the new view is 3D and the old one is not. In a 3D
		/// view matching the active 3D view's name, setHomeVP makes it the home viewpoint and
		/// clears the flag. Other 3D views with an active section box get six planes. Errors are
		/// logged and the view is skipped.
		/// </summary>
		private void addView(View vplan, Document doc, vim.SViewPoints viewpoints, ref bool setHomeVP)
		{
			try
			{
				View3D view3d_active = null;
				view3d_active = doc.ActiveView as View3D;
				if (setHomeVP)
				{
					// A new search for a home viewpoint starts by clearing any earlier one.
					viewpoints.homeGuid = null;
				}

				if (vplan == null || !vplan.CanBePrinted)
				{
					return;
				}

				// The item position is the list count before adding, so positions follow insertion
				// order.
				int viewIndex = viewpoints.viewpoints.Count;
				string id = Utils.GetDocId(doc);
				UInt64 sceneBind = 0;

				doc2bind.TryGetValue(id, out sceneBind);

				vim.CameraTransform camera = toSCamera(vplan);

				string activePhaseName = Phases.GetCurrentPhaseName(vplan);

				vim.SViewPoint svp = new vim.SViewPoint
				{
					guid = vplan.UniqueId,
					name = vplan.Name,
					camera = camera,
					viewType = vplan is View3D ? vim.SViewPoint.ViewType.view3d : vim.SViewPoint.ViewType.Sheet,
					discipline = vplan.HasViewDiscipline() ? (vim.SViewPoint.ViewDiscipline)(int)vplan.Discipline : vim.SViewPoint.ViewDiscipline.Architectural,
					itemPosition = viewIndex,
					owningSourceId = id,
					phaseFilter = (int)Phases.GetPhaseFilterView(vplan),
					activePhaseName = activePhaseName,
					existBind = true,
					sceneBind = sceneBind,
				};

				bool viewAlreadyExist = false;
				int idx = -1;
				for (int i = 0; i < viewpoints.viewpoints.Count; i++)
				{
					if (viewpoints.viewpoints[i].name.Equals(svp.name))
					{
						idx = i;
						viewAlreadyExist = true;
						break;
					}
				}
				if (idx == -1)
				{
					viewpoints.viewpoints.Add(svp);
				}
				else if ((svp.viewType == vim.SViewPoint.ViewType.view3d) && viewpoints.viewpoints[idx].viewType != vim.SViewPoint.ViewType.view3d)
				{
					viewpoints.viewpoints[idx] = svp;
					viewAlreadyExist = false;
				}

				View3D view3d = vplan as View3D;
				if (view3d == null)
				{
					return;
				}

				// The home viewpoint is the first new 3D viewpoint whose name matches the active
				// 3D view, and its discipline is set to Any.
				if (setHomeVP && !viewAlreadyExist && view3d_active != null && view3d_active.Name == svp.name)
				{
					viewpoints.homeGuid = svp.guid;
					svp.discipline = vim.SViewPoint.ViewDiscipline.Any;
					setHomeVP = false;
				}

				// No section planes are recorded for views without an active box or for the active
				// view itself.
				if (!view3d.IsSectionBoxActive || (view3d_active != null && view3d_active.Name == svp.name))
				{
					return;
				}
				try
				{
					Autodesk.Revit.DB.BoundingBoxXYZ sectionBoxArray = view3d.GetSectionBox();
					svp.sections = new vim.SSections();
					svp.sections.planes = new System.Collections.Generic.List<vim.SPlane>();

					List<vim.SPlane> svp_sections = svp.sections.planes;

					// For example, with basis (1,0,0), origin x 10 and Max.X 5, the +X face gets
					// distance 10 + 5 = 15 and a stored normal (1,0,0), because toSVector3 negates
					// X after the basis is negated.
					ProcessSectionBoxPlaneDelegate processSectionBoxPlane = new ProcessSectionBoxPlaneDelegate((XYZ _basis, double magnitude) =>
					{
						vim.SPlane tmp_plane = new vim.SPlane();
						tmp_plane.normalBind = toSVector3(-_basis, true);

						XYZ orig = sectionBoxArray.Transform.Origin;
						tmp_plane.distBind = _basis.DotProduct(orig) + magnitude;

						svp_sections.Add(tmp_plane);
					});


					// Each axis gives two faces: the min face uses the negated basis and negated
					// Min, the max face the basis and Max.
					XYZ basis = sectionBoxArray.Transform.BasisX.Normalize();
					processSectionBoxPlane(-basis, -sectionBoxArray.Min.X);
					processSectionBoxPlane(basis, sectionBoxArray.Max.X);

					basis = sectionBoxArray.Transform.BasisY.Normalize();
					processSectionBoxPlane(-basis, -sectionBoxArray.Min.Y);
					processSectionBoxPlane(basis, sectionBoxArray.Max.Y);

					basis = sectionBoxArray.Transform.BasisZ.Normalize();
					processSectionBoxPlane(-basis, -sectionBoxArray.Min.Z);
					processSectionBoxPlane(basis, sectionBoxArray.Max.Z);

					FindObservableSection(ref svp);
				}
				catch (System.Exception ex)
				{
					Log.WriteError("view.SectionBox", ex);
				}
			}
			catch (System.Exception ex)
			{
				Log.WriteError("AddView", ex);
			}
		}

		/// <summary>
		/// Adds every view of type T in the document through addView, moving progress by 0.01 per
		/// view. It stops early when Step reports cancel.
		/// </summary>
		private void addViews<T>(Document doc, vim.SViewPoints viewpoints, ProgressBar pb, ref bool setHomeVP) where T : View
		{
			if (setHomeVP)
			{
				viewpoints.homeGuid = null;
			}

			List<T> imageTypes = new List<T>(from s in new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>() select s);

			foreach (T vplan in imageTypes)
			{
				addView(vplan, doc, viewpoints, ref setHomeVP);

				if (pb.Step(pb.Current + 0.01f, String.Format("Export ortho view: {0}", vplan.Name))) return;
			}
		}

		/// <summary>
		/// With convert set, Revit (X, Y, Z) maps to viewer (−X, Z, −Y). For example, (1, 2, 3)
		/// becomes (−1, 3, −2). Without it the axes stay as they are. A non-negative roundDigits
		/// rounds each component before the float cast.
		/// </summary>
		static private vim.Vector3 toSVector3(XYZ xyz, bool convert = true, int roundDigits = -1)
		{
			if (convert)
			{
				if (roundDigits < 0) return new vim.Vector3 { x = (float)-xyz.X, y = (float)xyz.Z, z = (float)-xyz.Y };
				return new vim.Vector3
				{
					x = (float)-System.Math.Round(xyz.X, roundDigits),
					y = (float)System.Math.Round(xyz.Z, roundDigits),
					z = (float)-System.Math.Round(xyz.Y, roundDigits)
				};
			}
			if (roundDigits < 0)
			{
				return new vim.Vector3 { x = (float)xyz.X, y = (float)xyz.Y, z = (float)xyz.Z };
			}
			return new vim.Vector3
			{
				x = (float)System.Math.Round(xyz.X, roundDigits),
				y = (float)System.Math.Round(xyz.Y, roundDigits),
				z = (float)System.Math.Round(xyz.Z, roundDigits)
			};
		}

		/// <summary>
		/// Builds a camera from a view. Orthographic views take their eye from
		/// Utils.OrtoToPerspective, falling back to the view origin when it returns null or throws.
		/// Forward is the reversed, normalized view direction and up is the normalized up
		/// direction, both converted with toSVector3. The field of view is fixed at 50, and
		/// viewToWorldScale stays 0.
		/// </summary>
		static public vim.CameraTransform toSCamera(View view3d)
		{
			XYZ eye = null;
			float viewOffset = 0;
			View3D view3d2 = view3d as View3D;
			bool perpective = view3d2 != null && view3d2.IsPerspective;

			eye = view3d.Origin;
			if (!perpective)
			{
				try
				{
					XYZ viewDirection = view3d.ViewDirection;
					viewOffset = 0;
					eye = Utils.OrtoToPerspective(view3d2);
					if (eye == null)
					{
						eye = view3d.Origin;
					}
				}
				catch (System.Exception ex)
				{
					Log.Write("Exception at toSCamera : {0}", ex.ToString());
				}
			}

			XYZ viewDirection2 = (view3d.ViewDirection * -1).Normalize();
			XYZ viewUp = view3d.UpDirection.Normalize();
			vim.CameraTransform ret = new vim.CameraTransform
			{
				type = perpective ? vim.CameraTransform.CameraType.Perspective : vim.CameraTransform.CameraType.Ortho,

				positionBind = Utils.toSVector3d(eye, true /* true for sphere bind !!!*/, true),
				forwardBind = toSVector3(viewDirection2),
				upBind = toSVector3(viewUp),
				fov = 50.0f,
				viewToWorldScale = viewOffset,
			};

			return ret;
		}
	}
}
