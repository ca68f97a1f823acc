/*
 * Exports the sheet models of the active design file, and optionally of design files found under
 * its folder, by passing each selected sheet to PrintSheet. ExportSheets is the entry point: it
 * sizes the progress bar, prints the qualifying sheets of the root file, and may then open each
 * other .dgn or .dwg file to print its sheets. Afterwards it reopens the root file and restores a
 * 3D model and view group. mustBePrinted and ShouldFileBeOpen select sheets from "path|model"
 * entries, while FindIFormBySize and InsertViewportsToSheet turn sheet geometry into printer forms
 * and viewport crop boxes.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.Print;
using DorviLin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using vim;

namespace Evvirel
{
    partial class BenlteySheets
    {
        /// <summary>
        /// Holds the model that was active when the object was built, and is replaced only by
        /// Setup3D_Model, so opening other files does not change it.
        /// </summary>
        private DgnModel m_model;
        private ProgressBar m_progressBar;

        /// <summary>
        /// Captures the active model now, so the instance must be created while the root file is
        /// open.
        /// </summary>
        public BenlteySheets(ProgressBar pb)
        {
            m_progressBar = pb;
            m_model = Session.Instance.GetActiveDgnModel();
        }

        /// <summary>
        /// Lists the sheet models of the active file without opening any other file; on an
        /// exception the sheets gathered so far are still returned, and on an empty file the list
        /// is empty.
        /// </summary>
        public static SSheets GetSheetList()
        {
            SSheets sheets = new SSheets("Root");

            sheets.sheets = new List<SSheet>();
            try
            {
                DgnFile root_df = Session.Instance.GetActiveDgnFile();
                string rdf = root_df.GetFileName();

                foreach (var m in root_df.GetModelIndexCollection())
                {
                    if (m.ModelType == DgnModelType.Sheet)
                    {
                        ObjectDescripData descrData = new ObjectDescripData { descriptions = new List<EntryStringString>() };
                        descrData.descriptions.Add(new EntryStringString { key = "filePath", value = rdf });

                        // The id is Hash.Int of the model name followed by the full file path,
                        // cast to int, so the same sheet name in two files gives different inputs.
                        SSheet sheet = new SSheet(m.Name, (int)Hash.Int(m.Name + rdf));
                        sheet.filePath = rdf;
                        sheet.desc = descrData;
                        sheets.sheets.Add(sheet);
                    }
                }
                SLog.Write("GetSheetList where sheets found: {0}", sheets.sheets.Count);
            }
            catch (Exception ex)
            {
                SLog.Write("On GetSheetList exception occurred: {0}", ex.ToString());
            }

            return sheets;
        }

        /// <summary>
        /// Walks the attachment tree depth first, adding one SSheet per sheet model of each file
        /// reached.
        /// </summary>
        private void SearchSheetsInAttachment(DgnModelRef model, List<SSheet> sts, HashSet<string> files)
        {
            if (model == null) return;

            model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true,true,false));
            DgnAttachmentCollection attachments = model.GetDgnAttachments();
            DgnFile dgnFile = model.GetDgnFile();
            string dfn = dgnFile.GetFileName();
            files.Add(System.IO.Path.GetFileName(dgnFile.GetFileName()));
            foreach (ModelIndex mi in dgnFile.GetModelIndexCollection())
            {
                if (mi.ModelType == DgnModelType.Sheet)
                {
                    SSheet ss = new SSheet(mi.Name, (int)Hash.Int(mi.Name + dfn));
                    sts.Add(ss);
                }
            }

            foreach (var attachment in attachments)
            {
                // HashSet.Add returns false for a name already present, so each attachment file is
                // visited at most once and cyclic references do not recurse forever.
                if(!attachment.IsMissingFile && files.Add(attachment.AttachFileName))
                {
                    SearchSheetsInAttachment(attachment.GetDgnModel(), sts, files);
                }
            }

        }
        /// <summary>
        /// Opens every other design file under the root file's folder in turn and prints its
        /// selected sheets, then reopens the root file.
        /// </summary>
        public void PrintSheetsFromDirectory(VSHEETS vsheets, ExportParams export_params, ulong sceneId)
        {
            string root_fn = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile().GetFileName();
            var mstnApp = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
            var rootDir = System.IO.Path.GetDirectoryName(Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile().GetFileName());
            List<string> EXTENSIONS = new List<string> { ".dgn", ".dwg" };
            // The search is recursive, and IndexOf compares extensions case-sensitively, so ".DGN"
            // or ".DWG" files are not picked up.
            var FILESDESIGN = System.IO.Directory.GetFiles(rootDir, "*.*", System.IO.SearchOption.AllDirectories).Where(f => EXTENSIONS.IndexOf(System.IO.Path.GetExtension(f)) >= 0).ToArray();
            foreach (var design_file in FILESDESIGN)
            {
                string fn = design_file;
                // Both paths are full paths, so the root file is skipped only when its name
                // matches the one returned by GetFiles exactly.
                if (ShouldFileBeOpen(export_params, fn) && root_fn != fn)
                {
                    // After this call the opened file is the active one, which is why the next
                    // line reads the active DgnFile rather than open_df.
                    var open_df = mstnApp.OpenDesignFile(fn, true, MsdV7Action.AskUser);
                    var df = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile();
                    var dfm = System.IO.Path.GetFileNameWithoutExtension(df.GetFileName());
                    DgnModel model = null;
                    foreach (var m in df.GetModelIndexCollection())
                    {
                        if (m.ModelType == DgnModelType.Sheet && mustBePrinted(export_params, m, fn))
                        {
                            // The sheet is activated through the COM file object, and the DgnModel
                            // is then read back from the session so that PrintSheet receives the
                            // live model.
                            open_df.Models[m.Name].Activate();
                            model = Session.Instance.GetActiveDgnModel();
                            PrintSheet(model, vsheets, m, sceneId, dfm);
                        }
                    }
                }
            }

            // Reopens the root file so that later steps run against it rather than the last file
            // printed.
            Bentley.MstnPlatformNET.Session.Instance.NewDesignFile(root_fn);
        }

        /// <summary>
        /// Prints the selected sheets of a model's file, then recurses into its attachments, and
        /// returns true if any file had to be opened in between.
        /// </summary>
        private bool ScanLinkedSheetForPrint(VSHEETS vsheets,ulong sceneId, DgnModel model, HashSet<string> files, ExportParams export_params)
        {
            bool new_df = false;
            if (model == null) return new_df;
            var mstnApp = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
            var df = model.GetDgnFile();
            var dfn = df.GetFileName();
            var dfm = System.IO.Path.GetFileNameWithoutExtension(df.GetFileName());
            // Only the bare file name is recorded here, while attachments are recorded under
            // AttachFileName.
            files.Add(System.IO.Path.GetFileName(df.GetFileName()));
            //PRINT
            foreach (var m in df.GetModelIndexCollection())
            {
                if (mustBePrinted(export_params, m, dfn))
                {
                    // A file that is referenced but not open has to be opened, printed and closed,
                    // and the parent file reopened, before the scan can continue.
                    if (!df.IsOpen)
                    {
                        //NotOpenDesignFile
                        SLog.Write("Open linked file for print: {0}, model activate: {1}", df.GetFileName(), m.Name);
                        var openedDf = mstnApp.OpenDesignFile(df.GetFileName(), true, MsdV7Action.AskUser);
                        openedDf.Models[m.Name].Activate();
                        model = Session.Instance.GetActiveDgnModel();
                        PrintSheet(model, vsheets, m, sceneId, dfm);
                        openedDf.Close();
                        // Reopens the parent file by its full name and rereads model and df,
                        // because the handles from before the switch belong to the file that was
                        // closed.
                        mstnApp.OpenDesignFile(dfn, true, MsdV7Action.AskUser);
                        model = Session.Instance.GetActiveDgnModel();
                        df = Session.Instance.GetActiveDgnFile();
                        new_df = true;
                    }
                    else
                    {
                        mstnApp.ActiveDesignFile.Models[m.Name].Activate();
                        PrintSheet(model, vsheets, m, sceneId, dfm);

                    }
                }
            }
            //SEARCH SHEETS
            model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, false));
            DgnAttachmentCollection attachments = model.GetDgnAttachments();
            
            for (int i = 0; i < attachments.Count(); i++)
            {
                DgnAttachment attachment = attachments.ElementAt(i);
                // Same guard as in SearchSheetsInAttachment: a file name already in the set is not
                // scanned again.
                if (!attachment.IsMissingFile && files.Add(attachment.AttachFileName))
                {
                    new_df |= ScanLinkedSheetForPrint(vsheets, sceneId, attachment.GetDgnModel(), files, export_params);
                    // Once any nested scan has switched files, the parent file is reopened and its
                    // attachment collection reread, and the loop goes on by index against the new
                    // collection.
                    if(new_df)
                    {
                        Session.Instance.NewDesignFile(dfn);
                        model = Session.Instance.GetActiveDgnModel();
                        df = Session.Instance.GetActiveDgnFile();
                        attachments = model.GetDgnAttachments();
                    }
                }
            }
            return new_df;
        }

        /// <summary>
        /// Selects sheet models only. With all_sheets every sheet passes; otherwise an entry
        /// "d.dgn|S1" matches only when fn equals "d.dgn" and the model name equals "S1".
        /// </summary>
        private bool mustBePrinted(ExportParams export_params, ModelIndex mi,string fn)
        {
            char[] separator = new char[] { '|' };
            if (mi.ModelType == DgnModelType.Sheet)
            {
                // The block after this line runs only when all_sheets is false.
                if (export_params.all_sheets == true) return true;
                {
                    foreach (var s in export_params.string_sheets)
                    {
                        var sparts = s.Split(separator);
                        // Entries with no separator or more than one separator are ignored.
                        if (sparts.Count() == 2 && sparts[0] == fn && sparts[1] == mi.Name)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the bar's maximum from the number of sheets that will be processed: with all_sheets
        /// it counts the sheet models of the root file, otherwise it counts the selection entries.
        /// </summary>
        private void InitProgressBar(ExportParams export_params)
        {
            if (export_params.all_sheets == true)
            {
                var df = m_model.GetDgnFile();
                int count_m = 0;
                foreach (var m in df.GetModelIndexCollection())
                {
                    if (m.ModelType == DgnModelType.Sheet)
                        ++count_m;
                }
                // For example, 5 sheets give a maximum of 20 with model3d set and 10 without it.
                m_progressBar.Maximum = export_params.model3d ? count_m * 4 : count_m * 2;
            }
            else
            {
                m_progressBar.Maximum = export_params.model3d ? export_params.string_sheets.Count * 4 : export_params.string_sheets.Count * 2;
            }
        }
        /// <summary>
        /// Returns the session to a 3D model after the sheets have been exported, and does nothing
        /// if the active model is already 3D.
        /// </summary>
        private void Setup3D_Model()
        {
            DgnModel active_model = Session.Instance.GetActiveDgnModel();
            if(active_model.TreatAs3d)
            {
                return;
            }

            try
            {
                StatusInt status;
                var df = m_model.GetDgnFile();

                // The last active model is loaded without checking whether it is 3D.
                if (df.LastActiveModelId >= 0)
                {
                    active_model = df.LoadRootModelById(out status, df.LastActiveModelId);
                }
                else
                {
                    // When there is no last active model, the first model that loads as 3D is
                    // taken; if none is 3D, active_model ends as the last model tried.
                    foreach (var m in df.GetModelIndexCollection())
                    {
                        active_model = df.LoadRootModelById(out status, m.Id);
                        if (active_model != null && active_model.TreatAs3d)
                        {
                            break;
                        }
                    }
                }
                // Later uses of m_model, including the next export, now see this model.
                m_model = active_model;
                var groups = df.GetViewGroups();
                // Makes the first view group active and stops, and does nothing when the file has
                // no view groups.
                foreach (var g in groups)
                {
                    groups.MakeActive(g, true);
                    break;
                }
            }
            catch(Exception ex)
            {
                SLog.Write("During Setup3D_Model exception occurred {0}", ex);
            }
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, and Setup3D_Model runs in every case through the
        /// finally block.
        /// </summary>
        public void ExportSheets(VSHEETS vsheets, ExportParams export_params, ulong sceneId)
        {
            SLog.Write("ExportSheets started as all_sheets = {0}, sheet_count = {1}", export_params.all_sheets, export_params.string_sheets.Count);
            InitProgressBar(export_params);
            // Folder preparation is skipped for a null vsheets, which is still passed on to
            // PrintSheet.
            if(vsheets != null)
                vsheets.PrepareSheetsFolders();
            try
            {
                DgnFile root_df = m_model.GetDgnFile();
                string rdf = root_df.GetFileName();
                //ДЛЯ ЛИСТОВ В РУТЕ
                var df_name = System.IO.Path.GetFileNameWithoutExtension(root_df.GetFileName());
                // Root sheets are matched against the full path rdf, so selection entries must
                // hold full paths.
                foreach (var m in root_df.GetModelIndexCollection())
                {
                    if (mustBePrinted(export_params, m, rdf))
                    {
                        PrintSheet(m_model, vsheets, m, sceneId, df_name);
                    }
                }

                //ПОИСК И ЭКСПОРТ ЛИСТОВ ДОКУМЕНТОВ В ПОДПАПКАХ
                if (export_params.sheets_from_linked_docs == true)
                {
                    PrintSheetsFromDirectory(vsheets, export_params, sceneId);
                }
            }
            catch (Exception ex)
            {
                SLog.Write("On ExportSheets exception occurred: {0}", ex.ToString());
            }
            finally
            {
                // Runs even after a failure so that the session is left on a 3D model.
                Setup3D_Model();
            }
        }

        /// <summary>
        /// Decides whether a design file holds any selected sheet, matching only the path part of
        /// each "path|model" entry.
        /// </summary>
        private bool ShouldFileBeOpen(ExportParams exportParams, string fn)
        {
            char[] separator = new char[] { '|' };
            if (exportParams.all_sheets == true) return true;
            {
                foreach (var s in exportParams.string_sheets)
                {
                    var sparts = s.Split(separator);
                    // Only entries with exactly two parts count, the same rule mustBePrinted
                    // applies.
                    if (sparts.Count() == 2 && sparts[0] == fn)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the printer form whose metric size equals the sheet size in either orientation,
        /// otherwise reshapes the first form to the sheet size.
        /// </summary>
        private IPrinterForm FindIFormBySize(IPrinter printer,SheetDefinition sheetDef,ModelInfo mInfo)
        {
            // Sheet sizes are divided by this factor to get units comparable with the form's
            // metric size; e.g. a width of 420000 with a factor of 1000 gives 420.
            var uorPerMu = mInfo.UorPerStorage * sheetDef.GetUnits().Denominator/sheetDef.GetUnits().Numerator;
            if (sheetDef != null)
            {
                double sheetWidth = 0.0;
                double sheetHeight = 0.0;
                sheetDef.GetSize(out sheetWidth, out sheetHeight);
                // A sheet with a zero width or height gets the first form unchanged.
                if (sheetWidth == 0 || sheetHeight == 0 ) return printer.Forms.First();
                foreach (var f in printer.Forms)
                {
                    var formSize = f.GetTotalSize(Units.Metric);
                    // The comparison is exact equality of doubles, so a form 420 x 297 matches a
                    // sheet of 420 x 297 or 297 x 420 only when the quotients come out exactly
                    // equal.
                    if((formSize.X == (sheetWidth/uorPerMu) && formSize.Y == (sheetHeight/uorPerMu)) || (formSize.Y == (sheetWidth / uorPerMu) && formSize.X == (sheetHeight / uorPerMu)))
                      return f;
                }
                // The first form is changed in place, so its total and printable size stay set to
                // this sheet after the call.
                var frm = printer.Forms.First();
                frm.SetTotalSize(new DPoint2d(sheetWidth / uorPerMu, sheetHeight / uorPerMu), Units.Metric);
                frm.SetPrintableSize(new DPoint2d(sheetWidth / uorPerMu, sheetHeight / uorPerMu), Units.Metric);
                var ssize = frm.GetTotalSize(Units.Metric);
                return frm;
            }
            return null;
        }



        /// <summary>
        /// Sets the sheet outline to the form size and adds one viewport per displayed attachment
        /// whose model is loaded, with its crop box, 2D box and scale.
        /// </summary>
        private void InsertViewportsToSheet(SSheet sheet,IPrinterForm printerForm, DgnModel model_sheet)
        {
            var sheetUnits = model_sheet.GetModelInfo().GetStorageUnit();
            var sheetOri = (DPoint3d)model_sheet.GetModelInfo().GetSheetDefinition().Origin;
            //ОБЛАСТЬ ПЕЧАТИ
            var uorPerSub = model_sheet.GetDgnModel().GetModelInfo().AnnotationScaleFactor;
            var uorPerStor = model_sheet.GetDgnModel().GetModelInfo().IsUseAnnotationScaleOn ? model_sheet.GetDgnModel().GetModelInfo().UorPerSub * uorPerSub : model_sheet.GetDgnModel().GetModelInfo().UorPerSub;
            // With annotation scale off, uorToMM is 25.4 * 12 = 304.8; with it on, that value is
            // divided by the annotation scale factor held in uorPerSub.
            var uorToMM = model_sheet.GetDgnModel().GetModelInfo().IsUseAnnotationScaleOn ? (25.4 * 12) / uorPerSub : (25.4 * 12);
            var formSize = printerForm.GetTotalSize(Units.Metric);

            // The outline runs from (0,0) to the form's metric width and height.
            sheet.outline = new BoundingBox2();
            sheet.outline.maxPt = new Vector2d { x = formSize.X, y = formSize.Y };
            sheet.outline.minPt = new Vector2d { x = 0, y = 0 };
            foreach (var att in model_sheet.GetDgnAttachments())
            {
                // Hidden attachments and attachments whose model is not loaded produce no
                // viewport.
                if (att.IsDisplayed && att.GetDgnModel() != null)
                {
                    att.GetTransformToParent(out DTransform3d transform,false);
                    var vimTrans = Utils.BentleyTansformToVIM_Transform2(att.GetRotation(), att.GetDgnModel(), uorToMM * uorPerStor,att.GetRefOrigin());

                    // A drawing boundary element supplies the range when one is found; otherwise
                    // the range comes from the clip points or the whole attached model.
                    var boundingBox3d = FindBoundary(model_sheet, att);
                    DRange3d range;
                    if (boundingBox3d != null) { boundingBox3d.CalcElementRange(out range); }
                    else { range = CalculateRangeByPoints(att); }

                    att.GetRotation();
                    DPoint3d rangeLow3d = new DPoint3d(), rangeHigh3d = new DPoint3d();
                    // The inverse of the attachment-to-sheet transform maps the range corners back
                    // into the attached model, and the low corner then sets the viewport origin.
                    transform.TryInvert(out DTransform3d dInvert);
                    dInvert.Multiply(out rangeLow3d, range.Low);
                    dInvert.Multiply(out rangeHigh3d, range.High);

                    // Sheet X and Y become x and z here, measured from the sheet origin in storage
                    // units, with y fixed at 0.
                    var rangeLow = new vim.Vector3d { x = (range.Low.X - sheetOri.X) / uorPerStor, y = 0, z = (range.Low.Y - sheetOri.Y) / uorPerStor };
                    var rangeHigh = new vim.Vector3d { x = (range.High.X - sheetOri.X) / uorPerStor, y = 0, z = (range.High.Y - sheetOri.Y) / uorPerStor };
                    // The inverted low corner is negated on X and Y and swapped to the z axis;
                    // e.g. a low corner of (3048, 6096, 0) with uorToMM 304.8 and uorPerStor 1
                    // gives an origin of (-10, 0, -20).
                    vimTrans.Orig = new vim.Vector3d { x = (-rangeLow3d.X / uorToMM) / uorPerStor, y = ( rangeLow3d.Z/uorToMM)/uorPerStor, z = (-rangeLow3d.Y/uorToMM)/uorPerStor };

                    var cropbox = new vim.BoundingBoxXYZ
                    {
                        minPt = new vim.Vector3d { x = 0, y = 0, z = 0 },
                        maxPt = new vim.Vector3d { x = Math.Abs(rangeHigh.x - rangeLow.x), y = 0, z = Math.Abs(rangeHigh.z - rangeLow.z) },
                        transform = vimTrans
                    };
                    // cropBoxScale is 1 / uorToMM / StoredScale; e.g. 304.8 with a stored scale of
                    // 0.01 gives about 0.328.
                    var vp = new SViewPort
                    {
                        Id = att.LogicalName,
                        cropBox = cropbox,
                        boxMax = new vim.Vector3 { x = (float)rangeHigh.x, y = (float)rangeHigh.z, z = 0 },
                        boxMin = new vim.Vector3 { x = (float)rangeLow.x, y = (float)rangeLow.z, z = 0 },
                        cropBoxScale = (float)(1/uorToMM/att.StoredScale),
                    };
                    sheet.viewPorts.Add(vp);
                }

            }
        }
        /// <summary>
        /// Returns the bounding rectangle of the clip points offset by the master origin, or the
        /// attached model's full range when there are no clip points.
        /// </summary>
        private static DRange3d CalculateRangeByPoints(DgnAttachment att)
        {
            DRange3d attRange = new DRange3d();
            DPoint3d attOrigin = new DPoint3d();
            var clipRotMatrix = att.GetClipRotMatrix();
            // Seeding low and high with the first point keeps the loop correct for any number of
            // points from one upward.
            if (att.ClipPointCount > 0)
            {
                var cPoints = att.GetClipPoints();
                DPoint2d rangeLow, rangeHigh;
                rangeLow = rangeHigh = cPoints[0];
                att.GetMasterOrigin(ref attOrigin);
                foreach (DPoint2d p in cPoints)
                {
                    rangeLow.X = rangeLow.X > p.X ? p.X : rangeLow.X;
                    rangeLow.Y = rangeLow.Y > p.Y ? p.Y : rangeLow.Y;
                    rangeHigh.X = rangeHigh.X < p.X ? p.X : rangeHigh.X;
                    rangeHigh.Y = rangeHigh.Y < p.Y ? p.Y : rangeHigh.Y;
                }
                // The Z of both corners comes from the master origin alone, because the clip
                // points are 2D.
                attRange.Low = attOrigin + (DPoint3d)rangeLow;
                attRange.High = attOrigin + (DPoint3d)rangeHigh;
            }
            else
            {
                // Without clipping the whole attached model counts, even the parts outside the
                // displayed view.
                att.GetDgnModel().GetRange(out attRange);
            }
            return attRange;
        }
        /// <summary>
        /// Returns the first Type2Element in the sheet model whose type is "Drawing Boundary" and
        /// whose description contains the attachment's logical name, or null.
        /// </summary>
        private static Type2Element FindBoundary(DgnModel model_sheet, DgnAttachment att)
        {
            foreach (var el in model_sheet.GetElements().Where(e => e is Type2Element))
            {
                // Contains is a substring test, so the first boundary in iteration order whose
                // description includes the name is taken.
                if (el.TypeName == "Drawing Boundary" && el.Description.Contains(att.LogicalName))
                {
                    return (Type2Element)el;
                }
            }
            return null;
        }
    }
}
