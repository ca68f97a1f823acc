/*
 * Exports a project's issues to an Excel file named by --outfile, and only "--export xlsx" is
 * accepted. After the project opens, doSync first syncs the marker list when the project is not
 * local. doExport then requests the export file and, on success, flushes the marker cache and asks
 * the viewer master to write the Excel file. Results from the sync, export and Excel steps are
 * passed to OnExportFinish, which closes the project and clears isRunning.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using vim;
using DorviLin;

namespace BelteRel
{
    class CmdIssues : Cmd
    {
        private string argProject;
        private bool argExport;
        private string argOutFileName;

        /// <summary>
        /// --project, --export xlsx and --outfile must all be present, each with one value, and any
        /// unknown option fails. A value such as "--export csv" is dropped, leaving argExport
        /// false, so the command is rejected with BadFormat.
        /// </summary>
        public override bool ParseArgs(ParsedArgs args)
        {
            var res = true;

            foreach (var opt in args.Options)
            {
                switch (opt.Name)
                {
                    case ParsedArgs.ProjectOption:
                        if (opt.Values.Count != 1)
                            break;

                        argProject = opt.Values[0];
                        break;
                    case "--export":
                        if (opt.Values.Count != 1)
                            break;

                        if (opt.Values[0] != "xlsx")
                            break;

                        argExport = true;
                        break;
                    case "--outfile":
                        if (opt.Values.Count != 1)
                            break;

                        argOutFileName = opt.Values[0];
                        break;
                    default:
                        res = false;
                        break;
                }
            }

            if (res)
            {
                if (string.IsNullOrEmpty(argProject))
                    res = false;
                if (!argExport)
                    res = false;
                if (string.IsNullOrEmpty(argOutFileName))
                    res = false;
            }

            if (!res)
            {
                Console.WriteLine("Bad format command");
                Environment.ExitCode = (int)ExitCode.BadFormat;
            }

            return res;
        }

        public override void Exec()
        {
            isRunning = true;

            fillProjects(delegate ()
            {
                var prj = findProject(argProject);
                if (prj == null)
                {
                    isRunning = false;
                    return;
                }

                projectOpen(prj, delegate ()
                {
                    if (project == null)
                    {
                        isRunning = false;
                        return;
                    }

                    doSync();
                });
            });
        }

        void doSync()
        {
            if (!project.IsLocal)
            {
                // The callback reports progress, and only the call with percent equal to 100 acts
                // on it. That call continues to doExport on success or finishes with the sync
                // error. Local projects skip syncing.
                Marker.api.SyncList(delegate (ResultInfo sync_res, int percent)
                {
                    if (percent == 100)
                    {
                        if (sync_res.IsOk)
                            doExport();
                        else
                            OnExportFinish(sync_res, null);
                    }
                }, true);
            }
            else
                doExport();
        }

        void doExport()
        {
            // The Excel request starts only after a successful export and cache flush. The
            // markes_err list from this callback is forwarded to OnExportFinish with whichever
            // result ends the run.
            Marker.api.RequestExportFile(
                delegate (MarkerAPI api, ResultInfo res, List<Marker> markes_err)
                {
                    if (res.IsOk)
                    {
                        Marker.api.FlushCache();

                        (ServiceClient.Singleton.appMaster as AppViewerMaster).RequestExportToExcel(
                            Marker.api.CurrentProjectReference(), project.Title,
                            null,
                            argOutFileName,
                            delegate (ResultInfo resInfo)
                            {
                                OnExportFinish(resInfo, markes_err);
                            });
                    }
                    else
                        OnExportFinish(res, markes_err);

                }, null, false, false, false, null);
        }

        /// <summary>
        /// Nothing is printed on success. Failure logs, prints and sets the Error exit code, and
        /// both cases close the project and clear isRunning.
        /// </summary>
        private void OnExportFinish(ResultInfo result, List<Marker> markers_err)
        {
            if (!result.IsOk)
            {
                Log.Write(result.ToString());

                Console.WriteLine("Export error: {0}", result.ToString());

                Environment.ExitCode = (int)ExitCode.Error;
            }

            projectClose();
            isRunning = false;
        }

        public CmdIssues(string name) : base(name) { }
    }
}
