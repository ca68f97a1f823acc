/*
 * Lists the open sheets of the active Navisworks document for a selection dialog and exports them,
 * along with viewpoint sheets, into a VSHEETS collection. GetPreviewSheets builds PREV_SHEET
 * entries that carry thumbnail, name, id and GUID. The dialog marks which entries are chosen, and
 * ExportSheets later matches chosen sheets by GUID string through exportParams.string_sheets.
 * ExportSheets activates each sheet in turn so the current view, viewpoint and rendered pictures
 * it reads belong to that sheet, and at the end it switches back to a remembered sheet. toSCamera
 * turns the current viewpoint into the exporter's camera, moving from a Z-up to a Y-up frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using amazon.lib;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Comparison;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Plugins;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Evvirel
{
	/// <summary>
	/// Row model for one open sheet in the selection dialog. Name, Id and Guid stay null until they
	/// are filled from a SheetInfo, and IsChecked is set by the dialog when the user picks the
	/// sheet.
	/// </summary>
	public class PREV_SHEET
	{
        /// <summary>
        /// Starts with an empty thumbnail string and an unchecked state, so both have a defined
        /// value before a SheetInfo is copied in.
        /// </summary>
        public PREV_SHEET()
        {
            ThumbnailStr = String.Empty;
            IsChecked = false;
        }
        public string ThumbnailStr { get; set; }
        public bool IsChecked { get; set; }
        public String Name { get; set; }
        public string Id { get; set; }
        public String Guid { get; set; }
	}

    class Sheets
    {
        /// <summary>
        /// Walks the document's saved items and keeps each SheetInfo of type OpenSheet that has a
        /// non-empty thumbnail; open sheets without a thumbnail are left out of the list. Returns
        /// an empty collection when DocumentInfo is missing or nothing qualifies, never null.
        /// </summary>
        static public ObservableCollection<PREV_SHEET> GetPreviewSheets()
        {
            ObservableCollection<PREV_SHEET> sheets = new ObservableCollection<PREV_SHEET>();

            Autodesk.Navisworks.Api.DocumentInfo docSheets = Autodesk.Navisworks.Api.Application.ActiveDocument.DocumentInfo as Autodesk.Navisworks.Api.DocumentInfo;

            if (docSheets != null)
            {
                foreach (Autodesk.Navisworks.Api.SavedItem sheetInfo in docSheets.Children)
                {
                    Autodesk.Navisworks.Api.SheetInfo sheetInfo2 = sheetInfo as Autodesk.Navisworks.Api.SheetInfo;

                    if (sheetInfo2 != null)
                    {
                        if (sheetInfo2.SheetType == Autodesk.Navisworks.Api.SheetType.OpenSheet && !String.IsNullOrEmpty(sheetInfo2.Thumbnail))
                        {
                            PREV_SHEET sheetEx = new PREV_SHEET();
                            sheetEx.ThumbnailStr = sheetInfo2.Thumbnail;
                            sheetEx.Name = sheetInfo2.DisplayName;
                            sheetEx.Id = sheetInfo2.Id;
                            // Selections are stored and matched later by this GUID string, both by
                            // isSheetChecked and by the dialog's CheckRecursive.
                            sheetEx.Guid = sheetInfo.Guid.ToString();
                            sheets.Add(sheetEx);
                        }
                    }
                }
            }

            return sheets;
        }
        
        /// <summary>
        /// Linear search of the selected GUID strings using ordinal string equality. An empty list
        /// yields false, so with all_sheets off no open sheet is exported.
        /// </summary>
        private static Boolean isSheetChecked(Autodesk.Navisworks.Api.SheetInfo sheetInfo, List<String> selected_sheets)
        {
            foreach (String s in selected_sheets)
            {
                if (s == sheetInfo.Guid.ToString()) return true;
            }

            return false;
        }

        /// <summary>
        /// Fills vsheets with one viewpoint entry per Viewpoint sheet and one picture-backed sheet
        /// per chosen OpenSheet, then returns the same object. Two passes run over the document's
        /// children. The first only counts open sheets, so folders are prepared only when there is
        /// something to export. The second activates every sheet and exports it.
        /// </summary>
        static public VSHEETS ExportSheets(VSHEETS vsheets, vim.ExportParams exportParams, ProgressBar pb)
        {
            List<String> selected_sheets = exportParams.string_sheets;

            Autodesk.Navisworks.Api.DocumentInfo docSheets = Autodesk.Navisworks.Api.Application.ActiveDocument.DocumentInfo as Autodesk.Navisworks.Api.DocumentInfo;
            
            // Remembers the active sheet only when it is a viewpoint sheet. That sheet is restored
            // at the end, and its entry becomes homeGuid.
            String oldSheetId = String.Empty;
            if (Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveSheet.SheetType == SheetType.Viewpoint)
            {
                oldSheetId = Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveSheet.Id;
            }
            
            if (docSheets != null)
            {
                // The bar is sized from the selection list, not from the number of open sheets;
                // PerformStep runs once per chosen open sheet.
                pb.Maximum = selected_sheets.Count;
                pb.Begin("Export of sheets started");

                int sheetCount = 0;
                foreach (Autodesk.Navisworks.Api.SavedItem sheetInfo in docSheets.Children)
                {
                    Autodesk.Navisworks.Api.SheetInfo sheetInfo2 = sheetInfo as Autodesk.Navisworks.Api.SheetInfo;

                    if (sheetInfo2 != null)
                    {
                        if (sheetInfo2.SheetType == Autodesk.Navisworks.Api.SheetType.OpenSheet)
                        {
                            sheetCount++;
                        }
                    }
                }

                // Returns before any sheet has been activated, so nothing needs restoring and
                // PrepareSheetsFolders is not called.
                if (sheetCount == 0) // no sheets
                {
                    return vsheets; 
                }

                vsheets.PrepareSheetsFolders();
                
                // Reset so the second pass numbers open sheets from 1 in document order.
                sheetCount = 0;

                int itemPosition = -1;
                foreach (Autodesk.Navisworks.Api.SavedItem sheetInfo in docSheets.Children)
                {
                    Autodesk.Navisworks.Api.SheetInfo sheetInfo2 = sheetInfo as Autodesk.Navisworks.Api.SheetInfo;

                    if (sheetInfo2 != null)
                    {
                        // Every sheet is activated whatever its type, because the camera and
                        // pictures below are read from what is currently shown.
                        Autodesk.Navisworks.Api.Application.ActiveDocument.SetActiveSheet(sheetInfo2.Id);

                        if (sheetInfo2.SheetType == Autodesk.Navisworks.Api.SheetType.Viewpoint)
                        {
                            // When no viewpoint sheet was active at the start, the first viewpoint
                            // sheet with a thumbnail becomes both the restore target and the home
                            // entry.
                            if (String.IsNullOrEmpty(oldSheetId) && !String.IsNullOrEmpty(sheetInfo2.Thumbnail))
                            {
                                oldSheetId = sheetInfo2.Id;
                            }

                            // Position counts viewpoint sheets only, starting at 0; open sheets do
                            // not advance it.
                            itemPosition++;

                            // toSCamera(null) reads the current viewpoint, which is this sheet's
                            // view because the sheet was just activated.
                            var vpoint = new vim.SViewPoint
                            {
                                guid = sheetInfo.Guid.ToString(),
                                name = sheetInfo.DisplayName,
                                camera = toSCamera(null),
                                viewType = vim.SViewPoint.ViewType.ViewType_sheet,
                                itemPosition = itemPosition,
                                existBind = true,
                            };

                            vsheets.Add(vpoint);

                            if (oldSheetId == sheetInfo2.Id)
                            {
                                vsheets.Viewpoints.homeGuid = vpoint.guid;
                            }
                        }

                        if (sheetInfo2.SheetType == Autodesk.Navisworks.Api.SheetType.OpenSheet)
                        {
                            // Counts every open sheet, chosen or not, so the sheet number reflects
                            // its place among all open sheets. The third open sheet gets "A03"
                            // even if the first two were skipped, and the twelfth gets "A012".
                            sheetCount++;
                            if (exportParams.all_sheets || isSheetChecked(sheetInfo2, selected_sheets))
                            {
                                // Two pictures of the current view are rendered through the COM
                                // bridge: the first becomes the sheet image and the second its
                                // thumbnail.
                                object res0 = Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.CreatePicture(Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.CurrentView, null, 3295, null);
                                object res1 = Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.CreatePicture(Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.CurrentView, null, 248, 175);

                                stdole.IPictureDisp pic0 = (stdole.IPictureDisp)res0;
                                stdole.IPictureDisp pic1 = (stdole.IPictureDisp)res1;

                                Image img = null;
                                Image imgThumb = null;
                                // If a picture has no bitmap handle, the sheet is not added and no
                                // files are written, but the cancel check and progress step below
                                // still run.
                                if (pic0 != null && pic0.Handle != 0 && pic1.Handle != 0)
                                {
                                    IntPtr hbitmap = new IntPtr(pic0.Handle);
                                    IntPtr hbitmaph = new IntPtr(pic1.Handle);

                                    // The finally block disposes both GDI+ images even when saving
                                    // or reading properties throws; such an exception still
                                    // propagates out of the method.
                                    try
                                    {
                                    img = System.Drawing.Image.FromHbitmap(hbitmap);
                                    imgThumb = System.Drawing.Image.FromHbitmap(hbitmaph);

                                    // The file-safe display name and the sheet number go to
                                    // MakeSheetFilePath. id is the hash code of the sheet's id
                                    // string, and viewPorts starts empty.
                                    var savedSheet = new vim.SSheet(null, 0)
                                    {
                                        name = ralveto.Utils.GetValidFileName(sheetInfo.DisplayName),
                                        number = "A0" + sheetCount.ToString(),
                                        id = sheetInfo2.Id.GetHashCode(),
                                        sendToViewer = true,
                                        guid = sheetInfo.Guid.ToString(),
                                        viewPorts = new List<vim.SViewPort>(1)
                                    };

                                    savedSheet.desc = new vim.ObjectDescripData()
                                    {
                                        descriptions = new List<vim.EntryStringString>(),
                                     };

                                    // Copies each property that has a display string into
                                    // key/value descriptions. A property that throws is logged and
                                    // skipped, so the rest of the sheet still exports.
                                    foreach (Autodesk.Navisworks.Api.InfoPropertyCategory sc in sheetInfo2.PropertyCategories)
                                    {
                                        foreach (Autodesk.Navisworks.Api.DataProperty pc in sc.Properties)
                                        {
                                            try
                                            {
                                                if (pc.Value.IsDisplayString)
                                                {
                                                   savedSheet.desc.descriptions.Add(new vim.EntryStringString(){key = pc.DisplayName, value = pc.Value.ToDisplayString()});
                                                }
                                            }
                                            catch (System.Exception e)
                                            {
                                                Log.WriteError("Sheets export", e);
                                            }
                                        }
                                    }


                                    // Both files are written before the sheet is added, so vsheets
                                    // only gains sheets whose image and thumbnail were saved. The
                                    // thumbnail path is derived from the image path.
                                    string pathNewSheet = vsheets.MakeSheetFilePath(savedSheet);
                                    img.Save(pathNewSheet);
                                    // And make a thumb
                                    imgThumb.Save(vsheets.GetThumbPath(pathNewSheet));
                                    
                                    vsheets.Add(savedSheet);
                                    }
                                    finally
                                    {
                                        img?.Dispose();
                                        imgThumb?.Dispose();
                                    }
                                }
                                // Drops the references to the COM picture objects once the images
                                // built from their handles have been disposed.
                                pic0 = null;
                                pic1 = null;

                                // On cancel, the sheets exported so far are returned and the last
                                // visited sheet stays active.
                                if (pb.isCanceled) return vsheets;

                                pb.PerformStep($"Sheet has exported: {sheetInfo.DisplayName}");
                            }
                        }

                    }
                }
            }

            // Switches back to the remembered sheet; when there is none, the last sheet visited by
            // the loop stays active.
            if (!String.IsNullOrEmpty(oldSheetId))
            {
                Autodesk.Navisworks.Api.Application.ActiveDocument.SetActiveSheet(oldSheetId);
            }

            return vsheets;
        }

        /// <summary>
        /// Converts a Navisworks viewpoint into the exporter's camera; when given null, it uses the
        /// active document's current viewpoint.
        /// </summary>
        private static vim.CameraTransform toSCamera(Viewpoint viewpoint)
        {
            if (viewpoint == null)
            {
                _ = Application.ActiveDocument.ActiveView;
                viewpoint = (Viewpoint)Application.ActiveDocument.CurrentViewpoint;
            }

            var rot = viewpoint.Rotation;

            // The view rotation is applied to the axis (0, 0, -1) by multiplying rot, that axis
            // and the inverse of rot; the A, B and C parts of the product give the forward
            // direction.
            var d = new Rotation3D(0, 0, -1, 0);
            var rotd = Utils.MultiplyRotation3D(d, rot.Invert());
            var basedirtr = Utils.MultiplyRotation3D(rot, rotd);

            var direction = new Vector3D(basedirtr.A, basedirtr.B, basedirtr.C);

            // Up is built from the horizontal part of the direction, so roll is ignored; when there
            // is no horizontal part, the camera's own rotated up axis is used instead. For
            // direction (1, 0, 0): (1, 0, 0) turns to (0, -1, 0), and its cross with the direction
            // gives up (0, 0, 1).
            var up = new Vector3D(direction.X, direction.Y, 0);
            if (up.X == 0 && up.Y == 0)
            {
                var upr = Utils.MultiplyRotation3D(rot, Utils.MultiplyRotation3D(new Rotation3D(0, 1, 0, 0), rot.Invert()));
                up = new Vector3D(upr.A, upr.B, upr.C);
            }
            else
            {
            up = up.Normalize();
            up = new Vector3D(up.Y, -up.X, 0);
            up = up.Cross(direction);
            up = up.Normalize();
            }

            // Axes are mapped from the Navisworks Z-up frame to a Y-up frame as (-X, Z, -Y): a
            // position of (1, 2, 3) becomes (-1, 3, -2), and forward and up get the same mapping.
            // Field of view is fixed at 45 and scale at 1; only the projection type is taken from
            // the viewpoint.
            var sc = new vim.CameraTransform()
            {
                type = (viewpoint.Projection == ViewpointProjection.Perspective) ? vim.CameraTransform.CameraType.PERSPECTIVE : vim.CameraTransform.CameraType.ORTHOGRAPHIC,
                positionBind = new vim.Vector3d() { x = -viewpoint.Position.X, y = viewpoint.Position.Z, z = -viewpoint.Position.Y },
                forwardBind = new vim.Vector3() { x = (float)-direction.X, y = (float)direction.Z, z = (float)-direction.Y },
                upBind = new vim.Vector3() { x = (float)-up.X, y = (float)up.Z, z = (float)-up.Y },
                fov = 45,
                viewToWorldScale = 1f,
            };

            return sc;
        }
    }
}
