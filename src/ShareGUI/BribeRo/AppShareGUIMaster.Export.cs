/*
 * Runs a callback-driven dialog flow that exports or links the active document of a connected CAD
 * client to a shared project. The constructor stores its arguments and queues start, which checks
 * the client and shows the markers window, then goes through waitLogin to login and loginOn.
 * loginOn finds a project reference and passes it to selected, which goes either to link or to
 * checkLock and convertAndSync. selectExist and selectNewOrExist let the user pick a project, and
 * an old project version is routed through checkLock399 and convert2to4. Results from background
 * work are posted back through Viz.MainThreadActions, and every path finishes in end(0) or
 * end(-1), with state kept in shared fields such as project and dbProjectLinkRec.
 */
using System;
using System.Threading;
using System.Windows;


using DorviLin;
using Viz = vim;

namespace BribeRo
{
    partial class AppShareGUIMaster
    {
        public partial class Export
        {
            /// <summary>
            /// Stores the outer master (THIS), the CAD client, the owner window handle, the export
            /// type, an optional preselected project reference and the answer callback in fields
            /// for the later stages.
            /// </summary>
            public Export(
                AppShareGUIMaster THIS,
                AppCadMirrorClient appCad,
                IntPtr hwnd,
                ExportType exportType, 
                ralveto.ProjectReference _projectReference,
                Action<byte[]> answer)
            {
                this.THIS = THIS;
                this.appCad = appCad;
                this.hwnd = hwnd;
                this.exportType = exportType;
                this.arg_projectReference = _projectReference;
                this.answer = answer;
                
                // BeginInvoke only queues start on the WPF dispatcher at Normal priority, so the
                // constructor returns before any stage has run or any window is shown.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() => start()));
            }

            /// <summary>
            /// Asks THIS.tryUpdate to update the chosen project for this export type. The callback
            /// stores the lock progress at once, then posts all result handling through
            /// MainThreadActions, because the later steps touch the markers window and the shared
            /// fields.
            /// </summary>
            void convertAndSync(ralveto.ProjectReference projectReference)
            {
                SLog.Write("RequestExport.Stage: convertAndSync");

                THIS.tryUpdate(projectReference, exportType, false, (rpcRes, resInfo, lockProgress, prj) =>                
                {
                    lockDBProgress = lockProgress;
                    Viz.MainThreadActions.Add(() =>
                    {
                        // A null project has two meanings: a failed call (rpc result not Ok or
                        // resInfo not ok), which is an error, or a successful call with no
                        // project, which is treated as a cancel and ends with 0.
                        if (prj == null)
                        {
                            if (rpcRes != RPC.Result.Ok || resInfo.IsOk == false)
                            {
                                string info = string.Format("rpc: {0}, result: {1}", rpcRes.ToString(), resInfo);
                                SLog.Write("RequestExport.tryConvert2to4AndSync: error: {0}", info);
                                // When the markers window exists, the error goes to
                                // doConvertAndSyncErrorRenew; otherwise the export ends at once
                                // with -1.
                                if (App.THIS.markersWindow != null)
                                        doConvertAndSyncErrorRenew(projectReference, rpcRes, resInfo);
                                else
                                        end(-1);
                            }
			                else
			                {
                                SLog.Write("RequestExport.Stage: convertAndSync cancel");
                                end(0);
                            }
                        }
                        else
                        {
                            // The opened project is kept in a field so that clashesOk, markersOk
                            // or selectScene can work on it.
                            project = prj;

                            // For every type except Markers and Clashes, a Test branch must exist.
                            // Prj4_QueryLastRevision returns 0 when there is none, and
                            // CreateRevisionBranch is called; any other id is looked up by
                            // Prj4_SelectRevisonById.
                            if (exportType != ExportType.Markers && exportType != ExportType.Clashes)
                            {
                                int id = project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Test);
                                if (id != 0)
                                {
                                    var rev = project.Prj4_SelectRevisonById(id);
                                }
                                else
                                {
                                    project.CreateRevisionBranch(ralveto.db.ProjectBranchType.Test, true, true);
                                }
                            }

                            // Saves the link between the CAD document and the project with
                            // positioning -1. The link stage passes the user's positioning value
                            // here instead.
                            dbProjectLinkRec = THIS.updateCadLink(projectReference.BucketName, projectReference.FolderName, -1, appCad, out bool? dbProjectLinkIdNew4Clashes4Markers);

                            // Statistics are counted only for Markers and Clashes. A null flag
                            // records nothing, true records project_share and link_select, and
                            // false records only link_select.
                            if (exportType == ExportType.Markers || exportType == ExportType.Clashes)
                            {
                                if (dbProjectLinkIdNew4Clashes4Markers is not null)
                                {
                                    if (dbProjectLinkIdNew4Clashes4Markers == true)
                                    {
                                        amazon.lib.Statistic.Add(vim.StatActionType.rowf_project_share, 0);
                                    }
                                    amazon.lib.Statistic.Add(vim.StatActionType.rowf_link_select, 0);
                                }
                            }
                            // Clashes and Markers have their own completion handlers, and every
                            // other type goes on to scene selection.
                            switch (exportType)
                            {
                                case ExportType.Clashes: clashesOk(); break;
                                case ExportType.Markers: markersOk(); break;
                                default: selectScene(); break;
                            }
                        }
                    });
                });
            }

            /// <summary>
            /// If another host holds the "LockHostDB" lock on the project folder, the user is asked
            /// through show_lock. Confirming continues to convertAndSync, and refusing ends with
            /// -1. With no lock it continues directly.
            /// </summary>
            void checkLock(ralveto.ProjectReference projectReference)
            {
                SLog.Write("RequestExport.Stage: checkLock");
                if (THIS.appShare.IsLockHost("LockHostDB", THIS.projectFolder(projectReference)))
                {
                    App.THIS.markersWindow.show_lock(projectReference, "LockHostDB", (next) =>
                    {
                        if (next)
                        {
                            convertAndSync(projectReference);
                        }
                        else
                        {
                            SLog.Write("RequestExport.Stage: checkLock cancel");
                            end(-1);
                        }
                    });
                }
                else
                {
                    convertAndSync(projectReference);
                }
            }

            /// <summary>
            /// Positioning is offered only for Calc clients. It returns false when the project
            /// already holds a CAD that has paths (Pathes() &gt; 0) and was imported locally from
            /// the active document. For example, one such CAD with Pathes() equal to 3 makes Find
            /// return it, so the result is false. An empty ProjectPath or a caught exception gives
            /// true.
            /// </summary>
            bool AllowUserPositioning(ralveto.Project project)
            {
                var app = appCad;
                if (app.config.type != AppType.Calc)
                    return false;
                if (!string.IsNullOrEmpty(project.ProjectPath))
                {
                    try
                    {
                        var cad = project.Prj4_GetCads().Find(c => c.Body.Pathes() > 0 && c.IsLocalImported(app.documentActive));
                        return (cad == null);
                    }
                    catch (Exception e)
                    {
                        amazon.lib.Log.Write("ERROR at IsCadExportedToEvvirel.OpenProject : " + e);
                    }
                }
                return true;
            }

            /// <summary>
            /// Same rule as the Project overload, but the project is opened from the reference in a
            /// using block so it is disposed on every return. A cleared project gives true, and a
            /// project that does not allow the EditDecides operation gives false. An empty FilePath
            /// or an exception also gives true.
            /// </summary>
            bool AllowUserPositioning(ralveto.ProjectReference projectReference)
            {
                var app = appCad;
                if (app.config.type != AppType.Calc)
                    return false;
                if (!string.IsNullOrEmpty(projectReference.FilePath))
                {
                    try
                    {
                        using (var project = amazon.lib.RevisionControl.OpenProject(projectReference, true))
                        {
                            if (project.IsCleared)
                            {
                                amazon.lib.Log.Write("ERROR at AllowUserPositioning : Project IsCleared");
                                return true;
                            }
                            if (!project.IsEnable(vim.Marker.OP.EditDecides))
                                return false;
                            var cad = project.Prj4_GetCads().Find(c => c.Body.Pathes() > 0 && c.IsLocalImported(app.documentActive));
                            return (cad == null);
                        }
                    }
                    catch (Exception e)
                    {
                        amazon.lib.Log.Write("ERROR at IsCadExportedToEvvirel.OpenProject : " + e);
                    }
                }
                return true;
            }

            /// <summary>
            /// A null reference means no link target exists, so the empty-link dialog is shown:
            /// choosing to change calls doRenew, and closing ends with 0. Otherwise the positioning
            /// choice is prepared and the link dialog opens once the project title is known.
            /// </summary>
            void link(ralveto.ProjectReference projectReference)
            {
                SLog.Write("RequestExport.Stage: link {0}", projectReference != null ? projectReference.ToString() : "empty");
                if (projectReference == null)
                {
                    App.THIS.markersWindow.show_emptylink((change) =>
                    {
                        if (change)
                        {
                            doRenew();
                        }
                        else
			            {
                            SLog.Write("RequestExport.Stage: emptylink end");
                            end(0);
                        }
                    });
                    return;
                }

                // Computed once, this value decides whether the window shows the positioning
                // control, what value is saved and whether it is sent to the CAD client.
                bool enablePositioning = AllowUserPositioning(projectReference);

                // The window starts from the positioning stored in this document's existing link
                // record, or from 0 when there is no record.
                if (enablePositioning) //only calc app and no cad inserted
                {
                    // check previous value of positioning in the link of this document
                    ralveto.db.ProjectLink existingLink = THIS.findCadLink(appCad.config.custom_id, appCad.documentActive);
                    if (existingLink != null)
                    {
                        SLog.Write("Current positioning is: {0}", existingLink.positioning);
                        App.THIS.markersWindow.link_set_positioning(existingLink.positioning);
                    }
                    else
                    {
                        SLog.Write("No project link found. Positioning is default");
                        App.THIS.markersWindow.link_set_positioning(0);
                    }
                }

                // projectTitleAndPreview takes two callbacks. The title opens the link dialog, and
                // the preview bitmap is applied only while App.THIS and its markers window still
                // exist, because it can arrive after the window is gone.
                THIS.projectTitleAndPreview(projectReference, (title) =>
                    {
                        App.THIS.markersWindow.show_link(title, enablePositioning, (change, p) =>
                        {
                            // The dialog returns change plus the chosen positioning p. Change
                            // restarts through doRenew, and any other answer confirms the link.
                            if (change)
                            {
                                doRenew();
                            }
                            else
                            {
                                // Saves the link with p when positioning is enabled, otherwise
                                // with -1. The statistics use the same null/true/false rule as in
                                // convertAndSync.
                                dbProjectLinkRec = THIS.updateCadLink(projectReference.BucketName, projectReference.FolderName,
                                    enablePositioning ? p : -1, appCad, out bool? dbProjectLinkIdNew);
                                if (dbProjectLinkIdNew is not null)
                                {
                                    if (dbProjectLinkIdNew == true)
                                    {
                                        amazon.lib.Statistic.Add(vim.StatActionType.rowf_project_share, 0);
                                    }
                                    amazon.lib.Statistic.Add(vim.StatActionType.rowf_link_select, 0);
                                }

                                // Sends the chosen value to the CAD client as a serialized
                                // MsgArgInt through the "rpcActionSetPositioning" RPC action, so
                                // the client uses the same positioning that was saved in the link.
                                if (enablePositioning)
                                {
                                    MsgArgInt arg = new MsgArgInt() { val = p };
                                    appCad.rpc.action("rpcActionSetPositioning", MsgArgInt.SerializeToBytes(arg));
                                }

                                SLog.Write("RequestExport.Stage: link end");
                                end(0);
                            }
                        });
                    },
                    (bitmap) =>
                    {
                        if (App.THIS != null && App.THIS.markersWindow != null)
                            App.THIS.markersWindow.link_set_preview(bitmap);
                    }
                );
            }

            /// <summary>
            /// The region check comes first. When the project has a region id, the user's region is
            /// known and string.Compare reports the ids differ, the flow goes to otherRegion and
            /// stops here. Otherwise Link exports go to link and all other types go to the lock
            /// check.
            /// </summary>
            void selected(ralveto.ProjectReference projectReference)
            {
                SLog.Write("RequestExport.Stage: selected");

                string regionId = THIS.projectRegion(projectReference);
                if (!string.IsNullOrEmpty(regionId) && App.ShareGUI.usr.region != null && string.Compare(regionId, App.ShareGUI.usr.region.id) != 0)
                {
                    otherRegion(regionId, App.ShareGUI.usr.region.id);
                }
                else
                {
                    if (exportType == ExportType.Link)
                    {
                        link(projectReference);
                    }
                    else
                    {
                        checkLock(projectReference);
                    }
                }
            }

            /// <summary>
            /// Shows the conversion prompt with two flags. back returns to project selection
            /// whatever ok is. Without back, a false ok ends with 0 and a true ok continues to
            /// selected with the same reference.
            /// </summary>
            void convert2to4(ralveto.ProjectReference projectReference)
            {
                SLog.Write("RequestExport.Stage: convert2to4");
                App.THIS.markersWindow.show_convert((ok, back) =>
                {
                    if (back)
                    {
                        selectExist();
                    }
                    else
			        {
                        if (!ok)
                        {
                            SLog.Write("RequestExport.Stage: convert2to4 cancel");
                            end(0);
                        }
                        else
			            {
                            selected(projectReference);
                        }
                    }
                });
            }

            /// <summary>
            /// Same pattern as checkLock but for the "LockHostProject" key, and it leads to the
            /// conversion prompt instead of the update.
            /// </summary>
            void checkLock399(ralveto.ProjectReference projectReference)
            {
                SLog.Write("RequestExport.Stage: checkLock399");
                if (THIS.appShare.IsLockHost("LockHostProject", THIS.projectFolder(projectReference)))
                {
                    App.THIS.markersWindow.show_lock(projectReference, "LockHostProject", (next) =>
                    {
                        if (next)
                        {
                            convert2to4(projectReference);
                        }
                        else
                        {
                            SLog.Write("RequestExport.Stage: checkLock399 cancel");
                            end(-1);
                        }
                    });
                }
                else
                {
                    convert2to4(projectReference);
                }
            }

            /// <summary>
            /// Reports through answer whether the project is older than version v4.00. The
            /// comparison is string.Compare, so "v3.99" gives needed = true and "v4.00" gives
            /// false. Any failure reports needed = false with the error result.
            /// </summary>
            void checkNeededConvert2to4(ralveto.ProjectReference projectReference, Action<amazon.lib.ResultInfo, bool> answer)
            {
                try
                {
                    // list of projects is mostly for synchronized; but not for exports clashes and makers
                    if (!string.IsNullOrEmpty(projectReference.BucketName) &&
                            (amazon.lib.Web.IsConnected == true ||
                            (exportType != ExportType.Clashes &&
                            exportType != ExportType.Markers) || string.IsNullOrEmpty(projectReference.FilePath)))
                    {
                        // The server query runs on a thread-pool thread, so answer is called off
                        // the UI thread. The local branch calls answer on the calling thread,
                        // which is why callers post the result to MainThreadActions.
                        ThreadPool.QueueUserWorkItem(_state =>
                        {
                            try
                            {
                                amazon.lib.BelbevikProjectInfo projectInfo;
                                var res = amazon.lib.RevisionControl.GetProjectInfo(projectReference, out projectInfo);
                                // A result other than Ok is passed on unchanged with needed =
                                // false, and projectInfo is not read.
                                if (res.res != amazon.lib.Result.Ok)
                                {
                                    answer(res, false);
                                }
                                else
                                {
                                    answer(amazon.lib.ResultInfo.Ok, string.Compare(projectInfo.revision.desc.projectVersion, "v4.00") < 0);
                                }
                            }
                            catch (Exception e)
                            {
                                SLog.Write(e.ToString());
                                answer(new amazon.lib.ResultInfo(amazon.lib.Result.ResultExceptionError), false);
                            }
                        });
                    }
                    else
                    {
                        bool isMustBe399 = false;
                        // A cleared project leaves isMustBe399 false, so no conversion is
                        // requested for it.
                        using (ralveto.Project project = ralveto.Project.Open(projectReference.FilePath, projectReference.BucketName, true))
                        {
                            if (project.IsCleared == false)
                            {
                                isMustBe399 = string.Compare(project.Params.version, "v4.00") < 0;
                            }
                        }
                        answer(amazon.lib.ResultInfo.Ok, isMustBe399);
                    }
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                    answer(new amazon.lib.ResultInfo(amazon.lib.Result.ResultExceptionError), false);
                }
            }

            /// <summary>
            /// requestProject returns a three-state ok: true means a project was picked, false
            /// means go back to the new-or-existing choice, and null means cancel, which ends with
            /// 0.
            /// </summary>
            void selectExist()
            {
                SLog.Write("RequestExport.Stage: selectExist");
                THIS.requestProject(hwnd, (projectItem, ok) =>
                {
                    if (ok == true)
                    {
                        // A wait screen is shown while the version is checked, and its callback
                        // ends with -1. The Link type skips the version check and goes straight to
                        // link.
                        App.THIS.markersWindow.show_wait(() =>
                        {
                            end(-1);
                        }, MarkersWindow.WaitMessageId.CheckVersion, true);
                        if (exportType == ExportType.Link)
                        {
                            link(projectItem.Reference);
                        }
                        else {
                            checkNeededConvert2to4(projectItem.Reference, (amazon.lib.ResultInfo res, bool needed) =>
                            {
                                // The check result comes back on either thread, so it is posted to
                                // MainThreadActions. An error is shown and ends with -1. An old
                                // version goes through the project lock and conversion, and a
                                // current one goes to selected.
                                Viz.MainThreadActions.Add(() =>
                                {
                                    if (res.res != amazon.lib.Result.Ok)
                                    {
                                        THIS.showError(res);
                                        end(-1);
                                    }
                                    else 
                                    {
                                        if (needed)
                                        {
                                            checkLock399(projectItem.Reference);
                                        }
                                        else
                                        {
                                            selected(projectItem.Reference);
                                        }
                                    }
                                });
                            });
                        }
                    }
                    else if (ok == false)
                    {
                        selectNewOrExist();
                    }
                    else
                    {
                        SLog.Write("RequestExport.Stage: selectExist cancel");
                        end(0);
                    }
                });
            }

            /// <summary>
            /// A null result cancels with 0, true goes to createNew and false to selectExist.
            /// Because selectExist can come back here, the user can switch between the two dialogs
            /// several times.
            /// </summary>
            void selectNewOrExist()
            {
                SLog.Write("RequestExport.Stage: selectNewOrExist");
                App.THIS.markersWindow.show_new_or_exist((res) =>
                {
                    if (res == null)
                    {
                        SLog.Write("RequestExport.Stage: selectNewOrExist cancel");
                        end(0);
                    }
                    else if (res == true)
                    {
                        createNew();
                    }
                    else
                    {
                        selectExist();
                    }
                });
            }

            /// <summary>
            /// A reference passed to the constructor is used as is. Without one, the stored link
            /// record for this client's custom_id and active document is used, if it exists.
            /// </summary>
            void loginOn()
            {
                App.THIS.markersWindow.updateSignControl();
                SLog.Write("RequestExport.Stage: loginOn");

                if (arg_projectReference != null)
                {
                    selected(arg_projectReference);
                }
                else
                {
                    dbProjectLinkRec = THIS.findCadLink(appCad.config.custom_id, appCad.documentActive);
                    if (dbProjectLinkRec != null)
                    {
                        // A record whose cad_id differs from the client's current custom_id is
                        // updated and saved before it is resolved.
                        if (string.Equals(dbProjectLinkRec.cad_id, appCad.config.custom_id) == false)
                        {
                            dbProjectLinkRec.cad_id = appCad.config.custom_id;
                            THIS.updateCadLink(dbProjectLinkRec, out bool? dbProjectLinkIdNew, out bool dbProjectLinkUpdate);
                        }

                        //Record with file path:
                        //I - if link is exist than ok - go with projectReference as exists.
                        //B - if project's bucket name is exist than link bucket name (Record - "existing project")

                        //Record with bucket name:
                        //O - if link is exist (backward) than ok - go with projectReference as exists.
                        //E - if link to project with bucket name not found for requested reference than go to choose new/existing project
                        //    if also found project with file path than link bucket name (Record - "existing bucket")

                        bool renrelor_okay = true;

                        try
                        {
                            string folderPath = null;
                            // The local folder path is built from the working folder only when the
                            // record has a folder name; otherwise the bucket-only branch below
                            // applies.
                            if (string.IsNullOrEmpty(dbProjectLinkRec.folderName) == false)
                            {
                                folderPath = System.IO.Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, dbProjectLinkRec.folderName);
                            }
                            if (string.IsNullOrEmpty(folderPath) == false)
                            {
                                if (System.IO.Directory.Exists(folderPath) == true)
                                {
                                    // A folder that exists with no bucket name must open as a
                                    // project. Its bucket name, if any, is copied into the record
                                    // and saved, and the project is disposed. A folder that exists
                                    // with a bucket name needs no change.
                                    if (string.IsNullOrEmpty(dbProjectLinkRec.bucketName) == true) //I)                                        
                                    {
                                        var project = ralveto.Project.TryOpen(ralveto.ProjectReference.MakeFilePath(dbProjectLinkRec.folderName), null, true);
                                        if (project != null)
                                        {
                                            if (string.IsNullOrEmpty(project.Params.bucketName) == false)
                                            {
                                                dbProjectLinkRec.bucketName = project.Params.bucketName;
                                                THIS.updateCadLink(dbProjectLinkRec, out bool? dbProjectLinkIdNew, out bool dbProjectLinkUpdate);
                                            }
                                            project.Dispose();
                                        }
                                        else
                                        {
                                            renrelor_okay = false;
                                        }
                                    }
                                }
                                else
                                {
                                    // A missing folder with a bucket name is redirected to a
                                    // folder named after the bucket when that folder exists. If
                                    // the bucket folder is missing too, the record is still kept
                                    // as valid.
                                    if (string.IsNullOrEmpty(dbProjectLinkRec.bucketName) == false) //O)
                                    {
                                        string bucketPath = System.IO.Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, dbProjectLinkRec.bucketName);
                                        if (System.IO.Directory.Exists(bucketPath) == true)
                                        {
                                            dbProjectLinkRec.folderName = dbProjectLinkRec.bucketName;
                                            THIS.updateCadLink(dbProjectLinkRec, out bool? dbProjectLinkIdNew, out bool dbProjectLinkUpdate);
                                        }
                                    }
                                    else
                                    {
                                        renrelor_okay = false;
                                    }
                                }
                            }
                            else if (string.IsNullOrEmpty(dbProjectLinkRec.bucketName) == false)
                            {
                                string bucketPath = System.IO.Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, dbProjectLinkRec.bucketName);
                                if (System.IO.Directory.Exists(bucketPath) == true)
                                {
                                    dbProjectLinkRec.folderName = dbProjectLinkRec.bucketName;
                                    THIS.updateCadLink(dbProjectLinkRec, out bool? dbProjectLinkIdNew, out bool dbProjectLinkUpdate);
                                }
                            }
                            else
                            {
                                renrelor_okay = false;
                            }
                        }
                        catch (Exception e)
                        {
                            SLog.Write(e.ToString());
                            renrelor_okay = false;
                        }

                        if (renrelor_okay == true)
                        {
                            // The reference combines the record's bucket name, which may be empty,
                            // with a file path built from its folder name, which may have just
                            // been redirected to the bucket folder.
                            selected(new ralveto.ProjectReference(dbProjectLinkRec.bucketName, ralveto.ProjectReference.MakeFilePath(dbProjectLinkRec.folderName)));
                        }
                        else
			            {
                            // The record is deleted and the field cleared so that no later stage
                            // reuses the stale link. Link exports then show the empty-link dialog,
                            // and other types offer a new or existing project.
                            THIS.deleteCadLink(dbProjectLinkRec);
                            dbProjectLinkRec = null;

                            if (exportType == ExportType.Link)
                            {
                                link(null);
                            }
                            else
                            {
                                selectNewOrExist();
                            }
                        }
                    }
                    else
                    {
                        // No stored record: the same fallback as for an invalid record, without
                        // anything to delete.
                        if (exportType == ExportType.Link)
                        {
                            link(null);
                        }
                        else
			            {
                            selectNewOrExist();
                        }
                    }
                }
            }

            /// <summary>
            /// Shows the login dialog. A false result ends with -1, and any other result continues
            /// as logged in.
            /// </summary>
            void login()
            {
                SLog.Write("RequestExport.Stage: login");
                App.THIS.markersWindow.show_login((res_login) =>
                {
			        if (res_login == false)
			        {
                        end(-1);
                    }
                    else
                    {
                        loginOn();
                    }
                });
            }

            /// <summary>
            /// Waits until the online state request completes, then checks the user: an existing
            /// login goes straight to loginOn, otherwise the login dialog is shown.
            /// </summary>
            void waitLogin()
            {
                SLog.Write("RequestExport.Stage: wait login");
                THIS.webShareOnlineRequestState(() =>
                {
			        if (App.ShareGUI.usr.IsLogin() == true)
			        {
                        loginOn();
                    }
                    else
			        {
                        login();
                    }
                });
            }

            /// <summary>
            /// The disconnect event is raised for any client, so only the disconnect of this
            /// export's own CAD client ends it, and the ending is posted through MainThreadActions.
            /// </summary>
            void onAppDisconnected(AppClient app)
            {
                if (app == appCad)
                {
                    Viz.MainThreadActions.Add(() =>
                    {
                        SLog.Write("RequestExport: Cad App ended");
                        end(-1);
                    });
                }
            }

            /// <summary>
            /// Marks the master active. For Schedule, Task and SoftPM clients the owner window
            /// handle is cleared, so later project requests get IntPtr.Zero.
            /// </summary>
            void start()
            {
                THIS.active = true;

                if (appCad.config.type == AppType.Schedule || appCad.config.type == AppType.Task || appCad.config.type == AppType.SoftPM)
                    this.hwnd = IntPtr.Zero;

                // The host startup tag depends on the export type, and any type not listed keeps
                // "gui".
                string o = "gui";
                switch (exportType)
                {
                    case ExportType.Export: { o = "gui_export"; break; }
                    case ExportType.Link: { o = "gui_link"; break; }
                    case ExportType.Markers: { o = "gui_markers"; break; }
                    case ExportType.Clashes: { o = "gui_clashes"; break; }
                    case ExportType.Night: { o = "gui_night"; break; }
                }
                App.THIS.HostStartup(o, true, true);

                try
                {
                    // Without an active document or a live connection the export ends with -1
                    // before the disconnect handler is added and before any window is shown.
                    if (string.IsNullOrEmpty(appCad.documentActive) || appCad.IsConnected == false)
                    {
                        end(-1);
                        return;
                    }

                    // Expert, SyncHost and Positioning clients are not watched, so their
                    // disconnection does not end the export.
                    if (appCad.config.type != AppType.Expert && appCad.config.type != AppType.SyncHost && appCad.config.type != AppType.Positioning)
                    {
                        THIS.OnAppDisconnected += new Action<AppClient>(onAppDisconnected);
                    }

                    SLog.Write("RequestExport from {0}, type {1} (custom_id: {2})", appCad.config.type, exportType, appCad.config.custom_id);

                    THIS.showMarkersWindow(IntPtr.Zero, null);

                    // Night exports need a custom_id. Without one, a localized warning formatted
                    // with the client type is shown and the export ends with -1.
                    if (exportType == ExportType.Night && String.IsNullOrEmpty(appCad.config.custom_id))
                    {
                        string message = LocResources.Resources.SchedulerCreateTaskError;
                        App.THIS.markersWindow.show_warning("", string.Format(message, appCad.config.type));
                        end(-1);
                        return;
                    }

                    // The RestoreLogin wait screen stays up while the login state is checked, and
                    // its callback ends with -1.
                    App.THIS.markersWindow.show_wait(() =>
                    {
                        end(-1);
                    }, MarkersWindow.WaitMessageId.RestoreLogin, true);

                    waitLogin();
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                    end(-1);
                }
            }
        }
    }
}
