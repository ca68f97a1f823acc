/*
 * Exports the drawings of the open Tekla model as PDF sheets, with viewport data, into a VSHEETS
 * collection. Export walks every drawing, and for each selected one PringSheet prints it to PDF
 * through an external command-line printer, then reads the page size back through a native PDF
 * library. When that size is missing, it picks a paper size from format and margin files found
 * next to the XS_PROFDB folder. Each drawing view becomes a viewport whose transform is built from
 * the view's coordinate systems. The shared DrawingHandler carries the active drawing from
 * printing to view reading, so each drawing is activated before printing and closed after its
 * viewports are built.
 */
using System;
using Tekla.Structures;
using Tekla.Structures.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Tekla.Structures.Geometry3d;
using ralveto;
using vim;
using DorviLin;
using System.Globalization;
using System.Drawing.Printing;
using Tekla.Structures.Dialog;
using Tekla.Structures.Dialog.UIControls;
using Tekla.Structures.Catalogs;
using Distance = Tekla.Structures.Geometry3d.Distance;
using Point = Tekla.Structures.Geometry3d.Point;
using Polygon = Tekla.Structures.Geometry3d.Polygon;
using Vector = Tekla.Structures.Geometry3d.Vector;

namespace Evvirel
{
    /// <summary>
    /// Holds one DrawingHandler and the target sheet collection. Each PringSheet call leaves the
    /// drawing it handled closed again before it returns.
    /// </summary>
    public class Sheets
    {
        /// <summary>
        /// Matches the native converter callback slot in Lib_Init. Lib_Init is always passed null
        /// for this slot.
        /// </summary>
        private delegate int ConvertRTLDelegate(IntPtr pSrcBytes, [In, Out] ref int dataBytesLen);
        private delegate int GetClockTickDelegate();
        private delegate void LogFuncDelegate(bool error, IntPtr pStr);

        // Held for the process lifetime so native code keeps valid callback pointers.
        private static readonly GetClockTickDelegate s_clockTickCallback = Dummy;
        /// <summary>
        /// Log is empty, so any message the native library reports through this callback is
        /// discarded.
        /// </summary>
        private static readonly LogFuncDelegate s_logCallback = Log;

        /// <summary>
        /// Every import below binds to the same native library, and each returns an int status that
        /// callers treat as success only when it is 0.
        /// </summary>
        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_Init")]
        private static extern int Lib_Init(int previewWidth, int previewHeight, GetClockTickDelegate unused,
            ConvertRTLDelegate unused2, LogFuncDelegate logFunc);

        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_OpenPage")]
        private static extern int Lib_OpenPage(IntPtr handle, int pageNumber, [In, Out] ref IntPtr pageHandle);

        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_CloseDocument")]
        private static extern int Lib_CloseDocument(IntPtr handle);

        /// <summary>
        /// Takes a pointer to a zero-terminated UTF-8 path and fills in the document handle and
        /// page count that Lib_OpenPage and Lib_CloseDocument then use.
        /// </summary>
        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_Parse_CStr")]
        private static extern int Lib_Parse_CStr(IntPtr pathStrHandle, [In, Out] ref IntPtr handle,
            [In, Out] ref int pagesCount, [In, Out] ref int test);

        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_GetPageExtents")]
        private static extern int Lib_GetPageExtents(IntPtr pageHandle, [In, Out] ref float width,
            [In, Out] ref float height);

        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_Deinit")]
        private static extern int Lib_Deinit();

        private const string PDFRenderPlugin = "PDFRenderPlugin.dll";

        /// <summary>
        /// The sheet collection passed in here is filled by PringSheet and is the same object that
        /// Export returns.
        /// </summary>
        public Sheets(VSHEETS vsheets, ulong evvirelSceneUniqueId)
        {
            m_DrawingHandler = new DrawingHandler();
            m_vsheets = vsheets;
            this.evvirelSceneUniqueId = evvirelSceneUniqueId;
        }

        /// <summary>
        /// Used to enumerate, update, activate and close drawings. Activation set while printing is
        /// still in effect when the sheet's views are read afterwards.
        /// </summary>
        public DrawingHandler m_DrawingHandler;
        private VSHEETS m_vsheets;
        /// <summary>
        /// Stamped onto every exported sheet as its sceneBind value.
        /// </summary>
        private ulong evvirelSceneUniqueId;

        /// <summary>
        /// Returns the name of the first catalog printer whose lower-cased name contains "pdf". It
        /// returns null when the catalog is not connected or no name matches.
        /// </summary>
        private string TryGetPDF_printerInstance()
        {
            string PDF_printer = null;
            var catalog = new Tekla.Structures.Catalogs.CatalogHandler();
            if (catalog.GetConnectionStatus())
            {
                var printerItemEnumerator = catalog.GetPrinterItems();
                while (printerItemEnumerator.MoveNext())
                {
                    var printerItem = printerItemEnumerator.Current;
                    if (printerItem.Name.ToLower().Contains("pdf"))
                    {
                        PDF_printer = printerItem.Name;
                        break;
                    }
                }
            }
            return PDF_printer;
        }
        /// <summary>
        /// Linear scan that returns the first drawing whose Mark equals the given string. The
        /// string is compared as-is, so it is only a GUID if marks hold GUIDs. Returns null when
        /// nothing matches or the enumeration throws.
        /// </summary>
        public static Drawing GetSheetByGUID(string guid, DrawingHandler handler)
        {
            try
            {
                var drs_numerator = handler.GetDrawings();
                while (drs_numerator.MoveNext())
                {
                    var drawing = drs_numerator.Current;

                    if (guid == drawing.Mark)
                    {
                        return drawing;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(string.Format("On GetSheetByGUIDs: {0}, stack: {1}", e.Message, e.StackTrace));
            }
            return null;
        }

        /// <summary>
        /// Uses its own DrawingHandler, so it does not touch any instance's active drawing. An
        /// exception ends the scan and the list gathered so far is returned.
        /// </summary>
        public static List<vim.SSheet> GetListSheets()
        {
            List<vim.SSheet> sheets = new List<vim.SSheet>();

            DrawingHandler handler = new DrawingHandler();

            try
            {
                var drs_numerator = handler.GetDrawings();
                while (drs_numerator.MoveNext())
                {
                    var drawing = drs_numerator.Current;

                    if (drawing != null)
                    {
                        vim.SSheet sheet = new vim.SSheet();
                        // Display name joins Mark, Name and Title1 with hyphens. For example, Mark
                        // "A1", Name "Plan" and Title1 "Level 2" give "A1-Plan-Level 2".
                        sheet.name = string.Format("{0}-{1}-{2}", drawing.Mark, drawing.Name, drawing.Title1);
                        sheet.guid = drawing.Mark;
                        sheets.Add(sheet);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(string.Format("On GetListSheets: {0}, stack: {1}", e.Message, e.StackTrace));
            }

            return sheets;
        }
        /// <summary>
        /// Output is whatever PringSheet added to m_vsheets during this call. Cancelling stops
        /// before the next drawing, and sheets already added are kept.
        /// </summary>
        public VSHEETS Export(ExportParams export_params, bool was3DExport)
        {
            // Read once per export and shared by all sheets. It is only consulted when a sheet's
            // PDF size cannot be read.
            Dictionary<string, Vector> paper_formats_table = GetPaperFormatTable();
            DrawingEnumerator drEnumerator = m_DrawingHandler.GetDrawings();
            double sceneScale = SceneDesc.GetScale();
            // Progress continues from 80 after a 3D export. The maximum is that start plus the
            // drawing count, because one step is taken per drawing. For example, 12 drawings after
            // a 3D export run from 80 to 92.
            MarkersApp.exportProgress.Value = was3DExport ? 80 : 0;
            MarkersApp.exportProgress.Maximum = MarkersApp.exportProgress.Value + drEnumerator.GetSize();
            MarkersApp.exportProgress.Begin("Start export of sheets");

            while (drEnumerator.MoveNext())
            {
                var drawing = drEnumerator.Current;
                if (MarkersApp.exportProgress.isCanceled)
                    break;
                // Steps for every drawing, including ones not selected below, so the bar still
                // reaches its maximum when only some sheets are exported.
                MarkersApp.exportProgress.PerformStep(string.Format("Export sheet: {0}", string.Format("{0} - {1}", drawing.Name, drawing.Title1)));

                if (export_params.all_sheets)
                {
                    PringSheet(drawing, sceneScale, paper_formats_table);
                }
                else
                {
                    // Selection matches drawing Marks against the requested strings. The break
                    // keeps a drawing from being printed twice when its Mark is listed twice.
                    foreach (string sheet_name in export_params.string_sheets)
                    {
                        if (sheet_name == drawing.Mark)
                        {
                            PringSheet(drawing, sceneScale, paper_formats_table);
                            break;
                        }
                    }
                }
            }           
            return m_vsheets;
        }
        /// <summary>
        /// For one drawing this runs, in order: build the sheet record, print the PDF (which
        /// activates the drawing), read the sheet container and its views, compute viewports, queue
        /// a preview, then close the drawing. The sheet is added only if the PDF file exists.
        /// </summary>
        private void PringSheet(Drawing drawing, double scale, Dictionary<string, Vector> papers)
        {
            if (drawing != null)
            {
                vim.SSheet sheet = new vim.SSheet();
                // Name and number are passed through a file-name cleaner because they feed
                // MakeSheetFilePath below. Mark is kept unchanged in guid for matching.
                sheet.name = ralveto.Utils.GetValidFileName(string.Format("{0} - {1}", drawing.Name, drawing.Title1));
                sheet.number = ralveto.Utils.GetValidFileName(drawing.Mark);
                sheet.id = drawing.GetHashCode();
                sheet.sendToViewer = true;
                sheet.guid = drawing.Mark;
                sheet.desc = new ObjectDescripData { descriptions = new List<EntryStringString>(0) };
                sheet.viewPorts = new List<SViewPort>(1);
                sheet.owningSourceId = Utils.GetModelPath(); ;
                sheet.existBind = true;
                sheet.sceneBind = evvirelSceneUniqueId;

                // sheet description
                sheet.desc.descriptions.Add(new EntryStringString { key = "Revision Date", value = drawing.ModificationDate.ToShortDateString() });
                sheet.desc.descriptions.Add(new EntryStringString { key = "Revision Sequence Number", value = drawing.Mark });

                // The PDF path must be known before printing, since the external printer writes
                // directly to it.
                string sheet_path = m_vsheets.MakeSheetFilePath(sheet);
                // Returns the PDF page size in millimetres, or a zero vector when printing or
                // reading the PDF failed.
                Vector paperSize = UsePrintAsExternalProcess(drawing, sheet_path);
                ContainerView view = drawing.GetSheet();
                RectangleBoundingBox rbbox;
                rbbox = view.GetAxisAlignedBoundingBox();
                // Margins are needed both for the fallback paper choice and for shifting viewport
                // corners by the internal margin.
                Dictionary<string, double> env_margins = GetEnvMargins(drawing.Layout.SheetSize, paperSize);
                // The measured PDF size wins only when both sides are positive. Otherwise a size
                // is picked from the paper table to fit the sheet's bounding box.
                Vector pageSize = paperSize.X > 0 && paperSize.Y > 0 ? paperSize : GetPaperSize(papers, rbbox, env_margins, drawing.Layout.AutoSizeOptions);
                sheet.outline = new BoundingBox2
                {
                    maxPt = new Vector2d() { x = pageSize.X, y = pageSize.Y },
                    minPt = new Vector2d() { x = 0, y = 0 }
                };
                
                // The same enumerator is walked twice. The first pass sums container origins, and
                // after Reset the second pass handles drawing views.
                var views_enumerator = view.GetAllViews();
                Point view_origin_point = new Point();
                double corr_width = env_margins["internal"];
                double corr_height = env_margins["internal"];


                while (views_enumerator.MoveNext())
                {
                    var container = views_enumerator.Current as ContainerView;
                    if (container != null)
                    {
                        // Sums the Origin of every ContainerView found. For example, containers at
                        // (10,0) and (5,20) give (15,20), which is later subtracted from each crop
                        // box.
                        view_origin_point = view_origin_point + container.Origin;
                    }
                }
                views_enumerator.Reset();

                while (views_enumerator.MoveNext())
                {
                    var container = views_enumerator.Current as View;
                    if (container != null)
                    {
                        double rate = container.Attributes.Scale;
                        // left bottom corner - down_l
                        Vector screen_cord_p2 = new Vector((container.Origin + container.FrameOrigin));
                        // A negative corner coordinate is clamped to 0, and a non-negative one is
                        // pushed in by the internal margin. For example, origin sum (100,50) with
                        // a margin of 5 gives (105,55), while (-3,50) gives (0,55).
                        Vector screen_cord_p0 = new Vector(screen_cord_p2.X < 0 ? 0 : screen_cord_p2.X + corr_width, screen_cord_p2.Y < 0 ? 0 : screen_cord_p2.Y + corr_height, 0);

                        // right top corner - up_r
                        Vector screen_cord_p1 = new Vector(screen_cord_p2.X + container.Width, screen_cord_p2.Y + container.Height, 0);

                        // Sheet X and Y are moved into the x and z components with y set to 0,
                        // which is the layout the crop box below uses.
                        vim.Vector3d up_l = new vim.Vector3d { x = screen_cord_p0.X, y = 0, z = screen_cord_p0.Y };
                        vim.Vector3d down_r = new vim.Vector3d { x = screen_cord_p1.X, y = 0, z = screen_cord_p1.Y };

                        // Casting to int truncates, so sizes that differ only by a fraction of a
                        // millimetre still count as matching; the second half compares pageSize.X
                        // as a double against the truncated height, so it needs an exact
                        // whole-number match.
                        bool is_suit_to_paper = (int)pageSize.X == (int)rbbox.Width && (int)pageSize.Y == (int)rbbox.Height ||
                            (int)pageSize.Y == (int)rbbox.Width && pageSize.X == (int)rbbox.Height;

                        // The model-to-sheet transform uses the scene scale and this view's own
                        // scale.
                        vim.Transform_d tr = CalculateOriginValue(container, scale, rate, env_margins, is_suit_to_paper);
                        // Corners are made relative to the summed container origin and the
                        // internal margin. For a clamped-at-zero corner this subtraction can yield
                        // a negative value.
                        vim.BoundingBoxXYZ bbUp = new vim.BoundingBoxXYZ
                        {
                            minPt = new vim.Vector3d() { x = up_l.x - view_origin_point.X - corr_width, y = 0, z = up_l.z - view_origin_point.Y - corr_height },
                            maxPt = new vim.Vector3d() { x = down_r.x - view_origin_point.X - corr_width, y = 0, z = down_r.z - view_origin_point.Y - corr_height },
                            transform = tr
                        };

                        // cropBoxScale is the view scale divided by the scene scale. For example,
                        // view scale 20 and scene scale 1000 give 0.02.
                        vim.SViewPort viewPort = new vim.SViewPort
                        {
                            Id = container.ExtremaCenter.ToString(),
                            cropBox = bbUp,
                            boxMax = new vim.Vector3 { x = (float)screen_cord_p1.X, y = (float)screen_cord_p1.Y, z = 0 },
                            boxMin = new vim.Vector3 { x = (float)screen_cord_p0.X, y = (float)screen_cord_p0.Y, z = 0 },
                            cropBoxScale = (float)(rate / scale)
                        };
                        sheet.viewPorts.Add(viewPort);
                    }
                }

                // A missing PDF means the external print failed, so no preview is requested and
                // the sheet is left out of the collection.
                if (File.Exists(sheet_path))
                {
                    var thumb_path = m_vsheets.GetThumbPath(sheet_path);
                    (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdRequestPreview(sheet_path, thumb_path);
                    m_vsheets.Add(sheet);
                }
                // Closes the drawing that UsePrintAsExternalProcess made active, so the next
                // drawing starts from no active drawing.
                m_DrawingHandler.CloseActiveDrawing();
            }
        }

        /// <summary>
        /// Picks a paper size for a sheet whose PDF size is unknown. It prefers an exact match,
        /// then the tightest fitting format in either orientation, then the largest format. It
        /// stays at 841 by 594 when the table is empty.
        /// </summary>
        private Vector GetPaperSize(Dictionary<string, Vector> papers, RectangleBoundingBox rbbox, Dictionary<string, double> margins, AutoSizeOptions asop)
        {
            Vector paper = new Vector(841, 594, 0);
            bool paper_found = false;
            // square tracks the smallest leftover area and diagonal the smallest width-plus-height
            // among fitting formats. A candidate replaces the current choice only if it improves
            // or ties on both.
            double square = double.MaxValue;
            double diagonal = double.MaxValue;
            foreach (KeyValuePair<string, Vector> format in papers)
            {
                // if paper is suited on view - use paper
                // if view size == paper size
                if (asop == AutoSizeOptions.DoNotAutoSize || margins["second"] == 5.0)
                {
                    // The exact-size check applies only when auto-size is off or the second frame
                    // margin is exactly 5. A match ends the search at once, overriding any fit
                    // found earlier, and is oriented like the bounding box.
                    if (format.Value.X == rbbox.Width && format.Value.Y == rbbox.Height || format.Value.Y == rbbox.Width && format.Value.X == rbbox.Height)
                    {
                        paper_found = true;
                        paper = rbbox.Width > rbbox.Height ? new Vector(format.Value.X, format.Value.Y, 0) : new Vector(format.Value.Y, format.Value.X, 0);
                        break;
                    }
                }
                // if paper + outlines > view size
                if (format.Value.X >= (rbbox.Width + margins["ext_left"] + margins["ext_right"]) && format.Value.Y >= (rbbox.Height + margins["ext_up"] + margins["ext_down"]))
                {
                    // Worked example: box 400 by 280 with all external margins at 10. An 841 by
                    // 594 format leaves 421 by 294 (product 123774, sum 1435). A later 594 by 420
                    // format leaves 174 by 120 (product 20880, sum 1014), so it replaces the
                    // first.
                    double dX = format.Value.X - rbbox.Width - margins["ext_left"] - margins["ext_right"];
                    double dY = format.Value.Y - rbbox.Height - margins["ext_up"] - margins["ext_down"];
                    double dXdY = format.Value.X + format.Value.Y;
                    if (square >= (dX * dY) && dXdY <= diagonal)
                    {
                        square = dX * dY;
                        diagonal = dXdY;
                        paper_found = true;
                        paper = new Vector(format.Value.X, format.Value.Y, 0);
                    }
                }
                // if paper + outlines (reverse) > view size
                else if (format.Value.Y >= (rbbox.Width + margins["ext_left"] + margins["ext_right"]) && format.Value.X >= (rbbox.Height + margins["ext_up"] + margins["ext_down"]))
                {
                    // The rotated check is tried only when the format does not fit upright. The
                    // chosen paper is then stored swapped, so its X follows the box width.
                    double dX = format.Value.Y - rbbox.Width - margins["ext_left"] - margins["ext_right"];
                    double dY = format.Value.X - rbbox.Height - margins["ext_up"] - margins["ext_down"];
                    double dXdY = format.Value.X + format.Value.Y;
                    if (square >= (dX * dY) && dXdY <= diagonal)
                    {
                        square = dX * dY;
                        diagonal = dXdY;
                        paper_found = true;
                        paper = new Vector(format.Value.Y, format.Value.X, 0);
                    }
                }
            }
            // if paper not found - enlarge paper
            if (!paper_found)
            {
                // With nothing fitting, the format with the largest area is used, turned so that
                // its longer side follows the box's longer side when the box is wider than tall.
                square = 0;
                foreach (KeyValuePair<string, Vector> format in papers)
                {
                    if (square < (format.Value.X * format.Value.Y))
                    {
                        if (rbbox.Width > rbbox.Height)
                        {
                            paper = new Vector(format.Value.X, format.Value.Y, 0);
                        }
                        else
                        {
                            paper = new Vector(format.Value.Y, format.Value.X, 0);
                        }
                        square = format.Value.X * format.Value.Y;
                    }
                }
            }
            return paper;
        }
        /// <summary>
        /// Builds the viewport transform from the view's coordinate systems. The basis rows come
        /// from the model-view matrix re-expressed in a fixed axis swap, and the origin is the
        /// scaled view origin minus the display origin, all divided by the scene scale.
        /// </summary>
        private vim.Transform_d CalculateOriginValue(View view, double scale, double rate, Dictionary<string, double> margins, bool suit_to_paper)
        {
            vim.Transform_d t = new vim.Transform_d();

            // The fixed swap maps model X to negative X, sends Y to Z, and then, after row 2 is
            // overwritten, sends Z to negative Y. Its transpose, taken below, undoes the rotation.
            Tekla.Structures.Geometry3d.Matrix WIToScreen = MatrixFactory.FromCoordinateSystem(
                new CoordinateSystem(
                    new Point(),
                    new Vector(-1, 0, 0),
                    new Vector(0, 0, 1)));
            WIToScreen[2, 0] = 0;
            WIToScreen[2, 1] = -1;
            WIToScreen[2, 2] = 0;

            var screenToWI = WIToScreen.GetTranspose();

            Tekla.Structures.Geometry3d.Matrix matrixDisplayCoordinateSystem = MatrixFactory.FromCoordinateSystem(view.DisplayCoordinateSystem);
            Tekla.Structures.Geometry3d.Matrix matrixViewCoordinateSystem = MatrixFactory.FromCoordinateSystem(view.ViewCoordinateSystem);
            
            //WIToScreen - only top.
            Tekla.Structures.Geometry3d.Matrix matrixModelView = matrixViewCoordinateSystem;
            // A translation row with every component under 0.001 counts as zero. In that case the
            // display system's translation is used in its place.
            double eps = 0.001;
            if ((Math.Abs(matrixModelView[3, 0]) < eps) && (Math.Abs(matrixModelView[3, 1]) < eps) && (Math.Abs(matrixModelView[3, 2]) < eps))
            {
                matrixModelView[3, 0] = matrixDisplayCoordinateSystem[3, 0];
                matrixModelView[3, 1] = matrixDisplayCoordinateSystem[3, 1];
                matrixModelView[3, 2] = matrixDisplayCoordinateSystem[3, 2];
            }

            // For a view whose axes are exactly global X and Y, the display coordinate system is
            // used instead, borrowing the view system's translation when its own is near zero.
            if (view.ViewCoordinateSystem.AxisX == new Vector(1, 0, 0) && view.ViewCoordinateSystem.AxisY == new Vector(0, 1, 0))
            {
                matrixModelView = matrixDisplayCoordinateSystem;
                if ((Math.Abs(matrixModelView[3, 0]) < eps) && (Math.Abs(matrixModelView[3, 1]) < eps) && (Math.Abs(matrixModelView[3, 2]) < eps))
                {
                    matrixModelView[3, 0] = matrixViewCoordinateSystem[3, 0];
                    matrixModelView[3, 1] = matrixViewCoordinateSystem[3, 1];
                    matrixModelView[3, 2] = matrixViewCoordinateSystem[3, 2];
                }                
            }

            Tekla.Structures.Geometry3d.Matrix matrixModelView0 = matrixModelView;
            // Conjugating by the swap expresses the model-view rotation in the target axes. Rows 0
            // to 2 of the result become BasisX, BasisY and BasisZ.
            Tekla.Structures.Geometry3d.Matrix WIToScreenWW = WIToScreen * matrixModelView0 * screenToWI;

            t.BasisX = new vim.Vector3d()
            {
                x = WIToScreenWW[0, 0],
                y = WIToScreenWW[0, 1],
                z = WIToScreenWW[0, 2]
            };

            t.BasisY = new vim.Vector3d()
            {
                x = WIToScreenWW[1, 0],
                y = WIToScreenWW[1, 1],
                z = WIToScreenWW[1, 2]
            };

            t.BasisZ = new vim.Vector3d()
            {
                x = WIToScreenWW[2, 0],
                y = WIToScreenWW[2, 1],
                z = WIToScreenWW[2, 2]
            };

            // Only the rotation is applied to the view origin. The translation row is cleared
            // before Transform.
            Tekla.Structures.Geometry3d.Matrix matrixDisplayCoordinateSystemNoTranslate = matrixModelView;
            matrixDisplayCoordinateSystemNoTranslate[3, 0] = matrixDisplayCoordinateSystemNoTranslate[3, 1] = matrixDisplayCoordinateSystemNoTranslate[3, 2] = 0;
            // The view origin is multiplied by the view scale, rotated, and then divided by the
            // scene scale. For example, origin (10,20,0) with view scale 20, identity rotation and
            // scene scale 1000 gives (0.2,0.4,0).
            Point origin = matrixDisplayCoordinateSystemNoTranslate.Transform(new Point(view.Origin.X * rate , view.Origin.Y * rate, view.Origin.Z * rate));
            Vector originValue = new Vector(origin);
            originValue = originValue * (1.0 / scale);

            // Axes are remapped as x to x, negative Z to y, and Y to z, each offset by the display
            // origin over the scale. Continuing the example with a zero display origin gives Orig
            // (0.2,0,0.4).
            t.Orig = new vim.Vector3d
            {
                x = originValue.X - view.DisplayCoordinateSystem.Origin.X/scale,
                y = -originValue.Z + view.DisplayCoordinateSystem.Origin.Z / scale,
                z = originValue.Y - view.DisplayCoordinateSystem.Origin.Y / scale
            };
            // When y came out exactly 0 for a view whose axes round to global X and Y, a height is
            // filled in. That height is the restriction box top when the view origin Z is within
            // 0.1 of zero, and otherwise the origin Z, each divided by the scene scale.
            if (t.Orig.y == 0 && Math.Round(view.ViewCoordinateSystem.AxisX.X) == 1 && Math.Round(view.ViewCoordinateSystem.AxisY.Y) == 1) // перекрестки
            {
                t.Orig.y = Math.Abs(view.ViewCoordinateSystem.Origin.Z) < 0.1 ? view.RestrictionBox.MaxPoint.Z / scale : view.ViewCoordinateSystem.Origin.Z / scale;
            }
            return t;
        }
        /// <summary>
        /// Writes into the given transform in place. For a global X/Y view it replaces the axes
        /// with the display axes and sets remapped bases. The origin formula depends on whether the
        /// display origin is exactly the zero point.
        /// </summary>
        private void CalculateOriginValue2(vim.Transform_d t, View view, double scale, double rate)
        {
            Vector x_axis = view.ViewCoordinateSystem.AxisX;
            Vector y_axis = view.ViewCoordinateSystem.AxisY;
            Vector z_axis = x_axis.Cross(y_axis);

            if (x_axis == new Vector(1, 0, 0) && y_axis == new Vector(0, 1, 0))
            {
                x_axis = view.DisplayCoordinateSystem.AxisX;
                y_axis = view.DisplayCoordinateSystem.AxisY;
                z_axis = x_axis.Cross(y_axis);

                t.BasisX = new vim.Vector3d
                {
                    x = -x_axis.X,
                    y = x_axis.Z,
                    z = -x_axis.Y
                };

                t.BasisY = new vim.Vector3d
                {
                    x = -z_axis.X,
                    y = z_axis.Z,
                    z = -z_axis.Y
                };

                t.BasisZ = new vim.Vector3d
                {
                    x = y_axis.X,
                    y = -y_axis.Z,
                    z = y_axis.Y
                };
            }

            if (view.DisplayCoordinateSystem.Origin == new Point())
            {
                // With a zero display origin, the view coordinate system's origin supplies the
                // offsets. The other branch uses the display origin instead.
                t.Orig.x = x_axis.X * view.Origin.X * rate / scale + x_axis.Z * view.Origin.Y * rate / scale - x_axis.Y * view.ViewCoordinateSystem.Origin.X / scale;
                t.Orig.y = y_axis.X * view.Origin.X * rate / scale + y_axis.Y * view.ViewCoordinateSystem.Origin.Z / scale - y_axis.Z * view.Origin.Y * rate / scale;
                t.Orig.z = z_axis.X * view.Origin.X * rate / scale - z_axis.Y * view.ViewCoordinateSystem.Origin.Y / scale + z_axis.Z * view.Origin.Y * rate / scale;
            }
            else
            {
                t.Orig.x = x_axis.X * view.Origin.X * rate / scale + x_axis.Z * view.Origin.Y * rate / scale - view.DisplayCoordinateSystem.Origin.X / scale;
                t.Orig.y = y_axis.X * view.Origin.X * rate / scale + view.DisplayCoordinateSystem.Origin.Z / scale - y_axis.Z * view.Origin.Y * rate / scale;
                t.Orig.z = z_axis.X * view.Origin.X * rate / scale - view.DisplayCoordinateSystem.Origin.Y / scale + z_axis.Z * view.Origin.Y * rate / scale;
            }
        }
        /// <summary>
        /// Collects six margins: four external ones from frame settings, an internal one, and
        /// "second", which records the second frame's paper margin. All start at 0, and any
        /// exception leaves them at the values set before it. Neither argument is read.
        /// </summary>
        private Dictionary<string, double> GetEnvMargins(Size layoutSize, Vector paperSize)
        {
            Dictionary<string, double> margins = new Dictionary<string, double>();
            margins.Add("ext_left", 0.0);
            margins.Add("ext_right", 0.0);
            margins.Add("ext_up", 0.0);
            margins.Add("ext_down", 0.0);
            margins.Add("internal", 0.0);
            margins.Add("second", 0.0);

            bool frame1_en = false;
            bool frame2_en = false;
            try
            {
                // The profile folder comes from the environment first and from the advanced option
                // when that is empty. The files below are looked up relative to it.
                string current_env = EnvironmentVariables.GetEnvironmentVariable("XS_PROFDB");
                if (string.IsNullOrEmpty(current_env)) TeklaStructuresSettings.GetAdvancedOption("XS_PROFDB", ref current_env);
                if (!string.IsNullOrEmpty(current_env))// Если есть кастомный environment - пытаемся получить инфу о frame из него.
                {
                    // search in default
                    string fms_file = Path.GetFullPath(Path.Combine(current_env, @"..\system\standard.fms"));
                    // The frame settings file is looked for one level up, then two levels up under
                    // common\system.
                    if (!File.Exists(fms_file))
                    {
                        // search in user custom
                        fms_file = Path.GetFullPath(Path.Combine(current_env, @"..\..\common\system\standard.fms"));
                    }

                    if (File.Exists(fms_file))
                    {
                        using (StreamReader stReader = new StreamReader(fms_file))
                        {
                            string strLine;
                            string[] fields;
                            while ((strLine = stReader.ReadLine()) != null)
                            {
                                // Удаляем лишние пробелы/комментарии
                                strLine = strLine.Trim();
                                if (strLine.Length == 0 || strLine.StartsWith("//")) continue;
                                // Lines are split on single spaces, so a key must be followed by
                                // exactly one space before its value.
                                fields = strLine.Split(' ');
                                if (fields.Length > 1) // Мы как минимум должны иметь 2 строки, остальное - не интересует.
                                {
                                    // 1-ая таблица frame
                                    if (fields[0] == "dia_drframe.drframe1_en")
                                    {
                                        // Enable flags gate the value lines read after them. A
                                        // value line for a frame is ignored if that frame's enable
                                        // flag has not been read as "1" earlier in the file.
                                        frame1_en = fields[1] == "1";
                                    }
                                    // 2-ая таблица frame
                                    else if (fields[0] == "dia_drframe.drframe2_en")
                                    {
                                        frame2_en = fields[1] == "1";
                                    }
                                    else if ((fields[0] == "dia_drframe.x1") & frame1_en)
                                    {
                                        // First-frame x1 and y1 overwrite the margin, while x2 and
                                        // y2 and every second-frame value add to it. For example,
                                        // x1 of 10 followed by x1_2 of 5 gives ext_left 15.
                                        margins["ext_left"] = Double.Parse(fields[1], CultureInfo.InvariantCulture);
                                    }
                                    else if ((fields[0] == "dia_drframe.y1") & frame1_en)
                                    {
                                        margins["ext_up"] = Double.Parse(fields[1], CultureInfo.InvariantCulture);
                                    }
                                    else if ((fields[0] == "dia_drframe.x2") & frame1_en)
                                    {
                                        margins["ext_right"] += Double.Parse(fields[1], CultureInfo.InvariantCulture);
                                    }
                                    else if ((fields[0] == "dia_drframe.y2") & frame1_en)
                                    {
                                        margins["ext_down"] += Double.Parse(fields[1], CultureInfo.InvariantCulture);
                                    }
                                    else if ((fields[0] == "dia_drframe.x1_2") & frame2_en)
                                    {
                                        margins["ext_left"] += Double.Parse(fields[1], CultureInfo.InvariantCulture);
                                    }
                                    else if ((fields[0] == "dia_drframe.y1_2") & frame2_en)
                                    {
                                        margins["ext_up"] += Double.Parse(fields[1], CultureInfo.InvariantCulture);
                                    }
                                    else if ((fields[0] == "dia_drframe.x2_2") & frame2_en)
                                    {
                                        margins["ext_right"] += Double.Parse(fields[1], CultureInfo.InvariantCulture);
                                    }
                                    else if ((fields[0] == "dia_drframe.y2_2") & frame2_en)
                                    {
                                        margins["ext_down"] += Double.Parse(fields[1], CultureInfo.InvariantCulture);
                                    }
                                }
                            }
                        }
                    }
                }
                // A profile path containing "usa\" sets the internal margin to 12.7. A <DEFAULT>
                // line read below can still replace it.
                if (current_env.ToLower().Contains(@"usa\"))
                {
                    margins["internal"] = 12.7;
                }
                string fmd_file = Path.GetFullPath(Path.Combine(current_env, @"..\system\DrawingSizes.dat"));
                // When DrawingSizes.dat is missing and the path mentions "default", the internal
                // margin is fixed at 5 and no other location is searched.
                if (!File.Exists(fmd_file) && fmd_file.Contains("default"))
                {
                    margins["internal"] = 5;
                }
                else
                {
                    // The search order is one level up, then common\system two levels up, then
                    // drawing_settings one level up.
                    if (!File.Exists(fmd_file))
                    {
                        // search in user custom
                        fmd_file = Path.GetFullPath(Path.Combine(current_env, @"..\..\common\system\DrawingSizes.dat"));
                        if (!File.Exists(fmd_file))
                        {
                            fmd_file = Path.GetFullPath(Path.Combine(current_env, @"..\drawing_settings\DrawingSizes.dat"));
                        }
                    }
                    if (File.Exists(fmd_file))
                    {
                        using (StreamReader stReader = new StreamReader(fmd_file))
                        {
                            string strLine;
                            string[] fields;
                            while ((strLine = stReader.ReadLine()) != null)
                            {
                                // Удаляем лишние пробелы/комментарии
                                strLine = strLine.Trim();
                                if (strLine.Length == 0 || strLine.StartsWith("//")) continue;
                                fields = strLine.Split(',');
                                // Comma-separated lines need at least four columns, and the fourth
                                // column holds the value used.
                                if (fields.Length > 3) // Мы как минимум должны иметь 4 колонки...
                                {
                                    // <DEFAULT> - внутренние отступы по периметру листа
                                    if (fields[0] == "<DEFAULT>")
                                    {
                                        // <DEFAULT> lines seen before the first <PAPERDEFAULT>
                                        // line set the internal margin. Lines after it are never
                                        // read because of the break below.
                                        margins["internal"] = Double.Parse(fields[3], CultureInfo.InvariantCulture);
                                    }
                                    // <PAPERDEFAULT> -внешние отступы
                                    else if (fields[0] == "<PAPERDEFAULT>")
                                    {
                                        double new_val = Double.Parse(fields[3], CultureInfo.InvariantCulture);
                                        // x2
                                        if (margins["ext_left"] == 0 && margins["ext_right"] == 0 && !frame2_en)
                                        {
                                            // Without a second frame and with no left or right
                                            // margin from frames, the paper margin becomes all
                                            // four external margins, replacing any up or down
                                            // value set by the first frame.
                                            margins["ext_left"] = margins["ext_right"] = margins["ext_up"] =
                                                margins["ext_down"] = new_val;
                                        }
                                        if (frame2_en)
                                        {
                                            // With the second frame on, the paper margin is added
                                            // to every side and kept in "second". For example,
                                            // ext_left 15 plus 10 becomes 25, and "second" becomes
                                            // 10.
                                            margins["ext_left"] += new_val;
                                            margins["ext_right"] += new_val;
                                            margins["ext_up"] += new_val;
                                            margins["ext_down"] += new_val;
                                            margins["second"] = new_val;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(string.Format("On GetEnvMargins: {0}, stack: {1}", e.Message, e.StackTrace));
            }
            return margins;
        }
        /// <summary>
        /// Reads paper formats as "name,width,length" lines into a table keyed by name.
        /// Dictionary.Add throws on a repeated name, and the catch then returns the formats read
        /// before it.
        /// </summary>
        private Dictionary<string, Vector> GetPaperFormatTable()
        {
            Dictionary<string, Vector> paper_formats = new Dictionary<string, Vector>();
            try
            {
                string current_env = EnvironmentVariables.GetEnvironmentVariable("XS_PROFDB");
                if (string.IsNullOrEmpty(current_env)) TeklaStructuresSettings.GetAdvancedOption("XS_PROFDB", ref current_env);                
                string ini_file = Path.GetFullPath(Path.Combine(current_env, @"..\system\PaperSizesForDrawings.dat"));
                // Under a path containing "default", a missing system file is looked for next in a
                // fixed contractor subfolder, and after that in common\system.
                if (!File.Exists(ini_file) && ini_file.Contains("default"))
                {
                    ini_file = Path.GetFullPath(Path.Combine(current_env, @"..\system\concrete\CIP\contractor\PaperSizesForDrawings.dat"));
                }
                if (!File.Exists(ini_file))
                {
                    // search in user custom
                    ini_file = Path.GetFullPath(Path.Combine(current_env, @"..\..\common\system\PaperSizesForDrawings.dat"));
                }
                Trace.Write(string.Format("current_env: {0}, ini_file: {1}", current_env, ini_file));
                if (File.Exists(ini_file))
                {
                    using (StreamReader stReader = new StreamReader(ini_file))
                    {
                        string strLine;
                        string[] fields;
                        while ((strLine = stReader.ReadLine()) != null)
                        {
                            // Удаляем лишние пробелы/комментарии
                            strLine = strLine.Trim();
                            if (strLine.Length == 0 || strLine.StartsWith("//")) continue;
                            fields = strLine.Split(',');
                            if (fields.Length > 2) // Мы как минимум должны иметь 3 колонки...
                            {
                                if (!string.IsNullOrEmpty(fields[0]))
                                {
                                    //try parseDouble
                                    double paperWidth;
                                    double paperLength;
                                    // NumberStyles.Any with the invariant culture parses "841" or
                                    // "841.0" the same way on any machine. A line whose width or
                                    // length fails to parse is skipped.
                                    if (
                                        double.TryParse(fields[1], NumberStyles.Any, CultureInfo.InvariantCulture, out paperWidth) &&
                                        double.TryParse(fields[2], NumberStyles.Any, CultureInfo.InvariantCulture, out paperLength)
                                        )
                                    {
                                        paper_formats.Add(fields[0], new Vector(paperWidth, paperLength, 0));
                                        Trace.Write(string.Format("paper added W: {0}, h: {1}", paperWidth.ToString(), paperLength.ToString()));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(string.Format("On GetPaperFormatTable: {0}, stack: {1}", e.Message, e.StackTrace));
            }

            return paper_formats;
        }
        /// <summary>
        /// Prints the drawing through the command-line printer into sheetPath and then measures the
        /// resulting page. A zero vector is returned when the tool or the options file is missing
        /// or any step throws.
        /// </summary>
        private Vector UsePrintAsExternalProcess(Drawing drawing, string sheetPath)
        {
            Vector vector = new Vector();
            try
            {
                if (drawing.UpToDateStatus != Tekla.Structures.Drawing.DrawingUpToDateStatus.DrawingIsUpToDate)
                {
                    // Out-of-date drawings are updated first so the printed PDF matches the model.
                    m_DrawingHandler.UpdateDrawing(drawing);
                }
                // The printer is run with printActive:true, so this drawing must be the active
                // one. It stays active for the view reading in PringSheet.
                m_DrawingHandler.SetActiveDrawing(drawing, false);
                var evvirel_location = Utils.GetEvvirelLocation();
                var xmlPath = Path.Combine(evvirel_location, @"Bin\PdfPrintOptions.xml");
                var executablePath = Path.Combine(Tekla.Structures.Dialog.StructuresInstallation.BinFolder, @"applications\Tekla\Model\DPMPrinter\DPMPrinterCommand.exe");
                if (File.Exists(executablePath) && File.Exists(xmlPath))
                {
                    // For example, output path C:\out\S1.pdf gives out:"C:\out\S1.pdf". Paths are
                    // quoted so spaces in them survive argument splitting.
                    var arguments = string.Format(@"printActive:true printer:pdf paper:Auto out:""{0}"" settingsFile:""{1}""", sheetPath, xmlPath);
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = executablePath,
                        Arguments = arguments
                    };
                    Process proc = new Process
                    {
                        StartInfo = startInfo,
                    };
                    proc.Start();
                    // Waiting for exit guarantees the PDF is fully written before its size is
                    // read.
                    proc.WaitForExit();
                    vector = GettingSizeFromPDF_File(sheetPath);
                }
                else
                {
                    Trace.Write(string.Format("Warning! Can't find DPMPrinterCommand.exe in path: {0} or PdfPrintOptions.xml: {1}", executablePath, xmlPath));
                }
            }
            catch (Exception e)
            {
                Trace.Write(string.Format("On UsePrintAsExternalProcess: {0}, stack: {1}", e.Message, e.StackTrace));
            }
            return vector;
        }
        /// <summary>
        /// Callback target for the native library's log messages. The empty body drops them.
        /// </summary>
        private static void Log(bool error, IntPtr pStr)
        {
        }

        /// <summary>
        /// Runs the native calls in order: Init, Parse, OpenPage for page 0, GetPageExtents,
        /// CloseDocument. Deinit runs in finally once a document handle was obtained, and the path
        /// buffer is always freed.
        /// </summary>
        private Vector GettingSizeFromPDF_File(string sheetPath)
        {
            IntPtr handle = IntPtr.Zero;
            float width = 0.0f;
            float height = 0.0f;
            // The 32000 bytes match MAX_STRING in MarshalStringToNative, which relies on this size
            // for its bound.
            IntPtr handleStringBuffer = Marshal.AllocHGlobal(32000);
            try
            {
                if (File.Exists(sheetPath))
                {
                    int pagesCount = 0;
                    int test = 0;
                    // 224 and 175 are passed as the preview width and height, together with the
                    // static callbacks that stay alive for the process.
                    Lib_Init(224, 175, s_clockTickCallback, null, s_logCallback);
                    if (Lib_Parse_CStr(MarshalStringToNative(sheetPath, handleStringBuffer), ref handle, ref pagesCount, ref test) == 0)
                    {
                        IntPtr pageHandle = IntPtr.Zero;
                        if (Lib_OpenPage(handle, 0, ref pageHandle) == 0)
                        {
                            if (Lib_GetPageExtents(pageHandle, ref width, ref height) == 0)
                            {
                                // PDF page extents are in points, 72 to the inch, and dividing by
                                // 72/25.4 gives millimetres. For example, 1000 points become about
                                // 352.8 mm.
                                width /= 2.834645f;
                                height /= 2.834645f;
                            }
                            Lib_CloseDocument(handle);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SLog.Write("On GettingSizeFromPDF_File exception occurred: {0}", e.ToString());
            }
            finally
            {
                if (handle != IntPtr.Zero)
                    Lib_Deinit();
                if (handleStringBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(handleStringBuffer);
            }
            // Stays at (0,0) when the file is missing or any native step fails, which makes
            // PringSheet fall back to GetPaperSize.
            return new Vector(width, height, 0);
        }

        /// <summary>
        /// Fixed clock-tick callback for Lib_Init. It always reports 0.
        /// </summary>
        static int Dummy()
        {
            return 0;
        }

        /// <summary>
        /// Writes str as UTF-8 plus a terminating zero byte into the caller's buffer and returns
        /// that same pointer. The limit is counted in bytes, so text with non-ASCII characters fits
        /// fewer characters.
        /// </summary>
        private IntPtr MarshalStringToNative(string str, IntPtr handleStringBuffer)
        {
            // 32KB
            int MAX_STRING = 32000;
            if (str == null)
                throw new System.ArgumentNullException();
            // string.
            var chars = System.Text.Encoding.UTF8.GetBytes(str);
            // copy.
            if (chars.Length > MAX_STRING - 1)
                throw new Exception("String size is too large");

            Marshal.Copy(chars, 0, handleStringBuffer, chars.Length);
            // At most 31999 bytes are copied, so the terminator always lands inside the 32000-byte
            // buffer.
            Marshal.WriteByte(handleStringBuffer + chars.Length, 0);
            return handleStringBuffer;
        }
    }
}
