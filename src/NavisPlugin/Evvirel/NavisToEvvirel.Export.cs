using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using amazon.lib;
using DorviLin;
using ralveto;
using vim;
using Application = Autodesk.Navisworks.Api.Application;

namespace Evvirel
{
    /// <summary>
    /// The plug-in's part that runs the exporter (vimexpProject, ViewPoints, Sheets): the model
    /// export, the sheet picker, night views, merge data, the view of a new issue, issues shown back
    /// in the view and the location of clash issues.
    /// </summary>
    public partial class NavisToEvvirel
    {
        #region issues

        /// <summary>The issue's camera and section planes: the current view, as the viewpoints export writes it.</summary>
        void MarkerOfView(SMarker marker)
        {
            double scale = Scale();
            var cam = ViewPoints.toSCameraCOM(Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.CurrentView);
            marker.camera = new SMarker.CameraTransform
            {
                type = cam.type == CameraTransform.CameraType.Orthogonal ? SMarker.CameraTransform.CameraType.Orthogonal : SMarker.CameraTransform.CameraType.Perspective,
                position_bind = cam.positionBind,
                forward_bind = cam.forwardBind,
                up_bind = cam.upBind,
                fov = cam.fov,
                viewToWorldScale = cam.viewToWorldScale,
                exist_bind = true,
            };
            marker.camera.position = marker.camera.position_bind.ToVector3();
            marker.camera.forward = marker.camera.forward_bind;
            marker.camera.up = marker.camera.up_bind;
            var planes = new List<SPlane>();
            SB17Tools.GetSection(planes, scale, true);
            marker.sectioncuts = planes.Select(p => new SMarker.Plane { normal = p.normalBind, dist = (float)p.distBind }).ToList();
        }

        /// <summary>Model units per foot of the open document (issues are written in the scene's scale, as the export writes it).</summary>
        static double Scale()
        {
            vimexp.Utils.UnitInfo.Create<Utils.UnitInfo>();
            return Utils.GetScale();
        }

        /// <summary>Shows an issue sent by the viewer: the view turns to its camera and takes its sections.</summary>
        public void disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            if (In.code != SMarkerApi.Code.MarkerView || In.marker == null || In.marker.camera == null || Application.ActiveDocument == null)
            {
                answer(new SMarkerApi { code = In.code, marker = In.marker, result = -1 });
                return;
            }
            double scale = Scale();
            var cam = In.marker.camera;
            var p = cam.position_bind;
            var f = cam.forward_bind;
            // Back from the viewer's axes (x, y, z) = (-X, Z, -Y) and scale to the model's.
            var eye = new Point3D(-p.x * scale, -p.z * scale, p.y * scale);
            var dir = new Vector3D(-f.x, -f.z, f.y).Normalize();
            var vp = Application.ActiveDocument.ActiveView.CreateViewpointCopy();
            vp.Position = eye;
            vp.Rotation = LookRotation(dir);
            Application.ActiveDocument.ActiveView.CopyViewpointFrom(vp, ViewChange.JumpCut);
            ViewPoints.SectionsExecute(In.marker.sectioncuts ?? new List<SMarker.Plane>(), true);
            answer(new SMarkerApi { code = In.code, marker = In.marker, result = 0 });
        }

        /// <summary>The camera rotation whose local -Z looks along dir, its up as near the model's +Z as can be.</summary>
        static Rotation3D LookRotation(Vector3D dir)
        {
            // Turn -Z onto dir about the axis -Z x dir (half-angle quaternion of the two unit vectors).
            var from = new Vector3D(0, 0, -1);
            double d = from.Dot(dir);
            if (d < -0.999999)
                return new Rotation3D(1, 0, 0, 0);
            var axis = from.Cross(dir);
            double w = 1 + d;
            double n = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z + w * w);
            return new Rotation3D(axis.X / n, axis.Y / n, axis.Z / n, w / n);
        }

        #endregion

        /// <summary>A clash issue's location: the clash centre and a camera on its enlarged box, in the viewer's axes and scale.</summary>
        void PlaceClash(SMarker marker, Autodesk.Navisworks.Api.Clash.ClashResult result, bool box_height_as_level, float clash_box_scale)
        {
            double scale = Scale();
            var c = result.Center;
            var item = marker.clash.items[0];
            item.center = new vim.Vector3 { x = (float)(-c.X / scale), y = (float)(c.Z / scale), z = (float)(-c.Y / scale) };
            marker.clash.items[0] = item;
            var box = ClashUtils.MakeBoundingBigger(result, box_height_as_level, clash_box_scale);
            var eye = new Vector3D(box.Max.X, box.Min.Y, box.Max.Z);
            var dir = (box.Center.ToVector3D() - eye).Normalize();
            marker.camera = new SMarker.CameraTransform
            {
                type = SMarker.CameraTransform.CameraType.Perspective,
                position_bind = new vim.Vector3d { x = -eye.X / scale, y = eye.Z / scale, z = -eye.Y / scale },
                forward_bind = new vim.Vector3 { x = (float)-dir.X, y = (float)dir.Z, z = (float)-dir.Y },
                up_bind = new vim.Vector3 { x = 0, y = 1, z = 0 },
                fov = 45,
                viewToWorldScale = 1,
                exist_bind = true,
            };
            marker.camera.position = marker.camera.position_bind.ToVector3();
            marker.camera.forward = marker.camera.forward_bind;
            marker.camera.up = marker.camera.up_bind;
        }

        #region export

        /// <summary>The saved viewpoints a night export can start from (the user picks one; the export selects it first).</summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetViews");
            var views = Application.ActiveDocument == null ? new List<string>() : ViewPoints.GetListofViewPoints();
            answer(ExportNightViewsAndWorksets.SerializeToBytes(new ExportNightViewsAndWorksets
            {
                views = views.Select(v => new ExportWorkset { name = v, uuid = v }).ToList(),
            }));
        }

        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetMergeData");
            var merge = new CadMergeData { models = new List<CadModelMergeData>() };
            if (Application.ActiveDocument != null)
                foreach (var root in Application.ActiveDocument.Models.RootItems)
                    merge.models.Add(Utils.GetModelMergeData(root));
            answer(CadMergeData.SerializeToBytes(merge));
        }

        /// <summary>The sheet picker: the document's sheets in the sheets window; the choice goes back as sheet ids.</summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ExportSheetsDialog args = ExportSheetsDialog.Deserialize(data);
            ExportParams ep = args.export_params;
            var window = new SheetsWindow(Sheets.GetPreviewSheets(), ep.string_sheets);
            bool? ok = window.ShowDialog();
            ep.string_sheets = window.SheetsList.Where(s => s.IsChecked).Select(s => s.Id).ToList();
            ep.all_sheets = false;
            answer(ExportSheetsDialog.SerializeToBytes(new ExportSheetsDialog { export_params = ep, is_cancel = ok != true }));
        }

        /// <summary>
        /// Runs on Navisworks' thread (AppCadMasterClient dispatches it). Every path answers once:
        /// directly when refused, otherwise through exportProgress.End with the final result.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            if (exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)Result.Error, error_message = "Protocol conflict" }));
                return;
            }
            ExportArgs export_args;
            try
            {
                export_args = ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)Result.Error, error_message = e.ToString() }));
                return;
            }
            exportProgress = new ProgressBar(this, answer, progress);
            ResultInfo res = ResultInfo.Ok;
            try
            {
                if (Application.ActiveDocument == null || Application.ActiveDocument.IsClear)
                    res = new ResultInfo(Result.NoData, "No model is open");
                else
                    res = Export3D(export_args);
            }
            catch (Exception e)
            {
                Log.WriteError("OnExport", e);
                res = new ResultInfo(Result.Error, string.Format("Export: exception: {0}", e.Message));
            }
            finally
            {
                exportProgress.End(res, null);
            }
        }

        ResultInfo Export3D(ExportArgs export_args)
        {
            ExportParams ep = export_args.export_params;
            ResultInfo res = ResultInfo.Ok;
            // A night export starts from the saved view the schedule names.
            if (export_args.is_night && !string.IsNullOrEmpty(ep.view))
                ViewPoints.SetEvvirelSchedulerView(ep.view);
            vimexpProject.InitProject(export_args);
            try
            {
                vsheets = new VSHEETS(vimexpProject.m_vib_project);
                vim.Vimexp2.InitialProject.planesExp = vsheets;
                // The current view is the home view; with "views" every saved viewpoint too. Its
                // section planes also clip the model export.
                ViewPoints.Export(vsheets, exportProgress, ep.views);
                if (ep.sheets && !exportProgress.isCanceled)
                    Sheets.ExportSheets(vsheets, ep, exportProgress);
                if (ep.model3d && !exportProgress.isCanceled)
                {
                    res = vimexpProject.StartExport(export_args, exportProgress, vsheets);
                    if (res.IsOk && !exportProgress.isCanceled)
                        WritePreview();
                }
                if (exportProgress.isCanceled)
                    res = new ResultInfo(Result.Cancel, "Export was canceled");
            }
            finally
            {
                // A failure from Close replaces an Ok result but never an earlier failure.
                var closed = vimexpProject.Close(!res.IsOk);
                if (res.IsOk && !closed.IsOk)
                    res = closed;
            }
            return res;
        }

        static void WritePreview()
        {
            using (var image = Application.ActiveDocument.GenerateImage(ImageGenerationStyle.Scene, 512, 384))
            using (var ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                ms.Position = 0;
                vim.Vimexp2.InitialProject.WritePreview(ms);
            }
        }

        #endregion
    }
}
