/*
 * Turns a JSON description of drawing sheets into sheet records for the viewer, each with its page
 * size read from the sheet's PDF and a list of viewports mapped into scene space. AddSheets walks
 * the SHEETS array and calls AddSheet for each entry. AddSheet resolves the PDF in the project's
 * sheet folder, gets the page extents from GetPdfSize, builds one viewport per port, requests a
 * thumbnail and adds the sheet. GetPdfSize drives the native library: it initialises, parses the
 * path written by MarshalStringToNative as null-terminated UTF-8, opens page 0, reads the extents,
 * closes and deinitialises.
 */
using System;
using System.Runtime.InteropServices;
using amazon.lib;
using System.IO;
using vim.Vimexp2;
using vimexp;
using LitJson;
using DorviLin;
using System.Text;
using System.Windows;

namespace Evvirel
{
    internal class SheetsExport
    {
        const string PDFRenderPlugin = "PDFRenderPlugin.dll";

        // Setting plugin path to native interop asembler
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Takes a preview size and three callbacks; GetPdfSize passes the clock and log callbacks
        /// and null for the second one.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Init")]
        static extern int Lib_Init(int previewWidth, int previewHeight, GetClockTickDelegate unused, ConvertRTLDelegate unused2, LogFuncDelegate logFunc);

        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_OpenPage")]
        static extern int Lib_OpenPage(IntPtr handle, int pageNumber, [In, Out]ref IntPtr pageHandle);

        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_CloseDocument")]
        static extern int Lib_CloseDocument(IntPtr handle);

        /// <summary>
        /// CharSet.None because the path arrives as a pointer to bytes already encoded by
        /// MarshalStringToNative. On success, the document handle and page count come back through
        /// the ref arguments.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Parse_CStr",
             CharSet = CharSet.None)]
        static extern int Lib_Parse_CStr(
            IntPtr pathStrHandle,
            [In, Out]ref IntPtr handle, [In, Out]ref int pagesCount, [In, Out]ref int test);

        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_GetPageExtents")]
        static extern int Lib_GetPageExtents(IntPtr pageHandle,
             [In, Out]ref float width, [In, Out]ref float height);

        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Deinit")]
        static extern int Lib_Deinit();

        private delegate int GetClockTickDelegate();
        private delegate int ConvertRTLDelegate(IntPtr pSrcBytes, ref int dataBytesLen);
        private delegate void LogFuncDelegate(bool error, IntPtr pStr);

        // Held for the process lifetime so native code keeps valid callback pointers.
        private static readonly GetClockTickDelegate s_clockTickCallback = Dummy;
        private static readonly LogFuncDelegate s_logCallback = Log;

        public static void AddSheets(string jstr, VSHEETS vsheets, ulong sceneId)
        {
            // Malformed JSON throws here, outside AddSheet's handler, so the exception reaches the
            // caller.
            JsonData jsheets = JsonMapper.ToObject(jstr);
            JsonData jsheetsArray = jsheets["SHEETS"];
            // Each sheet is handled on its own: a failure is logged and skipped inside AddSheet,
            // and the loop carries on.
            foreach (JsonData js in jsheetsArray)
            {
                SheetsExport.AddSheet(js, vsheets, sceneId);
            }
        }

        public static void AddSheet(JsonData jd, VSHEETS vsheets, ulong sceneId)
        {
            try
            {
                vim.SSheet sht = new vim.SSheet(null, 0);
                sht.name = (string)jd["NAME"];
                sht.number = (string)jd["NUMBER"];
                // id is the hash of the ID string, while guid keeps the ID text itself.
                sht.id = ((string)jd["ID"]).GetHashCode();
                sht.sendToViewer = true;
                sht.guid = (string)jd["ID"];
                sht.desc = new vim.ObjectDescripData();
                sht.desc.descriptions = new System.Collections.Generic.List<vim.EntryStringString>(0);
                sht.viewPorts = new System.Collections.Generic.List<vim.SViewPort>(1);
                // Every sheet is bound to the exporting scene through sceneBind and is marked to
                // be sent to the viewer.
                sht.existBind = true;
                sht.sceneBind = sceneId;
                // Only the file-name part of PATH is kept; the folder always comes from the
                // project's sheet folder.
                sht.TempFilePath = Path.Combine(Evvirel.vimexpProject.m_vib_project.GetSheetFolderPath(),
                    Path.GetFileName((string)jd["PATH"]));

                // The size is 0 by 0 when the PDF is missing or can't be read, and the outline
                // then collapses to a point.
                var size = GetPdfSize(sht.TempFilePath);
                sht.outline = new vim.BoundingBox2()
                {
                    maxPt = new vim.Vector2d() { x = size.x, y = size.y },
                    minPt = new vim.Vector2d() { x = 0, y = 0 }
                };

                // HEIGTH is the key as it is read. These two values are set against the page size
                // to centre the viewports.
                var resol_w = jd["WIDTH"].AsDouble();
                var resol_h = jd["HEIGTH"].AsDouble();
                bool planFlag = true;
                double offsetX, offsetY;

                foreach (JsonData port in jd["PORTS"])
                {
                    // ISPLAN2D selects between a plan viewport, placed by an offset origin on an
                    // identity transform, and any other viewport, which takes its rotation from
                    // MATRIX.
                    var planC = (bool)port["ISPLAN2D"];
                    if (planC)
                    {
                        // The crop box spans the whole page, with page width on X and page height
                        // on Z. For example, a 420 by 297 page gives pMax (420, 0, 297).
                        vim.Vector3d pMin = new vim.Vector3d() { x = 0, y = 0, z = 0 },
                            pMax = new vim.Vector3d() { x = size.x, y = 0, z = size.y };

                        vim.Transform_d trd = vim.Transform_d.CreateIdentity();
                        // The origin shifts by the port's left and bottom edges, negated, and
                        // rises by its elevation, all divided by SceneDesc.m_scale. For example,
                        // PLEFT 304.8 with a scale near 304.8 gives x of about -1.
                        trd.Orig = new vim.Vector3d()
                        {
                            x = -port["PLEFT"].AsDouble() / SceneDesc.m_scale,
                            y = (port["ELEVATION"].AsDouble() / SceneDesc.m_scale),
                            z = -port["PBOTTOM"].AsDouble() / SceneDesc.m_scale
                        };
                        var cropD = new vim.BoundingBoxXYZ()
                        {
                            minPt = new vim.Vector3d() { x =0, y = 0, z = 0 },
                            maxPt = pMax - pMin,
                            transform = trd
                        };

                        // Centres the sheet area within the page. A page 420 wide with WIDTH 400
                        // gives offsetX = 10, and the same offsets are added to both box corners.
                        offsetX = (size.x - resol_w) / 2;
                        offsetY = (size.y - resol_h) / 2;

                        double scale_p = port["PSCALE"].AsDouble();

                        // boxMin and boxMax are sheet coordinates, with the crop box's Z mapped to
                        // sheet Y; cropBoxScale is PSCALE divided by m_scale.
                        var vPort = new vim.SViewPort()
                        {
                            Id = (string)port["PNAME"],
                            cropBox = cropD,
                            boxMax = new vim.Vector3()
                            {
                                x = (float)pMax.x + (float)offsetX,
                                y = (float)pMax.z + (float)offsetY,
                                z = 0
                            },
                            boxMin = new vim.Vector3()
                            {
                                x = (float)pMin.x + (float)offsetX,
                                y = (float)pMin.z + (float)offsetY,
                                z = 0
                            },
                            cropBoxScale = (float)(scale_p / SceneDesc.m_scale)
                        };
                        sht.viewPorts.Add(vPort);
                    }
                    else
                    {
                        planFlag = false;
                        // With planFlag cleared just above, each conditional takes its second
                        // branch. boxMin comes from MIN_PTX and MIN_PTY, and boxMax adds the
                        // port's width (PRIGHT - PLEFT) and height (PTOP - PBOTTOM). For example,
                        // MIN_PTX 50 with PLEFT 10 and PRIGHT 110 spans x from 50 to 150.
                        vim.Vector3d boxMin = new vim.Vector3d()
                        {
                            x = planFlag ? port["PLEFT"].AsDouble() + (size.x / 2) : port["MIN_PTX"].AsDouble(),
                            y = 0,
                            z = planFlag ? port["PBOTTOM"].AsDouble() + (size.y / 2) : port["MIN_PTY"].AsDouble()
                        },
                            boxMax = new vim.Vector3d()
                            {
                                x = planFlag ? port["PRIGHT"].AsDouble() + (size.x / 2) : boxMin.x + (port["PRIGHT"].AsDouble() - port["PLEFT"].AsDouble()),
                                y = 0,
                                z = planFlag ? port["PTOP"].AsDouble() + (size.y / 2) : boxMin.z + (port["PTOP"].AsDouble() - port["PBOTTOM"].AsDouble())
                            };

                        JsonData matrix = port["MATRIX"];

                        // MATRIX holds nine numbers read as three axes of three components: the X
                        // axis from entries 0-2, Y from 3-5 and Z from 6-8.
                        vimexp.Vector3d xAxis = new vimexp.Vector3d() { x = matrix[0].AsDouble(), y = matrix[1].AsDouble(), z = matrix[2].AsDouble() };
                        vimexp.Vector3d yAxis = new vimexp.Vector3d() { x = matrix[3].AsDouble(), y = matrix[4].AsDouble(), z = matrix[5].AsDouble() };
                        vimexp.Vector3d zAxis = new vimexp.Vector3d() { x = matrix[6].AsDouble(), y = matrix[7].AsDouble(), z = matrix[8].AsDouble() };

                        var xform_rtol = vim.Transform_d.CreateIdentity();
                        // BasisX takes the x components, BasisY the z components and BasisZ the y
                        // components, each in X, Z, Y axis order with the signs flipped as
                        // written. Identity axes give BasisX (1,0,0), BasisY (0,1,0) and BasisZ
                        // (0,0,1).
                        xform_rtol.BasisX = new vim.Vector3d(xAxis.x, zAxis.x, yAxis.x);
                        xform_rtol.BasisY = new vim.Vector3d((-xAxis.z), zAxis.z, (-yAxis.z));
                        xform_rtol.BasisZ = new vim.Vector3d(xAxis.y, (-zAxis.y), yAxis.y);
                        var crop = new vim.BoundingBoxXYZ()
                        {
                            minPt = new vim.Vector3d() { x = 0, y = 0, z = 0 },
                            maxPt = boxMax - boxMin,
                            transform = xform_rtol
                        };

                        // The origin corner follows the view axes. A non-negative X-axis x picks
                        // BOX_LEFT and a negative one BOX_RIGHT; the sign of the X-axis z picks
                        // BOX_BOTTOM or BOX_TOP. Each is negated and divided by m_scale, while
                        // BOX_BACK is only divided.
                        var trl = new vim.Vector3d
                        {
                            x = (xAxis.x >= 0) ? -port["BOX_LEFT"].AsDouble() / SceneDesc.m_scale : -port["BOX_RIGHT"].AsDouble() / SceneDesc.m_scale,
                            y = port["BOX_BACK"].AsDouble() / SceneDesc.m_scale,
                            z = (xAxis.z >= 0) ? -port["BOX_BOTTOM"].AsDouble() / SceneDesc.m_scale : -port["BOX_TOP"].AsDouble() / SceneDesc.m_scale
                        };

                        // ELEVATION, scaled the same way, is added on top of BOX_BACK in Y.
                        crop.transform.Orig = new vim.Vector3d
                        {
                            x = (trl.x),
                            y = (trl.y) + (port["ELEVATION"].AsDouble() / SceneDesc.m_scale),
                            z = (trl.z)
                        };

                        double scale = port["PSCALE"].AsDouble();

                        // Reached with planFlag false, so the offsets are the centring ones, the
                        // same as in the plan branch.
                        if (planFlag)
                        {
                            offsetX = size.x - resol_w > 9 ? 4 : 0;
                            offsetY = 0;
                        }
                        else
                        {
                            offsetX = (size.x - resol_w) / 2;
                            offsetY = (size.y - resol_h) / 2;
                        }

                        var vPort = new vim.SViewPort()
                        {
                            Id = (string)port["PNAME"],
                            cropBox = crop,
                            boxMax = new vim.Vector3()
                            {
                                x = (float)boxMax.x + (float)offsetX,
                                y = (float)boxMax.z + (float)offsetY,
                                z = 0
                            },
                            boxMin = new vim.Vector3()
                            {
                                x = (float)boxMin.x + (float)offsetX,
                                y = (float)boxMin.z + (float)offsetY,
                                z = 0
                            },
                            cropBoxScale = (float)(scale / SceneDesc.m_scale),
                        };
                        sht.viewPorts.Add(vPort);
                    }
                }
                var shID = Path.GetFileNameWithoutExtension(sht.TempFilePath);
                // The thumbnail is named after the PDF file and stored under .thumbnails in the
                // sheet folder; for example, A1.pdf gives .thumbnails/A1.png. A preview is then
                // requested from the app master client.
                var thumbPath = Path.Combine(Evvirel.vimexpProject.m_vib_project.GetSheetFolderPath(),
                ".thumbnails", shID + ".png");
                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdRequestPreview(sht.TempFilePath, thumbPath);
                // Reached only after every step above succeeds; any exception skips the sheet and
                // logs it.
                vsheets.Add(sht);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("On AddSheet exception occurred: {0}", ex);
            }
        }

        /// <summary>
        /// Log callback handed to Lib_Init; messages from the library are discarded.
        /// </summary>
        private static void Log(bool error, IntPtr pStr)
        {
        }

        /// <summary>
        /// Returns the first page's extents divided by 2.834645; for example, 283.4645 by 141.73225
        /// gives 100 by 50. If the file is missing, or parsing or opening the page fails, the
        /// result is (0, 0).
        /// </summary>
        static private vimexp.Vector2 GetPdfSize(String sheetPath)
        {
            vimexp.Vector2 data;
            data.x = data.y = 0;
            IntPtr pageHandle = IntPtr.Zero;
            float ox = 0, oy = 0;
            // One 32000-byte native buffer holds the path for the whole call and is freed in
            // finally.
            IntPtr handleStringBuffer = Marshal.AllocHGlobal(32000);
            try
            {
                if (File.Exists(sheetPath))
                {
                    //Get full sheet size
                    int pCount = 0;
                    int test = 0;
                    // Initialised on every call, with a 224 by 175 preview size.
                    Lib_Init(224, 175, s_clockTickCallback, null, s_logCallback);
                    //Getting sheet Width and Height from pdf file
                    var r2 = Lib_Parse_CStr(MarshalStringToNative(sheetPath, handleStringBuffer), ref pageHandle, ref pCount, ref test);
                    // Each library call returns zero on success. After parsing, pageHandle holds
                    // the document, and page 0 is opened from it into pgHandle.
                    if (r2 == 0)
                    {
                        IntPtr pgHandle = IntPtr.Zero;
                        if (Lib_OpenPage(pageHandle, 0, ref pgHandle) == 0)
                        {
                            if (Lib_GetPageExtents(pgHandle, ref ox, ref oy) == 0)
                            {
                                ox = (ox / 2.834645f);
                                oy = (oy / 2.834645f);
                            }
                            Lib_CloseDocument(pageHandle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the library name with the exception, so a failure to load the native DLL
                // can be traced.
                SLog.Write("PDFRenderPlugin path as : {0}", PDFRenderPlugin);
                SLog.Write("On GettingSizeFromPDF_File exception occurred: {0}", ex.ToString());
            }
            finally
            {
                // Lib_Deinit runs only when the parse call has set pageHandle.
                if (pageHandle != IntPtr.Zero)
                    Lib_Deinit();
                if(handleStringBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(handleStringBuffer);
            }
            data.x = ox;
            data.y = oy;
            return data;
        }

        /// <summary>
        /// Clock callback for Lib_Init; it always reports 0.
        /// </summary>
        private static int Dummy()
        {
            return 0;
        }

        /// <summary>
        /// Writes str as UTF-8 into the caller's buffer with a trailing zero byte and returns that
        /// same pointer, so nothing new needs freeing. At most 31999 bytes fit, leaving room for
        /// the terminator; for example, an 8-byte path fills bytes 0 to 7 and byte 8 gets the zero.
        /// </summary>
        private static IntPtr MarshalStringToNative(string str, IntPtr handleStringBuffer)
        {
            const Int32 AsciiStringBufferSize = 32000;
            if (str == null)
            {
                throw new ArgumentNullException();
            }

            byte[] arrayDestination = System.Text.Encoding.UTF8.GetBytes(str);
            if (arrayDestination.Length > AsciiStringBufferSize - 1)
            {
                throw new Exception("String size is too large");
            }

            Marshal.Copy(arrayDestination, 0, handleStringBuffer, arrayDestination.Length);
            Marshal.WriteByte(handleStringBuffer + arrayDestination.Length, 0);

            return handleStringBuffer;
        }
    }
}
