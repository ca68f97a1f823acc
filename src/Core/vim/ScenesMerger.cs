/*
 * Pairs the models listed in a cad merge data set with scene nodes from a project tree, writing
 * each pair's unique_id and traverse_index back into the cad model entries. The constructor
 * gathers candidate scenes from the current revision tree and appends unseen ones from older
 * revisions. FindMatch then tries cad_model_id, display name, file name and transform origin in
 * turn, and builds grouped views of the result. Cad2EvvirelMap can be edited and applied with
 * Merge, which rewrites the same merge data fields. Revit input groups scenes by SceneName; other
 * input keeps one scene per group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;

namespace vim
{
    public class ScenesMerger
    {
        /// <summary>
        /// True when FindMatch judged some scene or cad group left unpaired; the rule differs for
        /// Revit and non-Revit input, see FindMatch.
        /// </summary>
        public bool HasUnmatched { get; private set; }
        /// <summary>
        /// One list per SceneName for Revit, one single-item list per scene otherwise; Merge
        /// removes items from these same lists.
        /// </summary>
        public List<List<EvvirelSceneItem>> EvvirelScenes { get; private set; }
        public List<CadGroup2EvvirelGroupItem> Cad2EvvirelMap { get; private set; }

        /// <summary>
        /// Makes Merge choose the nearest-origin scene of a group instead of the first one.
        /// </summary>
        public bool IsRevit { get; private set; }

        /// <summary>
        /// Collects evvirel scenes of the cad (Revit or NWD), including models from older revisions,
        /// groups evvirel scenes by name and matches them with the cad scenes accordingly
        /// </summary>
        public ScenesMerger(ralveto.Project.Cad cadScene, CadMergeData cadMergeData, bool isRevit)
        {
            IsRevit = isRevit;
            var evvirelModelsFromCurrentRevision = GetEvvirelScenesWithinCad(cadScene.link.root, isRevit);
            // Older-revision items come after all current ones and carry index -1.
            var evvirelScenesWithinCad = AddEvvirelModelsFromOlderRevisions(evvirelModelsFromCurrentRevision, cadScene.project.Prj4_GetCadRevisions46(cadScene.id));
            // FindMatch already writes unique_id and traverse_index into cadMergeData, so the
            // merge data holds a first result even if Merge is never called.
            HasUnmatched = FindMatch(cadMergeData, evvirelScenesWithinCad, evvirelModelsFromCurrentRevision, isRevit, out var evvirelScenes, out var cad2EvvirelMap);
            EvvirelScenes = evvirelScenes;
            Cad2EvvirelMap = cad2EvvirelMap;
        }

        /// <summary>
        /// idx counts only added nodes, so each item's index equals its position in the returned
        /// list.
        /// </summary>
        public static List<EvvirelSceneItem> GetEvvirelScenesWithinCad(VimedTreeNode root, bool isRevit)
        {
            var evvirelScenesWithinCad = new List<EvvirelSceneItem>();
            int idx = 0;
            // Revit accepts every depth; otherwise only depth 0 is accepted until a Navis root
            // node is met, after which depth up to 1 is accepted, and the Navis root itself is
            // never added. Example: if a Navis root is visited at depth 0 and then two nodes at
            // depth 1, those two are added with index 0 and 1.
            int max_depth = isRevit ? 99999 : 0;
            root.traverseChilds((VimedTreeNode evvirel_node, int depth) =>
            {
                if ( evvirel_node.source_id == VimedTreeNode.NavisRootNodeId  )
                    max_depth = 1;
                else if (depth <= max_depth)
                    evvirelScenesWithinCad.Add(new EvvirelSceneItem(evvirel_node, idx++));
                return true;
            }, isRevit ? 99999 : 1, 0);
            return evvirelScenesWithinCad;
        }

        /// <summary>
        /// Returns a new list: the current-revision items, then nodes from older roots that have a
        /// non-zero unique_id and match no item already present by non-empty cad_model_id or by
        /// unique_id.
        /// </summary>
        public static List<EvvirelSceneItem> AddEvvirelModelsFromOlderRevisions(List<EvvirelSceneItem> evvirelModelsFromCurrentRevision, List<VimedTreeNode> roots)
        {
            var evvirelScenesWithinCad = new List<EvvirelSceneItem>(evvirelModelsFromCurrentRevision);
            if (roots.Count > 1)
            {
                // The last root is dropped and the rest reversed in place, which changes the
                // caller's list. Example: roots [A, B, C] are walked as B then A, so when both
                // hold the same node, B's copy is the one kept.
                roots.RemoveAt(roots.Count - 1);
                roots.Reverse();
                roots.ForEach(rev => rev.traverseChilds(node =>
                {
                    if (node.unique_id != 0 && !evvirelScenesWithinCad.Any(item => (!string.IsNullOrEmpty(node.cad_model_id) && item.evvirelScene.cad_model_id == node.cad_model_id) || item.evvirelScene.unique_id == node.unique_id))
                        evvirelScenesWithinCad.Add(new EvvirelSceneItem(node, -1));
                }, 99999));
            }
            return evvirelScenesWithinCad;
        }

        /// <summary>
        /// Pairs each cad model with at most one scene and returns the unmatched flag. A matched
        /// scene is removed from the search list, so no scene is paired twice, and
        /// UpdateCadMergeData runs once per cad model with the match or null.
        /// </summary>
        public static bool FindMatch(CadMergeData cadMergeData, List<EvvirelSceneItem> evvirelScenesWithinCad, List<EvvirelSceneItem> evvirelModelsFromCurrentRevision, bool isRevit, out List<List<EvvirelSceneItem>> groupedEvvirelScenes, out List<CadGroup2EvvirelGroupItem> cad2EvvirelMap)
        {
            bool hasUnmatched;
            var cadScenes2evvirelScenes = new List<KeyValuePair<CadModelMergeData, EvvirelSceneItem>>();
            // Revit: the first cad model and the first scene are paired without any test, so both
            // lists must be non-empty.
            if (isRevit)
            {
                Log.Write("Merge scenes: Revit to Revit, main scene marged by default");
                cadScenes2evvirelScenes.Add(new KeyValuePair<CadModelMergeData, EvvirelSceneItem>(cadMergeData.models[0], evvirelScenesWithinCad[0]));
                UpdateCadMergeData(cadMergeData.models[0], evvirelScenesWithinCad[0]);
            }
            // The search list is a copy, so removing matches leaves evvirelScenesWithinCad whole
            // for grouping below.
            var evvirelSceneForSearch = isRevit ? evvirelScenesWithinCad.GetRange(1, evvirelScenesWithinCad.Count - 1) : evvirelScenesWithinCad.GetRange(0, evvirelScenesWithinCad.Count);
            for (int i = isRevit ? 1 : 0; i < cadMergeData.models.Count; ++i)
            {
                var sceneInCad = cadMergeData.models[i];
                Action<EvvirelSceneItem> addEvvirelScene = (EvvirelSceneItem match) => {
                    cadScenes2evvirelScenes.Add(new KeyValuePair<CadModelMergeData, EvvirelSceneItem>(sceneInCad, match));
                    UpdateCadMergeData(sceneInCad, match);
                    evvirelSceneForSearch.Remove(match);
                };

                // First rule: equal, non-empty cad_model_id.
                var reviztMatch = evvirelSceneForSearch.Find(item => !string.IsNullOrEmpty(item.evvirelScene.cad_model_id) && item.evvirelScene.cad_model_id == sceneInCad.cad_model_id);
                if (reviztMatch != null)
                {
                    Log.Write("Merge scenes: Cad scene '{0}' matched with evvirel scene '{1}' by cad_model_id", sceneInCad.file_name, reviztMatch.evvirelScene.SceneName);
                    addEvvirelScene(reviztMatch);
                    continue;
                }
                // Second rule, non-Revit only: the cad display name starts with the scene's
                // display name and the cad file name equals SceneName. Example: cad 'Level 1 (2)'
                // matches scene 'Level 1' when the file names agree.
                if (!isRevit && !string.IsNullOrEmpty(sceneInCad.display_name))
                {
                    var byNameMatch = evvirelSceneForSearch.Find(item => !string.IsNullOrEmpty(item.evvirelScene.display_name) && sceneInCad.display_name.StartsWith(item.evvirelScene.display_name) && sceneInCad.file_name == item.evvirelScene.SceneName);
                    if (byNameMatch != null)
                    {
                        Log.Write("Merge scenes: matched by display name {0}", sceneInCad.display_name);
                        addEvvirelScene(byNameMatch);
                        continue;
                    }
                }
                var evvirelByName = evvirelSceneForSearch.FindAll(item => item.evvirelScene.SceneName == sceneInCad.file_name);
                // Third rule, same name. For Revit with any transform among the candidates, the
                // nearest origin wins; FindNearest returns null only when no value is below 1e16,
                // and the model then falls through to unmatched without the first-by-name try.
                if (isRevit && evvirelByName.Any(item => item.evvirelScene.cad_transform != null))
                {
                    var nearest = FindNearest(sceneInCad, evvirelByName);
                    if (nearest != null)
                    {
                        Log.Write("Merge scenes: matched by file name '{0}' and transform origin", sceneInCad.file_name);
                        addEvvirelScene(nearest);
                        continue;
                    }
                }
                else
                {
                    var firstByName = evvirelByName.FirstOrDefault();
                    if (firstByName != null)
                    {
                        Log.Write("Merge scenes: matched by file name '{0}'", sceneInCad.file_name);
                        addEvvirelScene(firstByName);
                        continue;
                    }
                }
                // No rule matched: pairing with null keeps the model in the map with no scene
                // group.
                cadScenes2evvirelScenes.Add(new KeyValuePair<CadModelMergeData, EvvirelSceneItem>(sceneInCad, null));
                UpdateCadMergeData(sceneInCad, null);
            }
            if (isRevit)
            {
                // Groups hold every scene, including the first one and older-revision ones, not
                // only the matched ones.
                var evvirelScenes = evvirelScenesWithinCad.GroupBy(item => item.evvirelScene.SceneName).Select(byname => byname.ToList()).ToList();
                groupedEvvirelScenes = evvirelScenes;
                // Cad pairs are grouped by file_name, and the scene group comes from the first
                // pair's match only; other pairs in the same group do not affect it.
                cad2EvvirelMap = cadScenes2evvirelScenes.GroupBy(item => item.Key.file_name).Select(byname => new CadGroup2EvvirelGroupItem()
                {
                    cadGroup = byname.Select(kv => kv.Key).ToList(),
                    evvirelGroup = byname.First().Value != null ? evvirelScenes.Find(itEvvirelGrp => itEvvirelGrp.Contains(byname.First().Value)) : null
                }).ToList();
                // With a single scene group nothing is reported unmatched, even when some cad
                // groups got no scene.
                hasUnmatched = evvirelScenes.Count > 1 && cad2EvvirelMap.Any(item => item.evvirelGroup == null);
            }
            else
            {
                var evvirelScenes = evvirelScenesWithinCad.ConvertAll(item => new List<EvvirelSceneItem> { item });
                groupedEvvirelScenes = evvirelScenes;
                cad2EvvirelMap = cadScenes2evvirelScenes.ConvertAll(item => new CadGroup2EvvirelGroupItem()
                {
                    cadGroup = new List<CadModelMergeData>() { item.Key },
                    evvirelGroup = item.Value != null ? evvirelScenes.Find(itEvvirelGrp => itEvvirelGrp.Contains(item.Value)) : null
                });
                // Non-Revit: unmatched means some current-revision scene was paired with no cad
                // model; older-revision items and unpaired cad models do not count.
                hasUnmatched = evvirelModelsFromCurrentRevision.Exists(evvirelModel => !cadScenes2evvirelScenes.Exists(item => item.Value == evvirelModel));
            }
            cadScenes2evvirelScenes.ForEach(item =>
            {
                if (item.Value == null)
                {
                    // Unpaired cad models are logged as unmatched or new depending on the overall
                    // flag.
                    if (hasUnmatched)
                        Log.Write("Merge scenes: Cad scene '{0}' is unmatched", item.Key.display_name);
                    else
                        Log.Write("Merge scenes: Cad scene '{0}' considered new", item.Key.display_name);
                }
            }
            );
            return hasUnmatched;
        }

        /// <summary>
        /// Applies Cad2EvvirelMap, which may be edited after construction. Matched scenes are
        /// removed from their group so two cad models do not get the same scene. This empties the
        /// stored groups, so a second call behaves differently.
        /// </summary>
        public void Merge()
        {
            foreach (var grp2grp in Cad2EvvirelMap)
            {
                if (grp2grp.evvirelGroup == null)
                {
                    // A group without scenes resets each of its cad models to unique_id 0 and
                    // traverse_index -1.
                    grp2grp.cadGroup.ForEach(cadGrpItem => UpdateCadMergeData(cadGrpItem, null));
                }
                else
                {
                    var evvirelGroup = grp2grp.evvirelGroup;
                    grp2grp.cadGroup.ForEach(cadGrpItem => {
                        // Revit takes the nearest remaining item, other input the first remaining
                        // one; removing it means the next cad model in the same group gets another
                        // item.
                        var match = IsRevit ? FindNearest(cadGrpItem, evvirelGroup) : evvirelGroup.First();
                        UpdateCadMergeData(cadGrpItem, match);
                        if (match != null)
                            evvirelGroup.Remove(match);
                    });
                }
            }
        }

        /// <summary>
        /// A single candidate is returned without comparing origins. Otherwise a missing transform
        /// on either side is replaced with identity, and the candidate with the smallest LenghtSq
        /// of the origin difference wins, the earlier one on ties. Example: values 25 and 1 pick
        /// the second.
        /// </summary>
        static EvvirelSceneItem FindNearest(CadModelMergeData sceneInCad, List<EvvirelSceneItem> evvirelScenes)
        {
            if (evvirelScenes.Count == 1)
                return evvirelScenes[0];
            EvvirelSceneItem nearest = null;
            // A candidate whose value is not below this start is never chosen.
            double min_dist = 1e16;
            evvirelScenes.ForEach(item =>
            {
                var rmt = item.evvirelScene.cad_transform ?? Transform_d.CreateIdentity();
                var cmt = sceneInCad.cad_transform ?? Transform_d.CreateIdentity();
                var dist = (rmt.Orig - cmt.Orig).LenghtSq();
                if (dist < min_dist)
                {
                    min_dist = dist;
                    nearest = item;
                }
            }
            );
            return nearest;
        }
        
        /// <summary>
        /// A match from an older revision writes its unique_id but traverse_index -1, the same
        /// index used for no match.
        /// </summary>
        static void UpdateCadMergeData(CadModelMergeData cad, EvvirelSceneItem reviztMatch)
        {
            if (reviztMatch != null)
            {
                cad.unique_id = reviztMatch.evvirelScene.unique_id;
                cad.traverse_index = reviztMatch.index;
            }
            else
            {
                cad.unique_id = 0;
                cad.traverse_index = -1;
            }
        }
    }

    /// <summary>
    /// Wraps a scene node with its position in the current-revision traversal, or -1 for scenes
    /// taken from older revisions.
    /// </summary>
    public class EvvirelSceneItem
    {
        public VimedTreeNode evvirelScene;
        public int index;
        public string Name { get { return this.evvirelScene.SceneName; } }
        /// <summary>
        /// Display name 'A' with SceneName 'B' gives 'A [B]'.
        /// </summary>
        public string DisplayName { get { return string.Format("{0} [{1}]", evvirelScene.display_name, evvirelScene.SceneName); } }
        public EvvirelSceneItem(VimedTreeNode scene, int index)
        {
            this.evvirelScene = scene;
            this.index = index;
        }
    }
    /// <summary>
    /// One map entry: the cad models sharing a file name (a single model for non-Revit) and the
    /// scene group given to them; a null evvirelGroup means no scene.
    /// </summary>
    public class CadGroup2EvvirelGroupItem
    {
        public List<CadModelMergeData> cadGroup { get; set; }
        public List<EvvirelSceneItem> evvirelGroup { get; set; }
    }
}
