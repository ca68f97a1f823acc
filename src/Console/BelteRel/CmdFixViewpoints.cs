/*
 * Repoints viewpoints whose scene bind no longer resolves in the opened project. The new target is
 * the node with the same cad_model_id under the head of the revision list that contains the old
 * bind id. Exec loads and opens the project in callbacks, and DoFixViewpoints reverses each list
 * in place. It then searches the lists for the stale id, matches within the head of the list where
 * the id was found, and saves each changed viewpoint. FindLinkNodeByUniqueId is public static and
 * is also called by the two scene-binding commands here.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using DorviLin;
using vim;
using ralveto;

namespace BelteRel
{
    class CmdFixViewpoints : Cmd
    {
        private string argProject;
        
        /// <summary>
        /// Exactly one option must be given, and GetProjectOptionValue must return a non-empty
        /// value. Anything else prints the error and sets the BadFormat exit code.
        /// </summary>
        public override bool ParseArgs(ParsedArgs args)
        {
            var res = true;
            if (args.Options.Count == 1)
            {
                argProject = args.GetProjectOptionValue();
                if (string.IsNullOrEmpty(argProject))
                    res = false;
            }
            else
                res = false;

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

            // The project list is loaded first, then the project is opened; each step continues in
            // a callback, and every early exit clears isRunning.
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

                    DoFixViewpoints();
                });
            });
        }

        /// <summary>
        /// Searches each root's subtree in list order for a node whose unique_id equals uniqueId.
        /// It returns as soon as a root yields a hit, so later roots are not visited, and returns
        /// null when no root contains the id. The callback returns false on a match and true
        /// otherwise.
        /// </summary>
        public static VimedTreeNode FindLinkNodeByUniqueId(List<VimedTreeNode> nodes, ulong uniqueId)
        {
            VimedTreeNode foundNode = null;

            foreach (var node in nodes)
            {
                node.traverseChilds(delegate (VimedTreeNode item)
                {
                    if (item.unique_id != uniqueId)
                        return true;

                    foundNode = item;

                    return false;

                }, 99999);

                if (foundNode != null)
                    return foundNode;
            }

            return null;
        }

        /// <summary>
        /// Looks under rootNode for a node whose cad_model_id equals nodeToMatch's. Nodes with a
        /// null or empty cad_model_id are never taken, so a stale node without an id matches
        /// nothing and null is returned.
        /// </summary>
        static VimedTreeNode FindMatchingNode(VimedTreeNode rootNode, VimedTreeNode nodeToMatch)
        {
            VimedTreeNode foundNode = null;

            rootNode.traverseChilds(delegate (VimedTreeNode item)
            {
                if (string.IsNullOrEmpty(item.cad_model_id) || item.cad_model_id != nodeToMatch.cad_model_id)
                    return true;

                foundNode = item;

                return false;

            }, 99999);

            return foundNode;
        }

        void DoFixViewpoints()
        {
            var versionLinkNodesList = project.Prj4_GetRevisionsOfLinksByCads();
            // The reversal is in place, so foundList[0] below is the element that was last in that
            // list.
            versionLinkNodesList.ForEach((item) => item.Reverse());

            foreach (var vp in project.GetViewPoints())
            {
                var bind = vp.sViewPoint.sceneBind;

                if (bind == 0)
                    continue;

                // Viewpoints whose bind still resolves are skipped, so only non-zero unresolved
                // binds are repaired.
                var currentNode = project.Prj4_GetBind3d(bind);

                if (currentNode != null)
                    continue;

                VimedTreeNode foundNode = null;
                List<VimedTreeNode> foundList = null;

                // Remembers which revision list held the stale id, so the replacement is drawn
                // only from that list's head and not from other links.
                foreach (var nodeList in versionLinkNodesList)
                {
                    foundNode = FindLinkNodeByUniqueId(nodeList, bind);

                    if (foundNode != null)
                    {
                        foundList = nodeList;
                        break;
                    }
                }

                if (foundNode == null)
                {
                    Log.Write("No link node found by unique id!");
                    continue;
                }

                var matchingNode = FindMatchingNode(foundList[0], foundNode);

                if (matchingNode == null)
                {
                    Log.Write("No matching newest link node found!");
                    continue;
                }

                // The log line is written before the assignment so that it records both the old
                // and the new value. SaveChanges is then called for each changed viewpoint
                // individually.
                Log.Write($"Changed viewpoint's bind from {vp.sViewPoint.sceneBind} to {matchingNode.unique_id}");

                vp.sViewPoint.sceneBind = matchingNode.unique_id;

                vp.SaveChanges();
            }

            OnExportFinish(ResultInfo.Ok);
        }

        /// <summary>
        /// Exit code 10 is set only on failure; the project is always closed and isRunning cleared,
        /// which ends the command.
        /// </summary>
        void OnExportFinish(ResultInfo result)
        {
            if (!result.IsOk)
            {
                Log.Write(result.ToString());

                Console.WriteLine("Export error: {0}", result);

                Environment.ExitCode = (int)ExitCode.Error;
            }
            else
                Console.WriteLine("Done!");

            projectClose();
            isRunning = false;
        }

        public CmdFixViewpoints(string name) : base(name) { }
    }
}
