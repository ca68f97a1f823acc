/*
 * Binds every loaded issue in a project to the last revision node returned for the cad model name
 * given by --model. When more than one revision exists, it also passes the transform of the
 * second-to-last revision. Exec opens the project through nested callbacks. doForceBind builds one
 * Bind3d shared by all markers, submits each change and flushes the marker cache once.
 * OnExportFinish then closes the project and clears isRunning.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace BelteRel
{
    class CmdForceBindIssues : Cmd
    {
        private string argProject;
        private string argForceBindScene;

        public override HostApp.Id AsHostApp { get { return HostApp.Id.Viewer; } }

        /// <summary>
        /// --project and --model must each appear with exactly one value, and any other option name
        /// fails. A wrong value count does not fail on its own but leaves the field empty, so the
        /// later check fails. For example, "--model a b" prints "Bad format of command" and sets
        /// BadFormat.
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
                    case "--model":
                        {
                            if (opt.Values.Count != 1)
                                break;

                            argForceBindScene = opt.Values[0];
                        }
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
                if (string.IsNullOrEmpty(argForceBindScene))
                    res = false;
            }

            if (!res)
            {
                Console.WriteLine("Bad format of command");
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

                    doForceBind();
                });
            });
        }

        void doForceBind()
        {
            // An unknown model name yields an empty list. That case prints a message but still
            // finishes with ResultInfo.Ok, so the exit code is not set to Error.
            List<VimedTreeNode> vnodes = project.Prj4_GetRevisionsOfLinksByCadModelName(argForceBindScene);

            if (vnodes.Count == 0)
            {
                Console.WriteLine("Scene \"{0}\" not found", argForceBindScene);

                OnExportFinish(ResultInfo.Ok, null);

                return;
            }

            Marker.Bind3d bind3d = null;

            // With vnodes [r1, r2, r3] the bind goes to r3 and transf comes from r2. With a single
            // node, transf stays null.
            var node = vnodes.Last();

            bind3d = new Marker.Bind3d(node.unique_id);

            Transform_d transf = null;

            if (vnodes.Count > 1)
                transf = vnodes[vnodes.Count - 2].transform;

            List<Marker> all;

            Marker.api.GetAllLoaded(out all);

            Console.WriteLine("{0} issues to be processed. This may take a while...", all.Count);

            // Every loaded marker is rebound whatever its current bind, and the same Bind3d
            // instance is passed to all of them.
            foreach (var xx in all)
            {
                xx.ForceBind(bind3d, transf);
                Marker.api.Change(xx, SMarkerOperation.Src.Regular);
            }

            Marker.api.FlushCache();

            OnExportFinish(ResultInfo.Ok, null);
        }

        /// <summary>
        /// Failure logs, prints and sets the Error exit code. Both branches close the project and
        /// clear isRunning.
        /// </summary>
        void OnExportFinish(ResultInfo result, List<Marker> markers_err)
        {
            if (!result.IsOk)
            {
                Log.Write(result.ToString());

                Console.WriteLine("Export error: {0}", result.ToString());

                Environment.ExitCode = (int)ExitCode.Error;
            }
            else
                Console.WriteLine("Done!");

            projectClose();
            isRunning = false;
        }

        public CmdForceBindIssues(string name) : base(name) { }
    }
}
