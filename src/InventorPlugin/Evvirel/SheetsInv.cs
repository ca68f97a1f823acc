/*
 * Exports Inventor drawing sheets found beside the active document. GetListOfSheets opens every
 * .idw and .dwg file in that folder and lists each sheet under a "file|sheet" key. Export builds
 * the list of keys to process, either all found sheets or those passed in, and sets the progress
 * range. ExportSingleSheet reopens the named file, saves the one matching sheet through a
 * translator add-in, gathers viewport geometry via ExportSheetProperies, and registers the sheet
 * with the VSHEETS collection. Export must run first, because it stores the VSHEETS instance the
 * later steps use. Failures are logged and skipped rather than ending the export.
 */
using DorviLin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using vim;
using ralveto;
using System.IO;
using Inventor;
using amazon.lib;
using Path = System.IO.Path;
using File = System.IO.File;

namespace Evvirel
{
    partial class SheetsInv
    {
        ApplicationAddInSite m_appSite;
        /// <summary>
        /// Set by each Export call; ExportSingleSheet uses it for output paths, thumbnails and
        /// collecting the exported sheets.
        /// </summary>
        VSHEETS m_vsheets;
        ProgressBar m_pb;
        public SheetsInv(ApplicationAddInSite appSite, ProgressBar progressBar)
        {
            m_appSite = appSite;
            m_pb = progressBar;
        }
        public List<SSheet> GetListOfSheets()
        {
            List<SSheet> result = new List<SSheet>();
            try
            {
                // Only the top level of the active document's folder is searched, so drawings in
                // subfolders are not listed.
                string folder = Path.GetDirectoryName(m_appSite.Application.ActiveDocument.FullDocumentName);
                string model_file_name = Path.GetFileNameWithoutExtension(m_appSite.Application.ActiveDocument.FullDocumentName);
                var ext = new List<string> { ".idw", ".dwg" };
                foreach (string file in Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly).Where((s) => ext.Contains(Path.GetExtension(s))))
                {
                    // Each candidate is opened without being shown and closed after its sheets are
                    // read. Documents that are not drawings are opened and closed without adding
                    // anything.
                    Document Doc = m_appSite.Application.Documents.Open(file, false);
                    if (Doc is DrawingDocument drawingDoc)
                    {
                        foreach (Sheet sheet in drawingDoc.Sheets)
                        {
                            // The key joins the bare file name and the display name, e.g.
                            // "plan.idw|Sheet:1". Export splits it on '|' and skips any key that
                            // does not give exactly two parts, so a name containing '|' is never
                            // exported.
                            SSheet sheet_desc = new SSheet()
                            {
                                name = sheet._DisplayName,
                                guid = Path.GetFileName(file) + "|" + sheet._DisplayName
                            };
                            result.Add(sheet_desc);
                        }
                    }
                    Doc.Close();
                }
            }
            catch (Exception e)
            {
                // An exception ends the scan, but the sheets collected up to that point are still
                // returned.
                Log.Write("On  GetListOfSheets exception occurred:", e.ToString());
            }
            return result;
        }
        public void Export(ExportParams exportParams, VSHEETS _vsheets)
        {
            // Progress continues from 80 when the 3D model was exported first, and otherwise
            // starts at 0.
            if (exportParams.model3d == true) m_pb.Value = 80;
            else m_pb.Value = 0;
            List<string> LST_SSheetToExport = new List<string>();
            m_vsheets = _vsheets;
            if (exportParams.all_sheets == true)
            {
                // Choosing all sheets rescans the folder: each drawing is opened once here and
                // again for each of its sheets during export.
                var sheets = GetListOfSheets();
                foreach (var sheet in sheets)
                {
                    LST_SSheetToExport.Add(sheet.guid);
                }
            }
            else
            {
                foreach (string sheet in exportParams.string_sheets)
                {
                    LST_SSheetToExport.Add(sheet);
                }
            }
            // Each sheet gets one progress step; e.g. with model3d and 3 sheets the bar runs from
            // 80 to 83.
            m_pb.Maximum = m_pb.Value + LST_SSheetToExport.Count;
            m_pb.Begin("Start export of sheets");
            foreach (var sheet in LST_SSheetToExport)
            {
                string[] strarr = sheet.Split('|');
                // Malformed keys are skipped without a progress step, so the bar may stop short of
                // Maximum.
                if (strarr.Length == 2)
                {
                    ExportSingleSheet(strarr[0], strarr[1]);
                }
            }
        }
        void ExportSingleSheet(string file_name, string sheet_name)
        {
            string folder = Path.GetDirectoryName(m_appSite.Application.ActiveDocument.FullDocumentName);
            DrawingDocument drawingDoc = null;
            try
            {
                // The name is resolved against the active document's folder, matching how
                // GetListOfSheets produced it; Path.Combine keeps a rooted name as it is.
                file_name = Path.Combine(folder, file_name);
                drawingDoc = m_appSite.Application.Documents.Open(file_name, false) as DrawingDocument;
                // If this add-in is not found or offers no save options, nothing is exported for
                // the sheet and no progress step is taken.
                TranslatorAddIn translator = m_appSite.Application.ApplicationAddIns.get_ItemById("{0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}") as TranslatorAddIn;
                if (translator != null)
                {
                    TranslationContext oContext = m_appSite.Application.TransientObjects.CreateTranslationContext();
                    oContext.Type = IOMechanismEnum.kFileBrowseIOMechanism;
                    NameValueMap oOptions = m_appSite.Application.TransientObjects.CreateNameValueMap();
                    DataMedium medium = m_appSite.Application.TransientObjects.CreateDataMedium();
                    if (translator.get_HasSaveCopyAsOptions(drawingDoc, oContext, oOptions))
                    {
                        // Inventor sheet collections are indexed from 1. The first sheet whose
                        // display name matches is exported, and then the loop stops.
                        for (int s = 1; s <= drawingDoc.Sheets.Count; s++)
                        {
                            Sheet sheet = drawingDoc.Sheets[s];
                            if (sheet._DisplayName == sheet_name)
                            {
                                m_pb.PerformStep(string.Format("Export sheet: {0}", sheet._DisplayName));
                                // Unlike the listing key, this guid holds the full combined path;
                                // id comes from the display name's string hash.
                                SSheet evvirel_sheet = new SSheet()
                                {
                                    name = ralveto.Utils.GetValidFileName(string.Format("{0}", sheet._DisplayName)),
                                    number = s.ToString(),
                                    id = sheet._DisplayName.GetHashCode(),
                                    sendToViewer = true,
                                    guid = file_name + "|" + sheet._DisplayName,
                                    desc = new ObjectDescripData()
                                    {
                                        descriptions = new List<EntryStringString>(0)
                                    },
                                    viewPorts = new List<SViewPort>(1),
                                    owningSourceId = Utils.GetModelPath(),
                                    existBind = true,
                                };
                                // The output path is derived from the new descriptor before
                                // viewport data is filled in.
                                string path = m_vsheets.MakeSheetFilePath(evvirel_sheet);
                                ExportSheetProperies(sheet, evvirel_sheet);
                                // These options limit the translator to the single sheet at index
                                // s.
                                oOptions.set_Value("Sheet_Range", PrintRangeEnum.kPrintSheetRange);
                                oOptions.set_Value("Custom_Begin_Sheet", s);
                                oOptions.set_Value("Custom_End_Sheet", s);
                                medium.FileName = path;
                                //This method saves a document with the selected sheet to the specified medium.
                                translator.SaveCopyAs(drawingDoc, oContext, oOptions, medium);
                                // When no file was written, the sheet gets no thumbnail and is not
                                // added to the VSHEETS collection.
                                if (!File.Exists(path))
                                {
                                    break;
                                }
                                string thumbPath = m_vsheets.GetThumbPath(path);
                                (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdRequestPreview(path, thumbPath);
                                m_vsheets.Add(evvirel_sheet);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("During ExportSingleSheet exception occurred: ", e.ToString());
            }
            finally
            {
                // The drawing is closed whether the export succeeded or threw.
                if (drawingDoc != null)
                {
                    drawingDoc.Close();
                }
            }
        }

        /// <summary>
        /// Fills the sheet descriptor with its revision, an outline from (0, 0) to the sheet's
        /// width and height, and one viewport for each drawing view that is not isometric. An
        /// exception stops at the failing view, and viewports already added are kept.
        /// </summary>
        void ExportSheetProperies(Sheet sheet, SSheet evvirel_sheet)
        {
            try
            {
                evvirel_sheet.desc.descriptions.Add(new EntryStringString()
                {
                    key = "Revision Revizion Number",
                    value = sheet.Revision
                });

                evvirel_sheet.outline = new BoundingBox2()
                {
                    maxPt = new vim.Vector2d()
                    {
                        x = sheet.Width,
                        y = sheet.Height
                    },
                    minPt = new vim.Vector2d()
                    {
                        x = 0,
                        y = 0
                    }
                };
                foreach (DrawingView dview in sheet.DrawingViews)
                {
                    if (isViewIsometric(dview))
                    {
                        continue;
                    }
                    // The view's rectangle around its Center maps sheet X to x and sheet Y to z,
                    // with y at 0. E.g. center (10, 5), width 4 and height 2 give min (8, 0, 4)
                    // and max (12, 0, 6), so boxMin is (8, 4, 0) and boxMax is (12, 6, 0).
                    Vector3d min = new Vector3d()
                    {
                        x = dview.Center.X - dview.Width / 2.0,
                        y = 0,
                        z = dview.Center.Y - dview.Height / 2.0
                    };
                    Vector3d max = new Vector3d()
                    {
                        x = dview.Center.X + dview.Width / 2.0,
                        y = 0,
                        z = dview.Center.Y + dview.Height / 2.0
                    };
                    BoundingBoxXYZ cropBox = new BoundingBoxXYZ()
                    {
                        minPt = min,
                        maxPt = max,
                        transform = CalculateTransformForViewport(dview)
                    };
                    // cropBoxScale divides by both the view scale and SceneDesc.m_scale, so it
                    // depends on a SceneDesc constructor having set m_scale; e.g. Scale 0.5 with
                    // m_scale 1 gives 2.
                    SViewPort sviewport = new SViewPort()
                    {
                        Id = dview.Name,
                        cropBox = cropBox,
                        boxMax = new Vector3() { x = (float)max.x, y = (float)max.z, z = 0 },
                        boxMin = new Vector3() { x = (float)min.x, y = (float)min.z, z = 0 },
                        cropBoxScale = (float)(1 / dview.Scale / SceneDesc.m_scale)
                    };
                    evvirel_sheet.viewPorts.Add(sviewport);
                }
            }
            catch (Exception e)
            {
                Log.Write("During ExportSheetProperies exception occurred: ", e.ToString());
            }
        }
    }
}
