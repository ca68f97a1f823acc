/*
 * Rebinds loaded issues whose 3D scene bind points at a node collected from link roots whose
 * source_name is "none". Each such issue moves to the node with the same SceneName under the first
 * node of a revision list whose source_name is not "none". Exec loads the project list and opens
 * the --project project through nested callbacks. DoReposition then fills _navisworksCadNodeIds,
 * picks the target roots, rewrites and submits matching markers, and flushes the marker cache
 * once. OnFinish closes the project, and both early exits in Exec clear isRunning.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace BelteRel
{
    class CmdChangeSceneBindingFromNavisToRevit : Cmd
    {
        /// <summary>
        /// Filled by DetectNavisworksCadNodes during DoReposition and read through
        /// IsNodeFromNavisworksCad. Nothing in this class clears it.
        /// </summary>
        readonly HashSet<ulong> _navisworksCadNodeIds = new HashSet<ulong>();

        public CmdChangeSceneBindingFromNavisToRevit(string name) : base(name) { }

        public override HostApp.Id AsHostApp => HostApp.Id.Viewer;

        private string argProject;

        /// <summary>
        /// Only --project is accepted, and any other option prints usage and fails. A --project
        /// with zero or several values is dropped without error, which leaves argProject empty so
        /// the later check fails: "--project a b" prints the missing-project message. Any failure
        /// sets the BadFormat exit code.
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

            // findProject can only resolve argProject after the project list has loaded, and
            // DoReposition needs the opened project, so each step runs inside the previous step's
            // callback.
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
        /// Scratch list shared by every call of FindMatchingNodeBySceneName. It is cleared at the
        /// start of each call.
        /// </summary>
        static readonly List<VimedTreeNode> matchingNodes = new List<VimedTreeNode>();

        /// <summary>
        /// Walks each root's subtree and collects the nodes whose SceneName equals nodeToMatch's.
        /// It returns the one with the smallest index, or null when none match. The callback
        /// returns false on a match and true otherwise. Example: matches with index 7 and 3 yield
        /// the index-3 node.
        /// </summary>
        public static VimedTreeNode FindMatchingNodeBySceneName(List<VimedTreeNode> rootNodes, VimedTreeNode nodeToMatch)
        {
            matchingNodes.Clear();

            var refSceneName = nodeToMatch.SceneName;

            foreach (var rootNode in rootNodes)
            {
                rootNode.traverseChilds(delegate (VimedTreeNode item)
                {
                    if (item.SceneName != refSceneName)
                        return true;

                    matchingNodes.Add(item);
                    return false;

                }, 99999);
            }

            matchingNodes.Sort((left, right) => left.index.CompareTo(right.index));
            return matchingNodes.FirstOrDefault();
        }

        private bool IsNodeFromNavisworksCad(ulong uniqueId)
        {
            return _navisworksCadNodeIds.Contains(uniqueId);
        }

        /// <summary>
        /// Only a root whose source_name is exactly "none" contributes. The unique_id of each node
        /// visited under it goes into the set, and the callback returns whether that id was newly
        /// added.
        /// </summary>
        void DetectNavisworksCadNodes(VimedTreeNode rootNode)
        {
            if (rootNode.source_name != "none")
                return;

            rootNode.traverseChilds(delegate (VimedTreeNode item)
            {
                return _navisworksCadNodeIds.Add(item.unique_id);

            }, 99999);
        }

        void DoReposition()
        {
            var versionLinkNodesList = project.Prj4_GetRevisionsOfLinksByCads();
            // List<T>.Reverse reverses each revision list in place, so the element that was last
            // becomes item[0]. The selection of latestNodeList below relies on that order.
            versionLinkNodesList.ForEach((item) => item.Reverse());

            //   Extract Navisworks CAD nodes
            foreach (var nodeList in versionLinkNodesList.SelectMany(item => item))
                DetectNavisworksCadNodes(nodeList);

            // Only list heads whose source_name is not "none" become search roots, so rebinding
            // targets come from lists other than the ones whose ids were collected above.
            var latestNodeList = new List<VimedTreeNode>(
                versionLinkNodesList
                    .Where((item) => item[0].source_name != "none")
                    .Select(item => item[0]));

            //   Scan for issues in the project that have a scene bind that is not any
            //   of the cad models in this project. For such an issue, try to find a
            //   version in this project that matches exactly. If there is one, then
            //   change the scene bind to the version node
            var all = new List<Marker>();
            Marker.api.GetAllLoaded(out all);
            Console.WriteLine("{0} issues to be processed. This may take a while...", all.Count);
            foreach (var mark in all)
            {
                // Markers are skipped when they have no 3D bind, a zero SceneId, or an id that is
                // not in the collected set.
                if (mark.bind3d == null)
                    continue;

                var bind = mark.bind3d.SceneId;

                if (bind == 0)
                    continue;

                if (!IsNodeFromNavisworksCad(bind))
                    continue;

                VimedTreeNode foundNode = null;
                // The first revision list that contains the old id wins, and its node supplies the
                // SceneName to match.
                foreach (var nodeList in versionLinkNodesList)
                {
                    foundNode = CmdFixViewpoints.FindLinkNodeByUniqueId(nodeList, bind);
                    if (foundNode != null)
                        break;
                }

                if (foundNode == null)
                {
                    Log.Write($"No link node found by unique id {bind}");
                    continue;
                }

                var matchingNode = FindMatchingNodeBySceneName(latestNodeList, foundNode);
                if (matchingNode == null)
                {
                    Log.Write($"No matching link node found for issue {mark.Id}");
                    continue;
                }

                var newBind = matchingNode.unique_id;

                Log.Write($"Changed issue's bind from {bind} to {newBind}");

                // The marker is rebound and submitted on its own. FlushCache is called once after
                // the loop rather than per marker.
                mark.ForceBind(new Marker.Bind3d(newBind));

                Marker.api.Change(mark, SMarkerOperation.Src.Regular);
            }

            Marker.api.FlushCache();
            OnFinish(ResultInfo.Ok);
        }

        /// <summary>
        /// On failure it logs and prints the result and sets the Error exit code. In both branches
        /// the project is closed before isRunning is cleared.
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
