/*
 * Walks a CAD model through the interactive steps of exporting it into a project. A project is
 * created or opened, a scene is picked or created, and the project is checked for scenes that are
 * too new. CAD scenes may then be merged, export options are chosen, and a series of checks runs
 * before doDoExport. Every step reports through a callback instead of a return value. The steps
 * share the instance fields project, cadScene, dbProjectLinkRec and moveImportToViewerArgs, whose
 * import_local.export_params holds the options being edited. A cancel ends the flow with end(-1)
 * or end(0), a renew or relink choice hands off to doRenew or selectNewOrExist, and UI and scene
 * updates are queued through MainThreadActions.Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Threading;
using DorviLin;
using amazon.lib;
using ralveto;
using ralveto.db;
using vim;
using LocResources;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
    public partial class Export
    {
        /// <summary>
        /// Decides whether the export may proceed given the project's other scenes, and calls
        /// answer(true) to continue or answer(false) after the user declines the empty-scenes
        /// dialog. If the selected scene already has body paths but no cloud copy, or if some other
        /// scene is missing from the cloud and cannot be edited, a warning is shown and answer is
        /// not called, so the calling chain stops at that warning. When every missing scene is
        /// editable, the user may confirm, and those scenes are removed before answer(true). For
        /// example, with scenes A (selected), B (in cloud) and C (not in cloud, editable),
        /// confirming removes C.
        /// </summary>
        void requestCheckExistScenes(Project.Cad selected_cad, Action<bool> answer)
        {
            // Pathes() counting above zero means the selected scene already has content, so
            // exporting into a scene that has no cloud copy is refused here.
            if (selected_cad.Body != null && selected_cad.Body.Pathes() > 0 && !selected_cad.IsCloudExist())
            {
                App.THIS.markersWindow.show_warning(Resources.The_project_is_set_to_have_view_only_scenes_on_the_cloud, "");
                return;
            }
            List<Project.Cad> cads = project.Prj4_GetCads();
            // With only one scene in the project, that scene is the selected one, so there are no
            // other scenes to check.
            if (cads.Count == 1)
            {
                answer(true);
                return;
            }
            // allInCloud stays true only if every other scene exists in the cloud; missingAreEditable
            // stays true only if every other scene missing from the cloud can still be edited.
            bool allInCloud = true;
            bool missingAreEditable = true;
            foreach (Project.Cad scene in cads)
            {
                // The selected scene is skipped by UUID, so only the other scenes affect both
                // flags. A scene that is present in the cloud never clears either flag.
                if (scene.UUID != selected_cad.UUID && !scene.IsCloudExist())
                {
                    allInCloud = false;
                    if (!project.IsEnableEdit(scene))
                        missingAreEditable = false;
                }
            }
            // Every other scene has a cloud copy, so nothing would be left empty and no dialog is
            // needed.
            if (allInCloud)
            {
                answer(true);
                return;
            }
            if (missingAreEditable)
            {
                // is_cad is false only for the NavisworksPlugIn, NavisworksViewer and
                // NavisworksWebExport app types, and it is passed to the dialog as its first
                // argument.
                bool is_cad = appCad.config.type != AppType.NavisworksPlugIn && appCad.config.type != AppType.NavisworksViewer && appCad.config.type != AppType.NavisworksWebExport;
                App.THIS.markersWindow.show_empty_scenes(is_cad, Resources.SomeScenesNotFoundLocal, (isOk) =>
                {
                    if (isOk)
                    {
                        // The scenes to drop are gathered into a separate list first, and Remove
                        // runs in a second loop, so no scene is removed while the scenes are still
                        // being selected. The filter repeats the one used to set allInCloud.
                        List<Project.Cad> rem = new List<Project.Cad>();
                        foreach (Project.Cad scene in cads)
                            if (scene.UUID != selected_cad.UUID && !scene.IsCloudExist())
                                rem.Add(scene);
                        foreach (Project.Cad scene in rem)
                            scene.Remove();
                    }
                    // answer receives the user's choice either way. Declining leaves every scene
                    // in place and reports false, which the callers log as a cancel and end with
                    // -1.
                    answer(isOk);
                });
                return;
            }
            // At least one scene missing from the cloud cannot be edited, so it cannot be removed.
            // The warning is shown and answer is not called.
            App.THIS.markersWindow.show_warning(Resources.The_project_is_set_to_have_view_only_scenes_on_the_cloud, "");
        }

        /// <summary>
        /// Builds the default options for the non-Navisworks app types: every listed flag is turned
        /// on, and all other ExportParams fields keep their default values. initExportParams may
        /// still clear model3d, sheets and views afterwards, according to the user's rights.
        /// </summary>
        ExportParams createDefaultParams()
        {
            return new ExportParams
            {
                model3d = true,
                render_appearance = true,
                overwrite_materials = true,
                sheets = true,
                all_sheets = true,
                views = true,
                rooms = true,
                grids = true,
                levels = true,
                overwrite_sheets_with_same_name = true,
            };
        }

        /// <summary>
        /// Prepares moveImportToViewerArgs.import_local.export_params before the options dialog
        /// opens and reports what that dialog may offer. access holds the rights to 3D, 2D and view
        /// export, and enablePositioning says whether the positioning choice is shown. Options the
        /// user has no right to are cleared in the params themselves, so a previously saved option
        /// cannot pass through unchanged. Positioning is always overwritten from the project's
        /// scene description, or set to POS_ShareCoords when no description exists. The method
        /// expects cadScene and project to be set already.
        /// </summary>
        void initExportParams(out exportAccessRights access, out bool enablePositioning)
        {
            access = new exportAccessRights();

            // Defaults are only built when no params exist yet. Params kept in a reused scene's
            // import_local keep the user's earlier choices, although the rights checks below still
            // apply to them.
            if (this.moveImportToViewerArgs.import_local.export_params == null)
            {
                AppType cad_app_type = this.appCad.config.type;
                if (cad_app_type == AppType.NavisworksPlugIn ||
                    cad_app_type == AppType.NavisworksViewer ||
                    cad_app_type == AppType.NavisworksWebExport)
                {
                    this.moveImportToViewerArgs.import_local.export_params = new ExportParams
                    {
                        model3d = true,
                        render_appearance = (this.appCad.config.type == AppType.NavisworksPlugIn),
                    };
                }
                else
                {
                    this.moveImportToViewerArgs.import_local.export_params = createDefaultParams();
                    // Sheet export starts in DWF format only when the host app reports DWF sheet
                    // support. Otherwise sheet_format keeps its default value.
                    if (HostApp.IsPluginSupportSheetsDwf(HostAppId(this.appCad.config.type)))
                        this.moveImportToViewerArgs.import_local.export_params.sheet_format = ExportParams.SheetFormat.DWF;
                }
            }

            // Rights are read for the current cadScene. 2D creation is checked per scene, while
            // the view right comes from a project-wide Marker operation.
            access.enable3d = project.IsEnableEdit(cadScene);
            access.enable2d = project.IsEnableCreate2d(cadScene);
            access.enableView = project.IsEnable(Marker.OP.CreateMarkerView);
            if (appCad.config.type == AppType.NavisworksPlugIn ||
                appCad.config.type == AppType.NavisworksViewer ||
                appCad.config.type == AppType.NavisworksWebExport)
            {
                // The Navisworks app types never get 2D or view export, whatever the project
                // rights allow.
                access.enable2d = false;
                access.enableView = false;
            }
            // Clearing the flags in the params keeps the dialog and the later export from using an
            // option the user may not have. For example, a user without edit rights on the scene
            // exports with model3d set to false even if saved params had it true.
            if (!access.enable3d)
                this.moveImportToViewerArgs.import_local.export_params.model3d = false;
            if (!access.enable2d)
                this.moveImportToViewerArgs.import_local.export_params.sheets = false;
            if (!access.enableView)
                this.moveImportToViewerArgs.import_local.export_params.views = false;

            // The project's scene description, when one exists, decides positioning, so every
            // export into the project uses the same positioning mode.
            Project.SceneDesc sceneDesc = project.Prj4_GetSceneDesc();
            if (sceneDesc == null)
                this.moveImportToViewerArgs.import_local.export_params.positioning = PositioningType.POS_ShareCoords;
            else
                this.moveImportToViewerArgs.import_local.export_params.positioning = sceneDesc.Data.positioning;

            // Only these six app types may offer a positioning choice.
            enablePositioning =
                (this.appCad.config.type == AppType.Editor3D ||
                this.appCad.config.type == AppType.Editor360 ||
                this.appCad.config.type == AppType.Editorphoto360 ||
                this.appCad.config.type == AppType.CADPlugIn ||
                this.appCad.config.type == AppType.Revit ||
                this.appCad.config.type == AppType.Archicad);

            // Positioning only affects the 3D model, so without 3D rights the choice is hidden.
            if (!access.enable3d)
                enablePositioning = false;
        }

        /// <summary>
        /// Opens the export options dialog and, from the user's choice, drives the rest of the
        /// export chain itself. A confirmed choice saves the options into the scene and link
        /// record, then runs checkExportOnlySelected, requestCheckExistScenes and checkBeforeExport
        /// in that order before doDoExport. A renew choice goes to doRenew, a cancel ends with -1,
        /// and a null result commits the branch through moveImportToViewer. markersWindow is
        /// disabled while the dialog is pending and re-enabled when the dialog returns.
        /// </summary>
        void requestExportOptions(Action<bool?, bool> answer)
        {
            exportAccessRights access;
            bool enablePositioning;
            initExportParams(out access, out enablePositioning);
            SLog.Write("RequestExport.Stage: requestExportOptions");
            App.THIS.markersWindow.IsEnabled = false;
            ExportParams exp_prms = this.moveImportToViewerArgs.import_local.export_params;
            // The wait message for reading views is only shown when 3D export is allowed and
            // either the view name or the view UUID is still empty.
            bool get_views = access.enable3d &&
                (string.IsNullOrEmpty(exp_prms.view) || string.IsNullOrEmpty(exp_prms.view_uuid));
            if (get_views)
            {
                App.THIS.markersWindow.show_wait(() => { }, MarkersWindow.WaitMessageId.GetViewes, false);
            }
            // doShowOptions matches the RPC callback signature but ignores both of its arguments.
            // It is invoked directly below with Ok and null.
            Action<RPC.Result, byte[]> doShowOptions = (RPC.Result res, byte[] data) => 
            {
                App.THIS.markersWindow.show_options(appCad, project.Title, exp_prms, null, access.enable3d, access.enable2d, access.enableView,
                    enablePositioning,
                    (bool? next_step, ExportParams export_params, bool renew) =>
                    {
                        App.THIS.markersWindow.IsEnabled = true;
                        // Renew takes priority over every other result and restarts through
                        // doRenew.
                        if (renew)
                        {
                            doRenew();
                            return;
                        }
                        if (next_step == true)
                        {
                            if (export_params == null)
                                throw new Exception(Resources.Error_Internal);
                            // The params from the dialog are applied with SetTo, with the stored
                            // import_local params as its argument. The checks and the export below
                            // all read the stored instance, not the dialog's copy.
                            export_params.SetTo(this.moveImportToViewerArgs.import_local.export_params);
                            // The scene update and the link write are queued through
                            // MainThreadActions, so they run there instead of inside the dialog
                            // callback. The chosen positioning is stored as an int on the link
                            // record before updateCadLink saves it.
                            MainThreadActions.Add(() =>
                            {
                            this.cadScene.ImportLocalUpdate(this.moveImportToViewerArgs.import_local, true);
                            dbProjectLinkRec.positioning = (int)this.moveImportToViewerArgs.import_local.export_params.positioning;
                            this.THIS.updateCadLink(dbProjectLinkRec);
                            // The checks are nested so that each one runs only after the previous
                            // one continues. only_selected from the first check is carried through
                            // to doDoExport.
                            checkExportOnlySelected(this.moveImportToViewerArgs.import_local.export_params, (bool next, bool only_selected) =>
                            {
                                if (next)
                                {
                                    requestCheckExistScenes(cadScene, (bool ok) =>
                                    {
                                        if (ok)
                                        {
                                            checkBeforeExport(this.moveImportToViewerArgs.import_local.export_params, (bool saveChanges, bool saveParams) =>
                                            {
                                                // saveParams is true when checkBeforeExport changed
                                                // the params, for example by turning point_cloud
                                                // off. The scene's import_local is saved again so
                                                // the stored options match what is actually
                                                // exported.
                                                if (saveParams)
                                                    cadScene.ImportLocalUpdate(this.moveImportToViewerArgs.import_local, true);
                                                MainThreadActions.Add(() =>
                                                {
                                                    // saveChanges false means a point-cloud retry, a
                                                    // refused disk-space dialog or an unsaved-changes
                                                    // cancel. All of these end the flow with -1, and the
                                                    // log text always reads unsaved changes.
                                                    if (saveChanges)
                                                    {
                                                        doDoExport(only_selected);
                                                    }
                                                    else
                                                    {
                                                        SLog.Write("RequestExport.Stage: export check unsaved changes cancel");
                                                        end(-1);
                                                    }
                                                });
                                            });
                                        }
                                        else
                                        {
                                            SLog.Write("RequestExport.Stage: export check exist scenes cancel");
                                            end(-1);
                                        }
                                    });
                                }
                                else
                                {
                                    SLog.Write("RequestExport.Stage: export only select cancel");
                                    end(-1);
                                }
                            });
                            });
                        }
                        else if (next_step == false)
                        {
                            if (export_params == null)
                                throw new Exception(Resources.Error_Internal);

                            // A cancel still requires params from the dialog: a null value here is
                            // treated as an internal error and throws instead of ending quietly.
                            SLog.Write("RequestExport.Stage: export options cancel");
                            end(-1);
                        }
                        else
                        {
                            // A null next_step commits the import branch through
                            // moveImportToViewer without running the export. The result is handled
                            // on the main thread: an error is shown and ends with -1, while
                            // success closes markersWindow and ends with 0.
                            THIS.moveImportToViewer(project, this.moveImportToViewerArgs, (ResultInfo resInfo, AppViewerMirrorClient viewer) =>
                            {
                                MainThreadActions.Add(() =>
                                {
                                    if (!resInfo.IsOk)
                                    {
                                        SLog.Write("commit changes error: {0}", resInfo.ToString());
                                        THIS.showError(resInfo);
                                        end(-1);
                                    }
                                    else
                                    {
                                        if (App.THIS.markersWindow != null)
                                            App.THIS.markersWindow.close();
                                        // When a viewer peer was returned, its PeerID goes out
                                        // with the success code through end_data. Otherwise a
                                        // plain end(0) is used.
                                        if (viewer != null)
                                            end_data(0, viewer.PeerID);
                                        else
                                            end(0);
                                    }
                                });
                            });
                        }
                    });
            };
            doShowOptions(RPC.Result.Ok, null);
        }

        /// <summary>
        /// Shows the night-export dialog and maps its result onto answer. export true gives
        /// answer(true, false) because relink is false at that point. A null export, meaning the
        /// dialog was closed, also gives answer(true, false), so the caller treats closing like
        /// acceptance. relink goes straight to doRenew without calling answer, and false ends with
        /// -1.
        /// </summary>
        void requestNightExport(Action<bool?, bool> answer)
        {
            exportAccessRights access;
            bool enablePositioning;
            initExportParams(out access, out enablePositioning);
            SLog.Write("RequestExport.Stage: requestNightExportOptions");
            App.THIS.markersWindow.IsEnabled = false;
            App.THIS.markersWindow.show_wait(() => { }, MarkersWindow.WaitMessageId.GetViewes, false);
            Action<RPC.Result, byte[]> doShowOptions = (RPC.Result res, byte[] data) =>
            {
                // The fourth argument is true when the project reference is not a cloud project.
                // import_local is passed in place of export_params, so the dialog works on the
                // whole import location.
                App.THIS.markersWindow.show_night(appCad, project.Title, this.moveImportToViewerArgs.import_local, !project.GetProjectReference().IsCloudProject(), null,
                    access.enable3d, access.enable2d, access.enableView, enablePositioning,
                    (bool? export, vim.ImportLocalLocation night_params, bool relink) =>
                    {
                        App.THIS.markersWindow.IsEnabled = true;
                        if (relink)
                        {
                            doRenew();
                            return;
                        }
                        if (export == true)
                        {
                            answer(export, relink);
                        }
                        else if (export == false)
                        {
                            SLog.Write("RequestExport.Stage: export night options cancel");
                            end(-1);
                        }
                        else
                        {
                            SLog.Write("RequestExport.Stage: export night options close");
                            answer(true, false);
                        }
                    });
            };
            doShowOptions(RPC.Result.Ok, null);
        }

        /// <summary>
        /// Asks whether the export should be limited to the host's current selection, and calls
        /// answer(continue, onlySelected). When no 3D model is exported, the selection does not
        /// matter and the export continues for everything. Any RPC failure, missing reply or
        /// unreadable reply also continues with the whole model. Only a reply that deserializes to
        /// true shows the selection dialog, which then calls answer itself.
        /// </summary>
        void checkExportOnlySelected(ExportParams exportParams, Action<bool, bool> answer)
        {
            if (!exportParams.model3d)
            {
                answer(true, false);
                return;
            }

            // The host RPC reply may arrive outside the main thread, so the decision is queued
            // through MainThreadActions before any UI is touched.
            appCad.rpc.request("rpcRequestIsSelected", null, (res, data) =>
            {
                MainThreadActions.Add(() =>
                {
                    if (res != global::DorviLin.RPC.Result.Ok)
                        answer(true, false);
                    else if (data != null)
                    {
                        try
                        {
                            // The reply is a serialized MsgArg whose bool value tells whether
                            // something is selected. A deserialization exception is logged and
                            // treated as nothing selected.
                            if (MsgArg.Deserialize(data).asBool.val)
                                App.THIS.markersWindow.show_selection(answer);
                            else
                                answer(true, false);
                        }
                        catch (Exception e)
                        {
                            SLog.Write(e.ToString());
                            answer(true, false);
                        }
                    }
                    else
                        answer(true, false);
                });
            });
        }

        /// <summary>
        /// Runs the checks that come right before the export and calls answer(saveChanges,
        /// saveParams). If the point-cloud check fails, the user either retries, which ends the
        /// flow through answer(false, false), or exports without the point cloud. That second
        /// choice turns point_cloud off and passes saveParams as true so the caller stores the
        /// changed params. The disk-size and unsaved-changes checks follow in both paths.
        /// </summary>
        void checkBeforeExport(ExportParams exportParams, Action<bool, bool> answer)
        {
            if (!checkPointCloudSupport(appCad, exportParams))
            {
                string Message = Resources.Warning_PointCloudRecapMissing;
                string DefaultAnswer = Resources.ExportWithoutPointCloud;
                App.THIS.markersWindow.show_retrycancel(Message, (MarkersWindow.OutOfMemoryRes res) =>
                {
                    // Retry does not run the check again here. It reports false, so the caller
                    // ends the flow and the user can start the export again.
                    if (res == MarkersWindow.OutOfMemoryRes.Retry)
                    {
                        answer(false, false);
                    }
                    else
                    {
                        exportParams.point_cloud = false;
                        checkExportDiskSizeAndUnsavedChanges(exportParams, true, answer);
                    }
                }, DefaultAnswer);
            }
            else
                checkExportDiskSizeAndUnsavedChanges(exportParams, false, answer);
        }

        /// <summary>
        /// Checks free disk space, then unsaved changes in the host, and calls answer(proceed,
        /// saveParams). saveParams is passed through unchanged from checkBeforeExport, except that
        /// the unsaved-changes cancel reports true. Both the disk-space "next" choice and the
        /// unsaved-changes Retry call this method again. That repeats both checks until they pass
        /// or the user cancels, each time through a new callback instead of a loop.
        /// </summary>
        void checkExportDiskSizeAndUnsavedChanges(ExportParams exportParams, bool saveParams, Action<bool, bool> answer)
        {
            // checkDiskSize returns null when there is enough space, and otherwise returns the
            // text for the disk-space dialog.
            string not_enough_size = checkDiskSize(project.Name, exportParams);
            if (not_enough_size != null)
            {
                App.THIS.markersWindow.show_disk_space(not_enough_size, (bool next) =>
                {
                    if (next)
                        checkExportDiskSizeAndUnsavedChanges(exportParams, saveParams, answer);
                    else
                        answer(false, false);
                });
                return;
            }

            // Unsaved host changes only matter for sheets taken from linked documents. Unless both
            // sheets and sheets_from_linked_docs are set, the export continues without asking the
            // host.
            if (!exportParams.sheets || !exportParams.sheets_from_linked_docs)
            {
                answer(true, saveParams);
                return;
            }

            appCad.rpc.request("rpcRequestIsUnsavedChanges", null, (RPC.Result res, byte[] data) =>
            {
                // An RPC failure, an empty reply or a false flag all count as no unsaved changes.
                // This callback is not queued to the main thread here, and the callers queue the
                // final decision themselves.
                if (res != global::DorviLin.RPC.Result.Ok || data == null || MsgArg.Deserialize(data).asBool.val == false)
                    answer(true, saveParams);
                else
                    App.THIS.markersWindow.show_retrycancel(Resources.Info_Export_UnsavedRevitChanges, (MarkersWindow.OutOfMemoryRes retryRes) =>
                    {
                        if (retryRes == MarkersWindow.OutOfMemoryRes.Retry)
                        {
                            checkExportDiskSizeAndUnsavedChanges(exportParams, saveParams, answer);
                        }
                        else
                        {
                            // Cancelling at the unsaved-changes prompt stops the export but still
                            // reports saveParams as true, so the options chosen so far are written
                            // back to the scene.
                            answer(false, true);
                        }
                    });
            });
        }

        /// <summary>
        /// Starts the export stage for the current exportType, using the shared cadScene and
        /// moveImportToViewerArgs. Other export types do nothing in this switch.
        /// </summary>
        void export()
        {
            SLog.Write("RequestExport.Stage: export");
            switch (exportType)
            {
                case ExportType.Export:
                    // For a plain export, requestExportOptions opens the options dialog and runs
                    // the whole chain from the dialog's callback.
                    requestExportOptions((bool? next_step, bool renew) =>
                    {
                        if (renew)
                        {
                            doRenew();
                            return;
                        }
                        if (next_step == true)
                        {
                            MainThreadActions.Add(() =>
                            {

                            cadScene.ImportLocalUpdate(this.moveImportToViewerArgs.import_local, true);
                            dbProjectLinkRec.positioning = (int)this.moveImportToViewerArgs.import_local.export_params.positioning;
                            this.THIS.updateCadLink(dbProjectLinkRec);
                            checkExportOnlySelected(this.moveImportToViewerArgs.import_local.export_params, (bool next, bool only_selected) =>
                            {
                                if (next)
                                {
                                    requestCheckExistScenes(cadScene, (bool ok) =>
                                    {
                                        if (ok)
                                        {
                                            checkBeforeExport(this.moveImportToViewerArgs.import_local.export_params, (bool saveChanges, bool saveParams) =>
                                            {
                                                if (saveParams)
                                                    cadScene.ImportLocalUpdate(this.moveImportToViewerArgs.import_local, true);
                                                MainThreadActions.Add(() =>
                                                {
                                                    if (saveChanges)
                                                    {
                                                        doDoExport(only_selected);
                                                    }
                                                    else
                                                    {
                                                        SLog.Write("RequestExport.Stage: export check unsaved changes cancel");
                                                        end(-1);
                                                    }
                                                });
                                            });
                                        }
                                        else
                                        {
                                            SLog.Write("RequestExport.Stage: export check exist scenes cancel");
                                            end(-1);
                                        }
                                    });
                                }
                                else
                                {
                                    SLog.Write("RequestExport.Stage: export only select cancel");
                                    end(-1);
                                }
                            });
                            });
                        }
                        else if (next_step == false)
                        {
                            SLog.Write("RequestExport.Stage: export options cancel");
                            end(-1);
                        }
                        else
                        {
                            THIS.moveImportToViewer(project, this.moveImportToViewerArgs, (ResultInfo res, AppViewerMirrorClient viewer) =>
                            {
                                MainThreadActions.Add(() =>
                                {
                                    if (!res.IsOk)
                                    {
                                        SLog.Write("commit changes error: {0}", res.ToString());
                                        THIS.showError(res);
                                        end(-1);
                                    }
                                    else
                                    {
                                        if (App.THIS.markersWindow != null)
                                            App.THIS.markersWindow.close();
                                        if (viewer != null)
                                            end_data(0, viewer.PeerID);
                                        else
                                            end(0);
                                    }
                                });
                            });
                        }
                    });
                    break;
                case ExportType.Night:
                    // Night export checks the project's other scenes before the night dialog
                    // opens. A refusal at that check ends with -1 and no dialog is shown.
                    requestCheckExistScenes(cadScene, (bool scene_ok) =>
                    {
                        if (scene_ok)
                        {
                            requestNightExport((bool? ok, bool relink) =>
                            {
                                if (relink)
                                {
                                    doRenew();
                                    return;
                                }
                                if (ok == true)
                                {
                                    nightOk();
                                }
                                else if (ok == false)
                                {
                                    SLog.Write("RequestExport.Stage: export night options cancel");
                                    end(-1);
                                }
                                else
                                {
                                    SLog.Write("RequestExport.Stage: export night options close");
                                    nightOk();
                                }
                            });
                        }
                        else
                        {
                            SLog.Write("RequestExport.Stage: export night check exist scenes cancel");
                            end(-1);
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// Collects the CAD-side model list and matches it against the project's scenes, then
        /// continues with export(). For the Max, Inventor and AutoCAD host ids, the data is
        /// requested from the host over RPC. Every other host gets a single model named after the
        /// file in cad_file_path. Unmatched scenes show the merge dialog first: declining ends with
        /// 0, and accepting applies the merge. The merge data is stored as
        /// import_local.scene_merge_params, or cleared when the scene has no link root.
        /// </summary>
        void merge_scenes()
        {
            SLog.Write("RequestExport.Stage: requestGetMergeData");
            App.THIS.markersWindow.IsEnabled = false;
            if (moveImportToViewerArgs == null)
            {
                SLog.Write("moveImportToViewerArgs is null");
            }
            else if (moveImportToViewerArgs.import_local == null)
            {
                SLog.Write("moveImportToViewerArgs.import_local is null");
            }
            // cad_host_app_id was set when the import location was created or reused, and it
            // decides below where the merge data comes from.
            int cadAddId = moveImportToViewerArgs.import_local.cad_host_app_id;
            Action<CadMergeData> doMerge = (CadMergeData cadMergeData) =>
            {
                // The merge is done on the main thread because doMerge may be called from an RPC
                // callback. markersWindow is re-enabled there before any dialog opens.
                MainThreadActions.Add(() =>
                {
                    App.THIS.markersWindow.IsEnabled = true;
                    // A scene without a linked root node has nothing to match against, so merging
                    // is skipped and any earlier merge params are cleared before export.
                    if (cadScene.link == null || cadScene.link.root == null)
                    {
                        SLog.Write("Merge scenes: No root VimedTreeNode");
                        this.moveImportToViewerArgs.import_local.scene_merge_params = null;
                        export();
                        return;
                    }
                    // Null merge data, for example after a failed deserialization, gives no
                    // merger, so the export goes ahead with null merge params. The third
                    // ScenesMerger argument is true only for the Max host id.
                    ScenesMerger sceneMerger = cadMergeData != null ? new ScenesMerger(cadScene, cadMergeData, (cadAddId == (int)vim.HostApp.Id.Max)) : null;
                    if (sceneMerger != null && sceneMerger.HasUnmatched)
                    {
                        SLog.Write("Merge scenes: Some cad scenes are unmatched with evvirel scenes, showing dialog...");
                        Action<bool> doMergeAccept = new Action<bool>((bool resMergeAccept) =>
                        {
                            // Declining the merge ends with 0 as a normal stop, not an error, and
                            // the export does not run.
                            if (!resMergeAccept)
                            {
                                end(0);
                                return;
                            }
                            sceneMerger.Merge();
                            this.moveImportToViewerArgs.import_local.scene_merge_params = cadMergeData;
                            export();
                        });
                        App.THIS.markersWindow.show_merge(sceneMerger.EvvirelScenes, sceneMerger.Cad2EvvirelMap, doMergeAccept);
                    }
                    else
                    {
                        this.moveImportToViewerArgs.import_local.scene_merge_params = cadMergeData;
                        export();
                    }
                });
            };

            // Only these three host ids take their merge data from the host.
            if (cadAddId == (int)vim.HostApp.Id.Max || cadAddId == (int)vim.HostApp.Id.Inventor || cadAddId == (int)vim.HostApp.Id.AutoCAD)
            {
                if (appCad == null)
                {
                    SLog.Write("appCad is null");
                }
                else if (appCad.rpc == null)
                {
                    SLog.Write("appCad.rpc is null");
                }
                appCad.rpc.request("rpcRequestGetMergeData", null, (RPC.Result res, byte[] data) =>
                    {
                        CadMergeData cadMergeData = null;
                        try
                        {
                            // A reply that cannot be deserialized is logged, and doMerge still
                            // runs with null so the flow carries on into export.
                            cadMergeData = CadMergeData.Deserialize(data);
                        }
                        catch (Exception ex)
                        {
                            SLog.Write(ex.ToString());
                        }
                        doMerge(cadMergeData);
                    });
            }
            else
            {
                // For the remaining hosts, a single model entry is built from the file name in
                // cad_file_path.
                string file_name = Path.GetFileName(moveImportToViewerArgs.import_local.cad_file_path);
                CadMergeData cadMergeData = new CadMergeData() { models = new List<CadModelMergeData>() { new CadModelMergeData() { file_name = file_name } } };
                doMerge(cadMergeData);
            }
        }

        /// <summary>
        /// Blocks the export when any scene in the project was made by a newer format, and
        /// otherwise continues to the export. A scene counts only when it has body paths, and it
        /// blocks when GetVimedVersion returns more than 43. For example, scenes at 40 and 44
        /// block, because 44 &gt; 43. A newly created scene goes straight to export() without
        /// merging, while an existing scene first runs merge_scenes. A blocked export shows the
        /// renew dialog, which leads to doRenew or end(-1).
        /// </summary>
        void checkVersionAndExport(bool new_cad)
        {
            bool ok = true;
            List<ralveto.Project.Cad> cads = project.Prj4_GetCads();
            if (cads.Count > 0)
            {
                int Vimed_3_2_version = 43;
                foreach (ralveto.Project.Cad scene in cads)
                {
                    if (scene.Body != null && scene.Body.Pathes() > 0 && Vimed_3_2_version < amazon.lib.Utils.GetVimedVersion(scene))
                    {
                        ok = false;
                        break;
                    }
                }
            }
            if (ok)
            {
                if (new_cad)
                    export();
                else
                    merge_scenes();
            }
            else
            {
                string text = string.Format(Resources.Info_ExportOutdatedVersion, project.Title);
                App.THIS.markersWindow.show_renew(text, (bool renew) =>
                {
                    if (renew)
                        doRenew();
                    else
                        end(-1);
                });
            }
        }

        /// <summary>
        /// Finds or creates the scene the CAD file exports into, and calls answer(result, scene,
        /// relink, new_cad). A scene the user may edit or add 2D to, and that was already imported
        /// locally from cad_file_path, is reused without asking. Otherwise the scene dialog opens
        /// when the user has rights to some scene or may create scenes. A user with no create
        /// rights gets the renew dialog. A project with no scenes and create rights gets a new
        /// scene directly. A null scene with an Ok result means the user cancelled.
        /// </summary>
        void requestSelectScene(AppType cad_app_type, string cad_id, string cad_file_path, string cad_model_name, Action<ResultInfo, Project.Cad, bool, bool> answer)
        {
            Project.Cad cadResult = null;
            bool new_cad = false;
            // step2 runs after a scene has been chosen, or when a new one is needed. A null
            // cadResult means a new scene must be created, and only that case sets new_cad.
            Action step2 = () =>
            {
                if (cadResult == null)
                {
                    cadResult = createCadScene(cad_app_type, cad_id, cad_file_path, cad_model_name);
                    if (cadResult == null)
                    {
                        answer(new ResultInfo(Result.BadArgument, "can't create cad scene", null), null, false, false);
                        return;
                    }
                    new_cad = true;
                }
                // A scene chosen in the dialog keeps the current import_local. A new location is
                // only built when none exists, with commit set to true.
                this.moveImportToViewerArgs.imported_cad_id = cadResult.id;
                if (this.moveImportToViewerArgs.import_local == null)
                    this.moveImportToViewerArgs.import_local = new ImportLocalLocation() { cad_host_app_id = (int)HostAppId(cad_app_type), cad_id = cad_id, cad_file_path = cad_file_path, commit = true };
                answer(ResultInfo.Ok, cadResult, false, new_cad);
            };
            List<ralveto.Project.Cad> cads = project.Prj4_GetCads();
            if (cads.Count > 0)
            {
                int scenes_with_rights = 0;
                foreach (ralveto.Project.Cad scene in cads)
                {
                    // Scenes are only counted, and only matched by file path, when the user may
                    // edit them or create 2D in them. A matching scene without those rights is
                    // ignored here.
                    if (project.IsEnableEdit(scene) || project.IsEnableCreate2d(scene))
                    {
                        scenes_with_rights++;
                        if (scene.IsLocalImported(cad_file_path))
                        {
                            cadResult = scene;
                            this.moveImportToViewerArgs.imported_cad_id = cadResult.id;
                            // The reused scene's own import_local is taken, so its saved export
                            // options carry over. Only the host id and cad id are updated to the
                            // current host.
                            this.moveImportToViewerArgs.import_local = cadResult.import_local;
                            if (this.moveImportToViewerArgs.import_local == null)
                                this.moveImportToViewerArgs.import_local = new ImportLocalLocation() { cad_host_app_id = (int)HostAppId(cad_app_type), cad_id = cad_id, cad_file_path = cad_file_path, commit = true };
                            else
                            {
                                this.moveImportToViewerArgs.import_local.cad_host_app_id = (int)HostAppId(cad_app_type);
                                this.moveImportToViewerArgs.import_local.cad_id = cad_id;
                            }
                            answer(ResultInfo.Ok, cadResult, false, false);
                            return;
                        }
                    }
                }
                // The scene dialog is offered when the user can use an existing scene or create a
                // new one. A null cad from the dialog means "create new", which step2 does.
                if (scenes_with_rights > 0 || project.IsEnableCreate3d() || project.IsEnableCreate2d(null))
                {
                    App.THIS.markersWindow.show_scene(project, cads, cad_app_type, cad_model_name, (bool next_step, Project.Cad cad, bool relink) =>
                    {
                        if (relink)
                        {
                            answer(ResultInfo.Ok, null, true, false);
                            return;
                        }
                        if (next_step)
                        {
                            cadResult = cad;
                            // Statistics record creating when no existing scene was picked, and
                            // linking otherwise.
                            Statistic.Add(cad == null ? StatActionType.OnCreateScene : StatActionType.OnLinkScene);
                            step2();
                        }
                        else
                            answer(ResultInfo.Ok, null, false, false);
                    });
                    return;
                }
            }
            {
                // Reached with no usable scene, or with no scenes at all. Without any create
                // rights, the only choices are renew (relink true) or cancel.
                if (!project.IsEnableCreate3d() && !project.IsEnableCreate2d(null))
                {
                    string text = string.Format(Resources.Info_ExportNotEnoughRightsAnything, project.Title);
                    App.THIS.markersWindow.show_renew(text, (bool renew) =>
                    {
                        if (renew)
                            answer(ResultInfo.Ok, null, true, false);
                        else
                            answer(ResultInfo.Ok, null, false, false);
                    });
                    return;
                }
            }
            // Reached when the user may create scenes and no scene was matched or offered, so a
            // new scene is created without a dialog.
            Statistic.Add(StatActionType.OnCreateScene);
            step2();
        }

        /// <summary>
        /// Opens an import branch for the current project, then selects the scene and hands it to
        /// checkVersionAndExport. A failure to create the branch is shown as an error and ends with
        /// -1.
        /// </summary>
        void selectScene()
        {
            SLog.Write("RequestExport.Stage: selectScene");
            moveImportToViewerArgs = doCreateBranch(project);
            if (moveImportToViewerArgs == null)
            {
                ResultInfo resInfo = new ResultInfo(Result.BadArgument, "Not create import branch", null);
                SLog.Write(resInfo.ToString());
                THIS.showError(resInfo);
                end(-1);
                return;
            }
            requestSelectScene(this.appCad.config.type, dbProjectLinkRec.cad_id, dbProjectLinkRec.cad_file_path, this.appCad.ModelName,
                (ResultInfo resInfo, Project.Cad cad, bool relink, bool new_cad) =>
                {
                    // Relink drops the current project: it clears the args, deletes the branch,
                    // clears the link record, disposes the project and cancels any pending
                    // database lock before returning to selectNewOrExist. Fields are nulled as
                    // they are released so nothing later uses a disposed project.
                    if (relink)
                    {
                        moveImportToViewerArgs = null;
                        THIS.doDeleteBranch(project);
                        dbProjectLinkRec = null;
                        project.Dispose();
                        project = null;
                        if (lockDBProgress != null)
                        {
                            lockDBProgress.CancelRequest();
                            lockDBProgress = null;
                        }
                        selectNewOrExist();
                        return;
                    }
                    // No scene means either an error, which is shown and ends with -1, or a user
                    // cancel, which ends with 0.
                    if (cad == null)
                    {
                        if (!resInfo.IsOk)
                        {
                            THIS.showError(resInfo);
                            end(-1);
                        }
                        else
                        {
                            SLog.Write("RequestExport.Stage: selectScene cancel");
                            end(0);
                        }
                        return;
                    }
                    // cadScene must be set before checkVersionAndExport, since initExportParams
                    // and merge_scenes read it.
                    this.cadScene = cad;
                    checkVersionAndExport(new_cad);
                });
        }

        /// <summary>
        /// Adds a scene to the project, named after the model's file name, with the CAD file name
        /// as its only body entry. It then creates the scene's local import location for the host.
        /// On success, moveImportToViewerArgs is pointed at the new scene and its location. When
        /// Prj4_AddCad returns null, the args are left as they were and null is returned.
        /// </summary>
        Project.Cad createCadScene(AppType cad_app_type, string cad_id, string cad_file_path, string model_name)
        {
            string file_name = Path.GetFileName(cad_file_path);
            Project.Cad cad = project.Prj4_AddCad(new List<string>() { file_name }, Path.GetFileName(model_name));
            if (cad != null)
            {
                // The host app id is stored as an int from HostAppId, which merge_scenes later
                // compares against HostApp.Id values.
                ImportLocalLocation import_local = cad.importLocalCreate((int)HostAppId(cad_app_type), cad_id, cad_file_path);
                this.moveImportToViewerArgs.imported_cad_id = cad.id;
                this.moveImportToViewerArgs.import_local = import_local;
            }
            return cad;
        }

        /// <summary>
        /// Creates a project named after the CAD model and continues by exportType: Link hands over
        /// the project reference, Markers and Clashes finish through their handlers, and every
        /// other type locks the database, opens a branch, creates a scene and exports. All types
        /// except Link record the CAD link first. The back choice returns to selectNewOrExist, and
        /// a null project ends with -1 on error or 0 on cancel.
        /// </summary>
        void createNew()
        {
            SLog.Write("RequestExport.Stage: createNew");
            // The default name stays if reading the model name throws.
            string prj_name = "New Project";
            try
            {
                prj_name = Path.GetFileNameWithoutExtension(appCad.ModelName);
            }
            catch
            { }
            THIS.requestCreateProject(prj_name, (ResultInfo createResInfo, Project prj, bool back) =>
            {
                if (back)
                {
                    selectNewOrExist();
                    return;
                }
                if (prj == null)
                {
                    if (!createResInfo.IsOk)
                    {
                        THIS.showError(createResInfo);
                        end(-1);
                    }
                    else
                    {
                        SLog.Write("RequestExport.Stage: createNew cancel");
                        end(0);
                    }
                    return;
                }
                project = prj;

                if (exportType != ExportType.Link)
                {
                    bool? isProjectOpen;
                    dbProjectLinkRec = THIS.updateCadLink(project.GetProjectReference().BucketName, project.GetProjectReference().FolderName, 0, appCad, out isProjectOpen);
                    if (exportType == ExportType.Markers || exportType == ExportType.Clashes)
                    {
                        // Statistics are recorded only when isProjectOpen has a value: true
                        // records both project creation and linking, and false records linking
                        // alone.
                        if (isProjectOpen != null)
                        {
                            if (isProjectOpen == true)
                                Statistic.Add(StatActionType.OnCreateProject);
                            Statistic.Add(StatActionType.OnLinkProject);
                        }
                    }
                }

                switch (exportType)
                {
                    // Link only needs the reference, so the project is disposed and cleared before
                    // link runs.
                    case ExportType.Link:
                        {
                            ProjectReference projectReference = project.GetProjectReference();
                            project.Dispose();
                            project = null;
                            link(projectReference);
                            break;
                        }
                    case ExportType.Markers:
                        {
                            markersOk();
                            break;
                        }
                    case ExportType.Clashes:
                        {
                            clashesOk();
                            break;
                        }
                    default:
                        // lockDBProgress is stored before the result is checked, so a later relink
                        // or renew can cancel the pending lock.
                        THIS.lockDB(prj.GetProjectReference(), (rpc_result, lockProgress) =>
                        {
                            lockDBProgress = lockProgress;

                            MainThreadActions.Add(() =>
                            {
                                if (rpc_result != RPC.Result.Ok)
                                {
                                    THIS.showError(rpc_result);
                                    end(-1);
                                    return;
                                }

                                // On the main thread, the viewer revision is selected before the
                                // branch is created, and the scene is then made from the link
                                // record just saved by updateCadLink.
                                project.Prj4_selectViewerRevision();
                                moveImportToViewerArgs = doCreateBranch(project);
                            if (moveImportToViewerArgs == null)
                            {
                                ResultInfo resInfo = new ResultInfo(Result.BadArgument, "Not create import branch", null);
                                SLog.Write(resInfo.ToString());
                                THIS.showError(resInfo);
                                end(-1);
                                return;
                            }
                            cadScene = createCadScene(this.appCad.config.type, dbProjectLinkRec.cad_id, dbProjectLinkRec.cad_file_path, this.appCad.ModelName);
                            if (cadScene == null)
                            {
                                THIS.showError(new ResultInfo(Result.BadArgument, "don't create cad scene", null));
                                end(-1);
                                return;
                            }

                                Statistic.Add(StatActionType.OnCreateScene);

                                // A freshly created project has only this new scene, so export()
                                // runs directly, skipping checkVersionAndExport and merge_scenes.
                                export();
                            });
                        });
                        break;
                }
            });
        }

        /// <summary>
        /// Shows the right dialog for a failed convert-and-sync step. An RPC failure gives a plain
        /// internal-error message. Inactive project, offline export, missing rights and a missing
        /// linked project give the renew dialog, which leads to doRenew or end(-1). Any other
        /// result gives the error dialog with renew. An unavailable network path gives a warning
        /// with the storage path and returns right away.
        /// </summary>
        void doConvertAndSyncErrorRenew(ProjectReference projectReference, RPC.Result rpcRes, ResultInfo resInfo)
        {
            string errorMessage = String.Empty;
            bool showExclamationMark = false;
            bool askRetryRenew = false;
            // An RPC error skips the result switch and sets neither flag, so it ends in the plain
            // show_error with no renew choice.
            if (rpcRes != global::DorviLin.RPC.Result.Ok)
                errorMessage = String.Format(Resources.Error_Internal + ". Rpc: {0}", rpcRes.ToString());
            else
            {
                switch (resInfo.res)
                {
                    case amazon.lib.Result.ProjectIsInactive:
                        errorMessage = Resources.Error_ProjectInactive;
                        askRetryRenew = true;
                        break;
                    // An unavailable path returns before the log line, so this case is not logged
                    // here.
                    case amazon.lib.Result.Unvailable:
                        errorMessage = String.Format(Resources.Error_NetworkPathUnavailable1, projectReference.LocalStoragePath);
                        App.THIS.markersWindow.show_warning(errorMessage, Resources.Error_NetworkPathUnavailable2);
                        return;
                    case amazon.lib.Result.CantExportOffline:
                        errorMessage = Resources.Error_CantExportOffline;
                        askRetryRenew = true;
                        break;
                    case amazon.lib.Result.PermissionDenied:
                        errorMessage = Resources.Error_NotEnoughRights;
                        askRetryRenew = true;
                        break;
                    case amazon.lib.Result.LinkedProjectNotExist:
                        errorMessage = Resources.Error_LinkedProjectNotFound;
                        askRetryRenew = true;
                        break;
                    // An unknown result code gets the error dialog, which still offers renew.
                    default:
                        errorMessage = String.Format(Resources.Error_Internal + ". {0}", resInfo.ToString());
                        showExclamationMark = true;
                        break;
                }
            }
            SLog.Write("RequestExport.Stage: doConvertAndSyncErrorRenew: {0}", errorMessage);
            if (askRetryRenew)
            {
                App.THIS.markersWindow.show_renew(errorMessage, (bool renew) =>
                {
                    if (renew)
                    {
                        doRenew();
                    }
                    else
                    {
                        end(-1);
                    }
                });
            }
            else if (showExclamationMark)
            {
                App.THIS.markersWindow.show_error_renew(errorMessage, (bool renew) =>
                {
                    if (renew)
                    {
                        doRenew();
                    }
                    else
                    {
                        end(-1);
                    }
                });
            }
            else
            {
                // A plain error dialog offers no choice, and the flow is not ended from here.
                App.THIS.markersWindow.show_error(errorMessage);
            }
        }

        /// <summary>
        /// Tells the user that the project's region differs from the login region. Renew restarts
        /// through doRenew, and anything else ends with -1.
        /// </summary>
        void otherRegion(string prjRegion, string loginRegion)
        {
            SLog.Write("RequestExport.Stage: otherRegion");
            App.THIS.markersWindow.show_region(prjRegion, loginRegion, (bool renew) =>
            {
                if (renew)
                    doRenew();
                else
                {
                    SLog.Write("RequestExport.Stage: otherRegion cancel");
                    end(-1);
                }
            });
        }
    }
    }
}
