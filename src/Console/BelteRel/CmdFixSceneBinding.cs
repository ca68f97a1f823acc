/*
 * Repairs issues whose 3D scene bind no longer resolves in the open project. Each is rebound to a
 * node under a revision-list head whose display name matches once ".rvt" and any "_suffix" are
 * stripped. Exec loads and opens the --project project through nested callbacks. DoReposition
 * reverses each revision list, uses element [0] of each as a search root, submits every marker it
 * can match and flushes the marker cache once. OnFinish closes the project and clears isRunning.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using vim;

namespace BelteRel
{
    class CmdFixSceneBinding : Cmd
    {
        /// <summary>
        /// Group 1 is the name before ".rvt" with any "_suffix" removed. The lazy group stops at
        /// the earliest underscore that has text after it. "Model.rvt" and "Model_detached.rvt"
        /// both give "Model", and "A_B_C.rvt" gives "A". The match is case-sensitive and needs the
        /// name to end in ".rvt".
        /// </summary>
        static readonly Regex reFindNameWithoutDetached = new Regex(@"(.+?)(?:|_.+)\.rvt$");

        public CmdFixSceneBinding(string name) : base(name) { }
        public override HostApp.Id AsHostApp => HostApp.Id.Viewer;

        private string argProject;

        /// <summary>
        /// Accepts only --project with exactly one value, and other options print usage and fail. A
        /// missing or multi-valued --project leaves argProject empty, so the follow-up check fails
        /// and BadFormat is set.
        /// </summary>
        public override bool ParseArgs(ParsedArgs args)
        {
            var success = true;

            foreach (var opt in args.Options)
            {
                if (opt.Name == ParsedArgs.ProjectOption)
                {
                    if (opt.Values.Count == 1)
                        argProject = opt.Values[0];
                }
                else
                {
                    Console.WriteLine("Arguments: --project <project id>");
                    success = false;
                }
            }

            if (success && string.IsNullOrEmpty(argProject))
            {
                Console.WriteLine("Please specify Project id for '--project' argument");
                success = false;
            }

            if (!success)
                Environment.ExitCode = (int)ExitCode.BadFormat;

            return success;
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

                    DoReposition();
                });
            });
        }

        /// <summary>
        /// Scratch list shared by all calls. A call clears it only after the reference name has
        /// parsed.
        /// </summary>
        static readonly List<VimedTreeNode> matchingNodes = new List<VimedTreeNode>();

        /// <summary>
        /// Returns null at once when nodeToMatch's display name does not parse. Otherwise it
        /// collects every node whose stripped name equals the stripped reference and returns the
        /// one with the lowest index, or null. Example: the reference "Level1_old.rvt" matches a
        /// node named "Level1.rvt".
        /// </summary>
        public static VimedTreeNode FindMatchingNodeByDisplayName(List<VimedTreeNode> rootNodes, VimedTreeNode nodeToMatch)
        {
            var refDisplayName = nodeToMatch.display_name;
            var m = reFindNameWithoutDetached.Match(refDisplayName);
            if (!m.Success)
                return null;
            refDisplayName = m.Groups[1].Value;
            matchingNodes.Clear();

            foreach (var rootNode in rootNodes)
            {
                rootNode.traverseChilds(delegate (VimedTreeNode item)
                {
                    var thisName = item.display_name;
                    var thisMatch = reFindNameWithoutDetached.Match(thisName);
                    if (!thisMatch.Success)
                        return true;
                    thisName = thisMatch.Groups[1].Value;
                    if (thisName != refDisplayName)
                        return true;

                    matchingNodes.Add(item);
                    return false;

                }, 99999);
            }

            matchingNodes.Sort((left, right) => left.index.CompareTo(right.index));
            return matchingNodes.FirstOrDefault();
        }

        void DoReposition()
        {
            var versionLinkNodesList = project.Prj4_GetRevisionsOfLinksByCads();
            versionLinkNodesList.ForEach((item) => item.Reverse());
            // After the in-place reversal, element [0] of each revision list, formerly its last,
            // becomes a search root.
            var latestNodeList = new List<VimedTreeNode>(versionLinkNodesList.Select(item => item[0]));

            //   Scan for issues in the project that have a scene bind that is not any
            //   of the cad models in this project. For such an issue, try to find a
            //   version in this project that matches exactly. If there is one, then
            //   change the scene bind to the version node
            var all = new List<Marker>();
            Marker.api.GetAllLoaded(out all);
            Console.WriteLine("{0} issues to be processed. This may take a while...", all.Count);
            foreach (var mark in all)
            {
                if (mark.bind3d == null)
                    continue;

                var bind = mark.bind3d.SceneId;

                if (bind == 0)
                    continue;

                // Markers whose bind still resolves through Prj4_GetBind3d are left untouched, so
                // only unresolved, non-zero binds are repaired.
                if (project.Prj4_GetBind3d(bind) != null)
                    continue;

                VimedTreeNode foundNode = null;
                // The stale id is looked up across all revision lists in order and the first hit
                // wins. This gives a node whose display name can be read even though the id no
                // longer resolves as a bind.
                foreach (var nodeList in versionLinkNodesList)
                {
                    foundNode = CmdFixViewpoints.FindLinkNodeByUniqueId(nodeList, bind);
                    if (foundNode != null)
                        break;
                }

                if (foundNode == null)
                {
                    Log.Write("No link node found by unique id!");
                    continue;
                }

                var matchingNode = FindMatchingNodeByDisplayName(latestNodeList, foundNode);
                if (matchingNode == null)
                {
                    Log.Write($"No matching link node found for issue {mark.Id}!");
                    continue;
                }

                var newBind = matchingNode.unique_id;

                Log.Write($"Changed issue's bind from {bind} to {newBind}");

                // Each marker is rebound and submitted individually, and the cache is flushed once
                // after the loop.
                mark.ForceBind(new Marker.Bind3d(newBind));

                Marker.api.Change(mark, SMarkerOperation.Src.Regular);
            }

            Marker.api.FlushCache();
            OnFinish(ResultInfo.Ok);
        }

        /// <summary>
        /// Failure logs, prints and sets the Error exit code. Both branches close the project and
        /// clear isRunning.
        /// </summary>
        void OnFinish(ResultInfo result)
        {
            if (!result.IsOk)
            {
                Log.Write(result.ToString());

                Console.WriteLine("Error: {0}", result.ToString());

                Environment.ExitCode = (int)ExitCode.Error;
            }
            else
                Console.WriteLine("Done!");

            projectClose();
            isRunning = false;
        }
    }
}
