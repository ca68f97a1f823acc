/*
 * Walks the active Navisworks document's model tree and turns each model item into property,
 * position and mesh components of an export project, grouped into one scene per source file.
 * InitProject must run first: it opens the project, creates fresh lookup tables and indexes the
 * CAD tree nodes by source id. StartExport then resets per-run settings, sizes the progress bar
 * and calls ExportModelItem recursively for each root item. Close saves and closes every opened
 * scene and the project, then resets the static state. All state lives in static fields shared by
 * these methods, such as the document stack that gives each new scene its parent, the current
 * scene, the instance-hash cache and the item path used in log messages. PushDocument and
 * numSameDocs pick scene ids and reference counts, so that a file appearing more than once is
 * either shared or kept apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Evvirel
{
    internal static class vimexpProject
    {
        /// <summary>
        /// Scenes keyed by the sceneId returned from AddScene. The field is null before InitProject
        /// and after Close, and Close treats null as "no scene was opened".
        /// </summary>
        public static Dictionary<string, Scene> m_scenes = null;
        /// <summary>
        /// Project opened by InitProject. PushDocument adds every scene to it, and each Scene.Close
        /// and the closing hook in ExportModelItem receive it.
        /// </summary>
        public static vimexp.Project m_vib_project = null;
        internal static vim.ExportArgs exportArgs;
        /// <summary>
        /// Maps each scene id already handed out to the display name that claimed it. This lets
        /// PushDocument tell a second visit of the same document apart from a different document
        /// whose file hash collides.
        /// </summary>
        private static Dictionary<UInt64, string> doc_scenes_by_id = null;
        /// <summary>
        /// CAD tree nodes keyed by source_id, filled by InitProject. PushDocument looks them up
        /// with the file-hash string to compare display names.
        /// </summary>
        private static Dictionary<string, vim.VimedTreeNode> cads_nodes_by_id = null;
        /// <summary>
        /// Created anew by each StartExport. ExportModelItem, PushDocument and buildModelMatrix
        /// read it without a null check, so they can only run after StartExport has set it.
        /// </summary>
        internal static Utils.ExportSettings exportSettings;

        /// <summary>
        /// Joins the names in currentItemPath with '/', in the order they were pushed. A positive
        /// max_items stops after that many names, and zero or a negative value means no limit.
        /// Example: path [A, B, C] with max_items 2 gives "A/B". An empty path gives an empty
        /// string.
        /// </summary>
        internal static string CurrentItemPathStr(int max_items = -1)
        {
            var sb = new System.Text.StringBuilder();
            int n = 0;
            foreach (var item in currentItemPath)
            {
                // The separator is written only before the second and later names, so the result
                // has no leading or trailing slash.
                if (sb.Length > 0)
                    sb.Append('/');
                sb.Append(item);
                if (max_items > 0)
                {
                    // The pre-increment counts the name just appended, so max_items = 1 returns
                    // only the first name.
                    if (++n >= max_items)
                        break;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Sends a status message to the progress bar and returns its cancel flag, so a caller can
        /// stop long work. With no bar set, it reports "not cancelled".
        /// </summary>
        internal static bool SetProgress(string msg)
        {
            if(m_progressBar != null)
            {
                m_progressBar.SetInfo(msg);
                return m_progressBar.isCanceled;
            }
            return false;
        }

        /// <summary>
        /// Tests the box against each plane in m_clippings and returns true as soon as the box lies
        /// wholly on the negative side of one plane. The box is first turned into a centre point
        /// and a half-size vector.
        /// </summary>
        public static bool IsItClipping(Autodesk.Navisworks.Api.BoundingBox3D box)
        {
            var bbMin = new Vector3(box.Min.X, box.Min.Y, box.Min.Z);
            var bbMax = new Vector3(box.Max.X, box.Max.Y, box.Max.Z);
            // Box centre. Example: min (0,0,2) and max (2,2,6) give centre (1,1,4).
            var bbOrig = (bbMin + bbMax) * 0.5;
            // Half-size per axis. Each corner is the centre plus or minus these components, which
            // is what the per-plane extent test relies on.
            var bbP = 0.5 * (bbMax - bbMin);
            var r = bbP.Length();

            foreach (var item in m_clippings)
            {
                // Signed distance of the box centre from the plane (x,y,z)·p = w, assuming (x,y,z)
                // is a unit normal. Example: plane (0,0,1,10) and centre z = 4 gives s = -6.
                var s = item.x * bbOrig.X + item.y * bbOrig.Y + item.z * bbOrig.Z - item.w;
                // r is the box's projected half-extent along the plane normal, so it overwrites
                // the sphere radius computed above. A box is culled only when every corner lies on
                // the negative side. Example: half-size z = 2 gives r = 2, and s = -6 < -2 culls
                // it.
                r = Math.Abs(item.x * bbP.X) + Math.Abs(item.y * bbP.Y) + Math.Abs(item.z * bbP.Z);
                // Any single plane fully excluding the box is enough to skip the item. Boxes that
                // straddle a plane are kept. An empty m_clippings list never clips anything.
                if (s < -r)
                {
                    // invisible
                    return true;
                }
            }
            // Reached when the box straddles every plane or lies on its positive side, so the item
            // stays visible.
            return false;
        }


        /// <summary>
        /// Prepares one export run. It stores the arguments, creates the scene description, opens
        /// the project, clears the stacks and creates empty lookup tables. Calling it again drops
        /// the previous run's tables.
        /// </summary>
        public static void InitProject(vim.ExportArgs axport_args)
        {
            exportArgs = axport_args;
            vimexp.Utils.UnitInfo.Create<Utils.UnitInfo>();
            m_SceneDesc = new SceneDesc();
            amazon.lib.Log.Write("SceneDesc created");

            // The project is opened with the scene description's data, so m_SceneDesc has to be
            // created on the line above first.
            m_vib_project = vim.Vimexp2.InitialProject.OpenProject(axport_args, m_SceneDesc.data, Utils.GetSiteLocation());
            amazon.lib.Log.Write("m_vib_project created");
            // The document stack is emptied so that the first PushDocument of the run has no
            // parent scene node.
            m_docstack.Clear();
            m_ProjectProps.Clear();
            // Fresh tables for each run. PushDocument reads all three and would fail on nulls if
            // InitProject had not run.
            m_scenes = new Dictionary<string, Scene>();
            doc_scenes_by_id = new Dictionary<UInt64, string>();
            cads_nodes_by_id = new Dictionary<string, vim.VimedTreeNode>();

            // Only CAD entries with both a link and a root node below are indexed. Others add
            // nothing to cads_nodes_by_id.
            var cads = m_vib_project.Prj4_GetCads();
            amazon.lib.Log.Write("m_vib_project.Prj4_GetCads()");

            foreach (var item in cads)
            {
                if (item.link != null)
                {
                    if (item.link.root != null)
                    {
                        amazon.lib.Log.Write("Select CAD: {0}", item.id);
                        // Each node visited by the traversal is keyed by its source_id, which
                        // PushDocument later compares against the file-hash string.
                        item.link.root.traverseChilds((node) =>
                        {
                            vim.VimedTreeNode n;
                            // The first node seen for a source_id wins. Later duplicates are
                            // ignored rather than making Add throw.
                            if (!cads_nodes_by_id.TryGetValue(node.source_id, out n))
                                cads_nodes_by_id.Add(node.source_id, node);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Finishes the run. It saves phases and closes every opened scene, then closes the
        /// project, and finally clears the static state. With cancel set, phases are not saved and
        /// the close is logged as cleanup. The result is NO_SCENE when there was nothing to close
        /// or no scene closed Ok. Otherwise it is Ok, unless the project close itself fails.
        /// </summary>
        public static amazon.lib.ResultInfo Close(bool cancel)
        {
            // The stopwatch scope wraps the whole method, including the early NO_SCENE return.
            using (var sw = new ralveto.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close"))
            {
                amazon.lib.ResultInfo ret = new amazon.lib.ResultInfo(amazon.lib.Result.NO_SCENE);
                // Returns NO_SCENE only when no scenes were opened and no sheets are pending.
                // Otherwise the project still has to be closed.
                if (m_scenes == null && (vim.Vimexp2.InitialProject.planesExp == null || vim.Vimexp2.InitialProject.planesExp.Sheets == null
                    || vim.Vimexp2.InitialProject.planesExp.Sheets.sheets == null || vim.Vimexp2.InitialProject.planesExp.Sheets.sheets.Count == 0))
                {
                    return ret;
                }
                // With no scenes but pending sheets, the result starts Ok, so only the project
                // close below can turn it into an error.
                ret = amazon.lib.ResultInfo.Ok;
                if (m_scenes != null && m_scenes.Count > 0)
                {
                    // Ok only once a scene closes Ok.
                    ret = new amazon.lib.ResultInfo(amazon.lib.Result.NO_SCENE);
                    // Each scene is closed in its own try block, so one scene that throws is
                    // logged and the remaining scenes are still closed.
                    foreach (var item in m_scenes)
                    {
                        try
                        {
                            // Phases are written only on a normal close. A cancelled close
                            // discards them.
                            if (!cancel)
                                item.Value.SavePhases();

                            if (item.Value.Close(m_vib_project, cancel).IsOk)
                                ret = amazon.lib.ResultInfo.Ok;
                        }
                        catch (Exception ex)
                        {
                            amazon.lib.Log.Write("During SCene closing exception occurred: {0}", ex.ToString());
                        }
                    }
                }
                // Uses the export arguments stored by InitProject, not those passed to
                // StartExport.
                var _ret = vim.Vimexp2.InitialProject.Close(cancel, exportArgs.export_params.model3d);
                // A failure from the project close replaces an OK result but does not overwrite an
                // earlier error.
                if (ret.IsOk && !_ret.IsOk)
                    ret = _ret;

                // Static state is reset here so the next InitProject starts clean. fileModelItems
                // must be cleared because it caches the previous document's search.
                m_scenes = null;
                m_vib_project = null;
                m_docstack.Clear();
                m_ProjectProps.Clear();
                // doc_scenes_by_id and cads_nodes_by_id are not cleared here. InitProject replaces
                // them with new tables at the start of the next run.
                fileModelItems = null;
                return ret;
            }
        }

        /// <summary>
        /// Set by StartExport. SetProgress allows null, but ExportModelItem and StartExport use it
        /// directly.
        /// </summary>
        private static ProgressBar m_progressBar = null;

        /// <summary>
        /// Adds up the fragment counts of every child node of a COM partition, so it counts
        /// fragments, not nodes. Example: two children with 3 and 5 fragments give 8. A partition
        /// without children gives 0.
        /// </summary>
        static int GetItemsCount(Autodesk.Navisworks.Api.Interop.ComApi.InwOaPartition2 partition)
        {
            int result = 0;
            var collection = partition.Children();
            foreach (Autodesk.Navisworks.Api.Interop.ComApi.InwOaNode item in collection)
            {
                result += item.Fragments().Count;
            }
            return result;
        }

        /// <summary>
        /// Timing and throughput counters for one export. StartExport calls init with the progress
        /// maximum, ExportModelItem calls step(1) per item, and finish logs the final range and a
        /// summary.
        /// </summary>
        internal static class stats
        {
            /// <summary>
            /// Item count so far. _last_n holds the count at the previous log line, and _step is
            /// the number of items per logging range.
            /// </summary>
            static int _num = 0;
            static int _last_n = 0;
            static int _step = 0;
            static internal System.Diagnostics.Stopwatch _sw;
            /// <summary>
            /// Sum of the intervals that ended in a log line. It is the divisor of the running
            /// average and the base for "Other" time.
            /// </summary>
            static long _tot_time = 0;

            static internal long tm_props = 0;
            static internal long tm_mats = 0;
            static internal long tm_meshes = 0;
            static internal long tm_meshes_triangle = 0;
            static internal long tm_meshes_point = 0;
            static internal long tm_meshes_lines = 0;

            /// <summary>
            /// Incremented by ExportModelItem before and after the geometry-existence check. finish
            /// reports them as "with mesh of total".
            /// </summary>
            static internal long num_modelitems = 0;
            static internal long num_modelitems_withmesh = 0;

            /// <summary>
            /// Resets the counters and starts the interval timer. The value passed in is the
            /// progress maximum, which counts roots plus all descendants.
            /// </summary>
            static internal void init(int max_step)
            {
                tm_props = 0;
                tm_mats = 0;
                tm_meshes = 0;
                tm_meshes_triangle = 0;
                tm_meshes_point = 0;
                _tot_time = 0;
                _num = _last_n = 0;
                // With max_step below 20, the division gives 0, and the next line forces 1 so the
                // range index in step() never divides by zero.
                _step = max_step / 20;
                if (_step == 0) _step = 1;
                _sw = System.Diagnostics.Stopwatch.StartNew();
            }
            /// <summary>
            /// step(-1) always logs, because of its n == -1 test, so the last partial range is
            /// reported before the summary. "Other" is the logged time minus props, materials and
            /// meshes. Example: 10000 ms total, 6000 mesh, 2000 props and 1000 mats give 1000 ms.
            /// </summary>
            static internal void finish()
            {
                step(-1);
                amazon.lib.Log.Write("Timings:");
                amazon.lib.Log.Write("  Props : {0}", ralveto.Utils.MillisecToString(tm_props));
                amazon.lib.Log.Write("  Mats  : {0}", ralveto.Utils.MillisecToString(tm_mats));
                string s = string.Format("  Mesh  : {0} / {1} (triangles)", ralveto.Utils.MillisecToString(tm_meshes), 
                    ralveto.Utils.MillisecToString(tm_meshes_triangle));
                if (tm_meshes_point > 0)
                    s += string.Format(" / {0} (point)", ralveto.Utils.MillisecToString(tm_meshes_point));
                if (tm_meshes_lines > 0)
                    s += string.Format(" / {0} (lines)", ralveto.Utils.MillisecToString(tm_meshes_lines));
                amazon.lib.Log.Write(s);
                amazon.lib.Log.Write("  Other : {0}", 
                    ralveto.Utils.MillisecToString(_tot_time - (tm_meshes + tm_props + tm_mats)));
                amazon.lib.Log.Write("  {0} of {1} items", num_modelitems_withmesh, num_modelitems);
            }

            /// <summary>
            /// n is the number of items just handled. The finish marker -1 adds nothing to the
            /// count.
            /// </summary>
            static internal void step(int n)
            {
                if (n > 0)
                    _num += n;
                // Time since the timer was last restarted, which is the length of the current
                // interval and not of the whole run.
                long _tm = _sw.ElapsedMilliseconds;
                if (_step > 0)
                {
                    // Logs at most about 20 ranges per run (_step = max/20), plus the first call,
                    // the final call (n == -1), and any interval longer than 30 s. The step-count
                    // trigger fires only while the interval is under 20 s.
                    if (_tm > 30 * 1000 || n == -1 || _last_n == 0 || _num - _last_n > _step && _tm < 20 * 1000)
                    {
                        _tot_time += _tm;
                        // Items per second since the last log. Example: 500 items in 2000 ms gives
                        // 250/s. A zero elapsed time reports 0 instead of dividing by zero.
                        long speed = _tm == 0 ? 0 : 1000 * (_num - _last_n) / _tm;
                        // Running average over the summed logged intervals. _tot_time only grows
                        // when a range is logged, so time between logs is counted at the next log.
                        long avg = _tot_time == 0 ? 0 : 1000 * (_num) / _tot_time;
                        _last_n = _num;
                        // Range index from the item count. Example: _step = 50 and _last_n = 149
                        // give (149 + 1) / 50 = 3.
                        amazon.lib.Log.Write("range : {0}, {1}/s, avg:{2}/s", 
                            (_last_n + 1) / _step, ralveto.Utils.ShortNum(speed), ralveto.Utils.ShortNum(avg));
                        // Restarts the interval timer. Elapsed time is therefore per range, which
                        // is why it is added to _tot_time.
                        _sw = System.Diagnostics.Stopwatch.StartNew();
                        // The full collection runs after the timer restart, so its cost is counted
                        // in the next interval's speed.
                        GC.Collect();
                    }
                }
            }
        }

        /// <summary>
        /// Runs one export over all root items of the active document. It sets per-run options,
        /// sizes the progress bar, exports levels and may push a shared root scene. It then exports
        /// each root, and afterwards adds leftover levels and lights to the current scene. It
        /// returns CANCELLED, NO_SCENE when no root exported, an error result on an exception, or
        /// Ok. Inside this method exportArgs refers to the parameter, which hides the static field
        /// set by InitProject.
        /// </summary>
        public static amazon.lib.ResultInfo StartExport(vim.ExportArgs exportArgs, ProgressBar pb, VSHEETS vsheets)
        {
            amazon.lib.ResultInfo ret = amazon.lib.ResultInfo.Ok;
            try
            {
                // Localized category name that ExportModelItem gives to point-cloud scene items.
                pointCloudCategory = LocResources.Resources.PointCloudCategory;
                
                render_appearance = exportArgs.export_params.render_appearance;

                // Geometry counts as a mesh in ExportModelItem only if its primitive types overlap
                // this set. Lines-only geometry is therefore never exported as a mesh, and points
                // count only when the point-cloud option is on.
                validPrimitiveTypes = Autodesk.Navisworks.Api.PrimitiveTypes.Triangles
                    | Autodesk.Navisworks.Api.PrimitiveTypes.Text;
                if (exportArgs.export_params.point_cloud)
                    validPrimitiveTypes |= Autodesk.Navisworks.Api.PrimitiveTypes.Points;

                UnitConverter.Inint_UnitConverter();

                var state = new State
                {
                    objType = vimexp.ObjectDesc.ObjectType.MOT_KEY
                };

                m_progressBar = pb;
                // The maximum is reset to 0 here and then built up from the root items below, so
                // an empty document leaves it at 0.
                m_progressBar.Value = 0;
                m_progressBar.Begin("Start export");
                m_progressBar.Maximum = 0;

                List<Autodesk.Navisworks.Api.ModelItem> items = new List<Autodesk.Navisworks.Api.ModelItem>();
                // Roots are copied to a list, so their count can be read for multi-root handling
                // and the list walked twice.
                Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems.CopyTo(items);
                foreach (Autodesk.Navisworks.Api.ModelItem item in items)
                {
                    // Progress maximum is the number of descendants plus the root itself, for
                    // every root.
                    m_progressBar.Maximum += item.Descendants.Count() + 1;
                }

                amazon.lib.Log.Write("render_appearance : {0}", render_appearance);

                exportSettings = Utils.ExportSettings.Create();
                Lights.ResetLightExported();

                // One logging range is a twentieth of the progress maximum. Example: maximum 10000
                // gives a range of 500 items.
                stats.init(m_progressBar.Maximum);
                // Levels from a previous export are dropped. Nested scene closing moves levels
                // into those scenes, and whatever remains is added to the current scene at the
                // end.
                vLevels.m_levels.Clear();
                if(exportArgs.export_params.levels)
                {
                    Levels.ExportLevels(m_current_scene, vLevels);
                }
                var retState = RetFlags.Ok;
                bool allOk = false;
                // The item path starts empty for each run. Root names are never pushed, so logged
                // paths begin at a root's children.
                currentItemPath.Clear();
                // When there are several root files, one shared root scene is pushed first so each
                // file's scene nests under it.
                if (items.Count > 1 && exportSettings.AddNodeForMultiplyRoots)
                    PushDocument(null);
                foreach (Autodesk.Navisworks.Api.ModelItem item in items)
                {
                    // Items named for remote export are skipped here and again inside
                    // ExportModelItem, so they add nothing to this scene.
                    if (m_itemsForRemoteExport.Contains(item.DisplayName))
                        continue;
                    // With several roots, progress labels get a bracketed file prefix.
                    RetFlags ret0 = ExportModelItem(items.Count > 1 ? "[" + item.DisplayName + "] : " : "", item, null, state);
                    if (m_progressBar.isCanceled)
                    {
                        System.Diagnostics.Trace.WriteLine("Export of the scene was aborted.");
                        return new amazon.lib.ResultInfo(amazon.lib.Result.CANCELLED);
                    }
                    // Succeeds if any root exported. Failure flags are accumulated only from roots
                    // that did not return Ok.
                    if (ret0.HasFlag(RetFlags.Ok))
                        allOk = true;
                    else
                        retState |= ret0;
                }
                // Flushes the final stats range and writes the timing summary before the result is
                // decided.
                stats.finish();
                if (!retState.HasFlag(RetFlags.Ok))
                    amazon.lib.Log.Write("ExportModelItems : flags : {0}", retState);
                if (!allOk)
                    return new amazon.lib.ResultInfo(amazon.lib.Result.NO_SCENE, "No scenes exported");
                // Levels not consumed by a nested scene's close go into the scene that is current
                // after the walk.
                if (vLevels.m_levels.Count > 0)
                    m_current_scene.Add(vLevels);
                // Lights are added once with the root state, after all roots have been exported.
                Lights.AddLights(state);
                if (m_progressBar.isCanceled)
                    System.Diagnostics.Trace.WriteLine("Export of the scene was aborted.");
            }
            catch (Exception ex)
            {
                // The error is logged and returned as a result instead of thrown. The finally
                // block still completes the progress bar.
                amazon.lib.Log.WriteError("Export Scene", ex);
                ret = amazon.lib.ResultInfo.FromException(ex, "Export Scene");
            }
            finally
            {
                // When items are sent for remote export, the bar is left unfinished because
                // progress continues elsewhere.
                if (m_itemsForRemoteExport.Count == 0)
                {
                    m_progressBar.Value = m_progressBar.Maximum;
                    m_progressBar.PerformStep("Completed");
                }
            }
            return ret;
        }

        /// <summary>
        /// Checks whether a File model item maps to the given scene id. It uses the same two hashes
        /// PushDocument can assign, either the source file alone or display name plus source file.
        /// </summary>
        static bool isSameSceneId(Autodesk.Navisworks.Api.ModelItem mi, UInt64 scene_id)
        {
            // Hidden items and items without a model never count toward shared-scene references.
            if (mi.IsHidden || !mi.HasModel)
                return false;

            var id1 = vim.Hash.Long(mi.Model.SourceFileName);
            if (id1 == scene_id)
                return true;

            // Must produce the same two ids PushDocument can assign: file hash, or hash of display
            // name plus file.
            return vim.Hash.Long(mi.DisplayName + mi.Model.SourceFileName) == scene_id;
        }
        
        /// <summary>
        /// Result of the File-item search, kept across numSameDocs calls. Close sets it back to
        /// null.
        /// </summary>
        static Autodesk.Navisworks.Api.ModelItemCollection fileModelItems = null;
        /// <summary>
        /// Counts visible File items whose hash matches scene_id. PushDocument uses the count as
        /// the scene's reference count. Example: one file appended twice under the same display
        /// name gives both items the same id, so the count is 2.
        /// </summary>
        static int numSameDocs(UInt64 scene_id)
        {
            // The File-item search runs once and is cached until Close resets fileModelItems.
            // Changes to the document after the first call are not seen.
            if (fileModelItems == null)
            {
                using (ralveto.Utils.LogStopwatch.New("FindAllFileModelItems"))
                {
                    Autodesk.Navisworks.Api.Search search = new Autodesk.Navisworks.Api.Search();
                    // Matches below a matched item are kept, so a File nested inside another File
                    // is also found.
                    search.PruneBelowMatch = false;
                    search.SearchConditions.Add(Autodesk.Navisworks.Api.SearchCondition.HasPropertyByDisplayName(
                        Autodesk.Navisworks.Api.PropertyCategoryNames.Item, Autodesk.Navisworks.Api.DataPropertyNames.ItemType)
                        .EqualValue(Autodesk.Navisworks.Api.VariantData.FromDisplayString("File")));
                    // The search starts from every item and covers each one and its descendants,
                    // so every File item in the document is found.
                    search.Selection.SelectAll();
                    search.Locations = Autodesk.Navisworks.Api.SearchLocations.DescendantsAndSelf;

                    fileModelItems = search.FindAll(Autodesk.Navisworks.Api.Application.ActiveDocument, false);
                }
            }
            // The filter runs each time against the cached items, so hidden or model-less items
            // are excluded by isSameSceneId on every call.
            return fileModelItems.Where(x => isSameSceneId(x, scene_id)).Count();
        }

        /// <summary>
        /// Opens a scene for a model item, or the shared root scene when modelItem is null. It
        /// chooses the scene id, adds the scene to the project under the node on top of the
        /// document stack, pushes that node, and creates or reuses the Scene object. It returns
        /// null when the item belongs to the model already on top of the stack.
        /// </summary>
        private static vimexp.Project.Scene PushDocument(Autodesk.Navisworks.Api.ModelItem modelItem)
        {
            Autodesk.Navisworks.Api.Model model = null;
            UInt64 scene_id = 0;
            bool hidden = false;
            vim.Transform_d tran;
            string nodeid;
            string file_name;
            vim.CadModelMergeData cad;
            vim.CadModelMergeData md;
            if (modelItem != null)
            {
                model = modelItem.Model;
                hidden = modelItem.IsHidden;
                amazon.lib.Log.Write("Push document '{0}' ({1})", modelItem.DisplayName, model.SourceFileName);
                if (!hidden)
                {
                    // The transform is logged only for visible items. Hidden items log a marker
                    // instead.
                    amazon.lib.Log.Write("  " + (modelItem.Transform.IsIdentity() ? "  Transform : Identity" : modelItem.Transform.ToString()));
                }
                else
                {
                    amazon.lib.Log.Write("  scene is hidden");
                }
                // A nested item belonging to the model already on top of the stack opens no new
                // scene, so null is returned and the caller keeps the current one.
                if (m_docstack.Count > 0 && m_docstack.Peek().model == model)
                    return null;

                vim.Vector3d pos;
                // Only the translation of the item transform becomes the scene origin. Its
                // rotation is not used here.
                if (exportSettings.SceneTransform)
                    pos = new vim.Vector3d(modelItem.Transform.Translation.X,
                        modelItem.Transform.Translation.Y, modelItem.Transform.Translation.Z);
                else
                    pos = new vim.Vector3d(0, 0, 0);
                tran = vim.Transform_d.CreateIdentity();
                // The origin is converted to viewer axes and divided by the export scale, so it is
                // in the same units as the exported geometry.
                tran.Orig = vim.Vector3d.ConvertToViewer(pos) / Utils.GetScale();

                UInt64 id = vim.Hash.Long(model.SourceFileName);
                nodeid = id.ToString();
                // The hash of the source file alone collides when the same file is appended more
                // than once. The lookups below disambiguate it with the display name.
                scene_id = id;   // !!! NOT UNIQUE !

                vim.VimedTreeNode cad_node;
                if (cads_nodes_by_id.TryGetValue(nodeid, out cad_node))  // node id == cad id
                {
                    // Uses the file-only id when the matched CAD node has no name or has the same
                    // display name. Otherwise the id becomes the hash of display name plus file,
                    // to separate same-file instances.
                    if (string.IsNullOrEmpty(cad_node.display_name)
                        || cad_node.display_name == modelItem.DisplayName)
                    {
                        scene_id = id;
                    }
                    else
                    {
                        scene_id = vim.Hash.Long(modelItem.DisplayName + model.SourceFileName);
                    }
                }
                else
                    scene_id = id;

                string doc_name;
                bool scene_id_ok = true;
                // If this id is already taken by another document name, it is rehashed with the
                // display name. If the name matches, the existing id is reused and not re-added,
                // since Dictionary.Add would throw on a duplicate key.
                while (doc_scenes_by_id.TryGetValue(scene_id, out doc_name))
                {
                    scene_id_ok = false;
                    if (doc_name == modelItem.DisplayName)
                        break;

                    amazon.lib.Log.Write("Found scene with same SourceFileName [{0}]", doc_name);
                    scene_id = vim.Hash.Long(modelItem.DisplayName + model.SourceFileName);
                    scene_id_ok = true;
                }
                if (scene_id_ok)
                    doc_scenes_by_id.Add(scene_id, modelItem.DisplayName);

                // The project scene node id is the final, disambiguated scene id.
                nodeid = scene_id.ToString();
                // Merge data for this model item. It is used below both to match existing merge
                // entries and later to set the node's CAD model id.
                cad = Utils.GetModelMergeData(modelItem);
                // Merge data is matched only for entries where both sides have no CAD transform.
                // Transformed entries are never reused.
                md = exportArgs.scene_merge_params == null ? null 
                    : exportArgs.scene_merge_params.models.Find((item) =>
                {
                    return item.cad_model_id == cad.cad_model_id && item.file_name == cad.file_name
                        && item.cad_transform == null && cad.cad_transform == null;
                });
                // The project records the real source path. The shared root scene uses "none".
                file_name = model.SourceFileName;
            }
            else
            {
                // The shared root scene has an identity transform, no merge data and the fixed
                // Navis root node id.
                tran = vim.Transform_d.CreateIdentity();
                md = null;
                file_name = "none";
                nodeid = vim.VimedTreeNode.NavisRootNodeId;
                cad = null;
            }

            // The node on top of the stack becomes the parent, so a file scene pushed after the
            // shared root nests under it. The first scene of a run has no parent.
            var scene = m_vib_project.AddScene(nodeid, file_name, tran,
                m_docstack.Count == 0 ? null : m_docstack.Peek().node, md);

            if (modelItem != null)
            {
                // cad is non-null here because it is set in the same modelItem != null branch
                // above.
                scene.node.cad_model_id = cad.cad_model_id;
                scene.node.display_name = modelItem.DisplayName;
                scene.node.invisible = hidden;
            }

            // The pushed entry records the model, so later items from the same model are
            // recognized by the check at the top.
            m_docstack.Push(new DocNode()
            {
                model = model,
                node = scene.node
            });

            // A scene id seen before in this run reuses its Scene object. Only a new Scene gets
            // the scene description added.
            if (!m_scenes.ContainsKey(scene.sceneId))
            {
                m_current_scene = new Scene(scene);
                m_current_scene.SetSceneName(modelItem != null ? modelItem.DisplayName : "sceneRoot");
                m_current_scene.Add(m_SceneDesc);
                m_scenes.Add(scene.sceneId, m_current_scene);
            }
            else
            {
                m_current_scene = m_scenes[scene.sceneId];
            }
            // refCount is set only once per scene, to the number of File items sharing this scene
            // id. The finally block in ExportModelItem closes the scene only when that count
            // reaches zero.
            if (m_current_scene.refCount == 0)
            {
                // A count of 0 or 1 leaves refCount at 0. The closing hook then decrements it to
                // -1, which still closes the scene.
                int cnt = numSameDocs(scene_id);
                if (cnt > 1)
                    m_current_scene.refCount = cnt;
            }
            return scene;
        }

        /// <summary>
        /// Axis matrix for the current root model, set by buildModelMatrix. ExportModelItem sets it
        /// to null when the default matrix is requested.
        /// </summary>
        internal static vimexp.Matrix3x3d currentModelMatrix { get; private set; }
        internal static bool IsDefaultModelMatrix { get; private set; }

        /// <summary>
        /// Derives the model's axis matrix from its up, front and right vectors. It acts only on a
        /// root item that has a model. A model without both up and front vectors leaves both
        /// properties unchanged from earlier calls.
        /// </summary>
        static void buildModelMatrix(Autodesk.Navisworks.Api.ModelItem modelItem)
        {
            if (modelItem.HasModel)
            {
                if (modelItem.Parent == null)
                {
                    var model = modelItem.Model;
                    if (model.HasFrontVector && model.HasUpVector)
                    {
                        var r = new vimexp.Matrix3x3d();
                        var ret = new vimexp.Matrix3x3d()
                        {
                            m00 = 1, m01 = 0, m02 = 0,
                            m10 = 0, m11 = 0, m12 = -1,
                            m20 = 0, m21 = 1, m22 = 0,
                        };
                        // Z-up reference vector. The initial values of the other three vectors are
                        // always replaced in one of the branches below.
                        var vup_def = new vimexp.Vector3d(0, 0, 1);
                        var vup = new vimexp.Vector3d(0, 0, 1);
                        var vfront = new vimexp.Vector3d(0, 0, 1);
                        var vright = new vimexp.Vector3d(0, 0, 1);

                        if (exportSettings.ApplyTransformToModelMatrix)
                        {
                            var m = new vimexp.Matrix3x3d();
                            // The columns of the model's linear transform become the basis. The
                            // vectors are mapped through its inverse, so they are expressed in the
                            // model's untransformed axes.
                            var tm = model.Transform.Linear;
                            m.SetBasisX(tm.Get(0, 0), tm.Get(1, 0), tm.Get(2, 0));
                            m.SetBasisY(tm.Get(0, 1), tm.Get(1, 1), tm.Get(2, 1));
                            m.SetBasisZ(tm.Get(0, 2), tm.Get(1, 2), tm.Get(2, 2));

                            vup = m.transformVectorInv(model.UpVector.X, model.UpVector.Y, model.UpVector.Z);
                            vfront = m.transformVectorInv(model.FrontVector.X, model.FrontVector.Y, model.FrontVector.Z);
                            vright = m.transformVectorInv(model.RightVector.X, model.RightVector.Y, model.RightVector.Z);
                        }
                        else
                        {
                            vup = new vimexp.Vector3d(model.UpVector.X, model.UpVector.Y, model.UpVector.Z);
                            vfront = new vimexp.Vector3d(model.FrontVector.X, model.FrontVector.Y, model.FrontVector.Z);
                            vright = new vimexp.Vector3d(model.RightVector.X, model.RightVector.Y, model.RightVector.Z);
                        }
                        
                        // Right vector derived as the cross product of front and up. It is used
                        // both for the orientation test and as the basis X axis.
                        var vright_____ = vfront.Cross(vup);

                        // The fixed matrix is used when up is within 0.005 of +Z and the model
                        // either has no right vector or its right vector agrees in direction with
                        // the derived one (positive dot product).
                        if (vup.AlmostEqual(vup_def, 0.005)
                            && (model.RightVector.IsZero || vright_____.Dot(vright) > 0)
                            )
                        {
                            if (model.RightVector.IsZero)
                                amazon.lib.Log.Warning("model RightVector IsZero");
                            amazon.lib.Log.Write("Assume using default Coordinate System");
                            currentModelMatrix = ret;
                            IsDefaultModelMatrix = true;
                        }
                        else
                        {
                            // Otherwise the basis is built as right, up and negated front.
                            r.SetBasisX(vright_____.x, vright_____.y, vright_____.z);
                            r.SetBasisY(vup.x, vup.y, vup.z);
                            r.SetBasisZ(-vfront.x, -vfront.y, -vfront.z);
                            currentModelMatrix = r;
                            // A basis built this way that still matches the fixed matrix within
                            // 1e-6 is reported as default.
                            if (!r.AlmostEqual(ret, 1e-6))
                            {
                                amazon.lib.Log.Write("Use non-default Coordinate System");
                                IsDefaultModelMatrix = false;
                            }
                            else
                            {
                                IsDefaultModelMatrix = true; // vup vectors are valid
                            }
                        }
                    }
                    else
                    {
                        amazon.lib.Log.Write("model has no Up and/or Front vector");
                    }
                    return;
                }
            }
            else
                amazon.lib.Log.Write("scene has no model");
        }

        /// <summary>
        /// Recursively clones the position subtree of an earlier instance under a new position,
        /// then gives each clone new mesh object descriptors. The clones reuse the original mesh
        /// and material linker ids.
        /// </summary>
        static void CopyPositionsHierarhy(PosComponent pos_to, PosComponent pos_from, PropComponent parent_prop, State state)
        {
            if (pos_from.Childs != null)
            {
                foreach (PosComponent item in pos_from.Childs)
                {
                    PosComponent _new = new PosComponent(item);
                    _new.SetParent(pos_to);
                    _new.data_authoring_tool_id = item.data_authoring_tool_id;
                    PropComponent pcomp = (PropComponent)item.PropComp;
                    PropComponent pc2 = null;
                    // A property is cloned only when the source property has a parent and a new
                    // parent property is given. The clone is then passed down, so descendants are
                    // reparented to it.
                    if (pcomp != null && pcomp.Parent != null && parent_prop != null)
                    {
                        pc2 = new PropComponent(pcomp, parent_prop);
                        _new.PropComp = pc2;
                        _new.data_prop_id = pc2.Id;
                        state.current_scene.Add(pc2);
                    }
                    else
                    {
                        _new.data_prop_id = item.data_prop_id;
                        _new.PropComp = item.PropComp;
                    }
                    // The child's own subtree is copied before the child is added to the scene.
                    // When no property was cloned, pc2 is null, so no deeper property is cloned
                    // either.
                    CopyPositionsHierarhy(_new, item, pc2, state);
                    state.current_scene.Add(_new, _new.IfcGuid);
                }
            }
            if (pos_from.data_model_ids != null)
            {
                // Ids without a descriptor in m_mod are skipped. When several ids match,
                // data_model_id is overwritten each time, so the last match is kept.
                foreach (var guid in pos_from.data_model_ids)
                {
                    MeshObjectDesc obj = null;
                    if (state.current_scene.m_mod.TryGetValue(guid, out obj))
                    {
                        vimexp.ObjectDesc.ObjectType otyp = vimexp.ObjectDesc.ObjectType.MOT_KEY;
                        var prop_id = pos_from.data_prop_id;
                        // For ALL scenes the container-node property replaces the source's. If the
                        // result equals the target's own property, the mapping-node property is
                        // used instead, except for NWC scenes.
                        if(state.st == SceneType.ALL)
                        {
                            prop_id = Utils.GetPropertyForNodeType(NodeType.VIBNT_CONTAINER_NODE, pos_to, out otyp);
                        }
                        if (prop_id == pos_to.data_prop_id && state.st != SceneType.NWC)
                        {
                            prop_id = Utils.GetPropertyForNodeType(NodeType.VIBNT_MAPPING_NODE, pos_to, out otyp);
                        }

                        MeshObjectDesc new_mod = new MeshObjectDesc(obj.data.mesh_id, obj.m_matlinkerId, 
                            prop_id,
                            obj.data.object_type);
                        state.current_scene.Add(new_mod);
                        pos_to.data_model_id = new_mod.Id;
                    }
                }
            }
        }

        /// <summary>
        /// Exports an IFC space as a room. It adds a property, a position and a room mesh built at
        /// the position's absolute transform, plus a mesh object that links them. The position is
        /// added last, after its model id has been set.
        /// </summary>
        static void ExportIfcSpace(Autodesk.Navisworks.Api.ModelItem mi, ref State st, PosComponent parent)
        {
            var prop = new PropComponent(mi, ref st, true);
            st.current_scene.Add(prop);
            var posobj = new PosComponent(null, mi, prop, null, true);
            var mesh = st.current_scene.AddRoom(mi, posobj.AbsTransform(), ref st);

            var mod1 = new MeshObjectDesc(mesh.Id, mesh.m_matLinkerId, prop.Id, vimexp.ObjectDesc.ObjectType.MOT_KEY);
            st.current_scene.Add(mod1);
            posobj.data_model_id = mod1.Id;

            st.current_scene.Add(posobj);
        }

        /// <summary>
        /// Set from the export parameters in StartExport. When true, items with a mesh collect
        /// appearance property categories for AddMesh.
        /// </summary>
        public static bool render_appearance = false;

        /// <summary>
        /// Flag results that ExportModelItem returns to its caller, which merges them to decide
        /// whether a node is added.
        /// </summary>
        [Flags]
        public enum RetFlags
        {
            Cancelled    = 0x01, // prg cancelled
            Hidden       = 0x02, // set invisible or inactive
            Clipped      = 0x04, // clipped
            NoMesh       = 0x08, // empty scene
            Ok           = 0x20,
            /// <summary>
            /// Includes the Ok bit, so HasFlag(Ok) is also true for AddParentProp results.
            /// </summary>
            AddParentProp = 0x10 | 0x20,    // set flag to set parent_prop
        };
        static string pointCloudCategory;
        static Autodesk.Navisworks.Api.PrimitiveTypes validPrimitiveTypes;

        /// <summary>
        /// Exports one model item and its subtree, recursing through its children. It returns Ok
        /// when something was added. It returns Hidden, Clipped, NoMesh or Cancelled when the item
        /// was skipped, or the merged child flags when no child succeeded. It returns AddParentProp
        /// when the parent's property should be reparented. Scene items open a scene through
        /// PushDocument, and a closing hook closes nested scenes and pops the stack.
        /// </summary>
        static RetFlags ExportModelItem(string sceneName, Autodesk.Navisworks.Api.ModelItem modelItem, PosComponent parent, State state)
        {
            if (m_progressBar.isCanceled)
                return RetFlags.Cancelled;
            // depth is not decremented on return. This works only because State is passed by value
            // to each call, so each branch sees its own depth. The ref passes inside this method
            // still change the local copy.
            if (++state.depth >= exportSettings.MaxDepth)
            {
                // Only the first five path names are logged, to keep the line short.
                amazon.lib.Log.Write("Hierarchy depth > {0}, skipping processing ({1})", exportSettings.MaxDepth, CurrentItemPathStr(5));
                return RetFlags.Hidden;
            }
            var displayName = modelItem.DisplayName;
            var className = modelItem.ClassDisplayName;

            if (m_itemsForRemoteExport.Contains(displayName))
                return RetFlags.Hidden;
            

            stats.num_modelitems++;
            // Subtrees with no geometry at all return before the progress bar is stepped.
            if(exportSettings.CheckGeomExist && modelItem.FindFirstGeometry() == null)
            {
                return RetFlags.NoMesh;
            }
            stats.num_modelitems_withmesh++;

            // special case for point cloud
            var isPtCloudMODEL = 
                modelItem.HasModel && modelItem.ClassName == "LcOaPartition";
            // With SplitNWDToScenes, only point-cloud partitions within two levels start scenes.
            // Otherwise only the top-level model item does.
            bool isScene = exportSettings.SplitNWDToScenes ?
                isPtCloudMODEL && !(state.depth > 2)
                : modelItem.HasModel && modelItem.Parent == null;

            // sceneName is a local copy passed to the children, so a File item's prefix applies to
            // its whole subtree. Example: "ArchitectureModel.nwc" becomes "[ArchitectureMo...] :
            // ".
            if(className == "File")
            {
                // File names longer than 16 characters are cut to 14 characters plus "..." to keep
                // progress text short.
                if (displayName.Length > 16)
                    sceneName = "[" + displayName.Substring(0, 14) + "...] : ";
                else
                    sceneName = "[" + displayName + "] : ";
            }

            // Items with an empty display name show their class name on the progress bar.
            m_progressBar.PerformStep(sceneName + (string.IsNullOrEmpty(displayName) ? className : displayName));
            stats.step(1);

            // IFC spaces are exported as rooms and return at once, so their children are not
            // visited.
            if(className == "IFCSPACE")
            {
                ExportIfcSpace(modelItem, ref state, parent);
                return RetFlags.Ok;
            }

            // The stopwatch is created only for models, or when all items are logged. Its callback
            // is the cleanup that closes the scene, so for scene items it always runs because they
            // have a model.
            using (var stopWatch = exportSettings.LogAllModelItem || modelItem.HasModel ?
                new ralveto.Utils.LogStopwatch("ExportModelItem : '" + displayName + "'", () =>
                 {
                     // finally
                     if (isScene && state.current_scene != null)
                     {
                         // A nested scene is finished here. A top-level scene item has no parent,
                         // so its Scene is only stored as m_current_scene, and StartExport adds
                         // levels and lights to it.
                         if (modelItem.Parent != null)
                         {
                             bool hadLevel = false;
                             // Levels and lights are added only when the export is not cancelled
                             // and the scene is visible. Lights also need at least one mesh in the
                             // scene.
                             if (!m_progressBar.isCanceled && !state.current_scene.IsHidden)
                             {
                                 if(vLevels.m_levels.Count > 0)
                                 {
                                     state.current_scene.Add(vLevels);
                                     hadLevel = true;
                                 }
                                 if (state.current_scene.m_meshes.Count > 0)
                                     Lights.AddLights(state);
                             }
                             // A scene shared by several File items is closed only by its last
                             // reference, as counted in PushDocument.
                             if (--state.current_scene.refCount <= 0)
                                 state.current_scene.Close(m_vib_project, m_progressBar.isCanceled);
                             else
                                 amazon.lib.Log.Write("skip closing scene. has refs : " + state.current_scene.refCount);
                             // Levels were moved into this scene, so they are cleared to stop them
                             // leaking into the next one.
                             if (hadLevel)
                                 vLevels.m_levels.Clear();
                         }
                         else
                             m_current_scene = state.current_scene;
                         // The bottom document is never popped, so the multi-root node pushed by
                         // StartExport stays as the parent.
                         if (m_docstack.Count > 1)
                         {
                             // Pops the stack entry that PushDocument pushed for this scene item.
                             m_docstack.Pop();
                         }
                     }
                 }) : null)
                {
                    try
                    {
                        // Reset per item. Branches below set a node type only for scene roots,
                        // families and layers.
                        state.nodeType = NodeType.VIBNT_INVALID;
                        vimexp.Project.Scene scene = null;
                        if (isScene)
                        {
                            // A null result means the item belongs to the model already open, so
                            // the existing m_current_scene is used.
                            scene = PushDocument(modelItem);
                            // A scene that refers to an already exported one is skipped whole. Its
                            // children are not walked.
                            if (scene != null && scene.refScene != null)
                            {
                                state.current_scene = null;
                                amazon.lib.Log.Write("OnLinkBegin : skip existing scene [{0}]", displayName);
                                return RetFlags.Ok;
                            }
                            // A scene already closed by an earlier item that shares its id is not
                            // reopened. The item is reported as Ok.
                            if(m_current_scene.IsClosed)
                            {
                                state.current_scene = null;
                                amazon.lib.Log.Write("OnLinkBegin : [m_current_scene.IsClosed] : skip existing scene [{0}]", displayName);
                                return RetFlags.Ok;
                            }
                            state.current_scene = m_current_scene;
                            state.nodeType = NodeType.VIBNT_SHEET_NODE;
                            // Each scene item gets a "model root" property as its sheet-node
                            // property, added before any child component.
                            PropComponent prop = new PropComponent("model root", ref state);
                            state.current_scene.Add(prop);

                            // The model matrix is rebuilt unless the default is forced by settings
                            // or by grouping by levels. In those cases it is cleared and flagged
                            // as default.
                            if (!exportSettings.UseDefaultModelMatrix && !exportArgs.export_params.HasExportFlag(vim.ExportParams.ExportFlags.GroupByLevels))
                                buildModelMatrix(modelItem);
                            else
                            {
                                amazon.lib.Log.Write("UseDefaultModelMatrix");
                                currentModelMatrix = null;
                                IsDefaultModelMatrix = true;
                            }

                            // A new root position under the incoming parent carries the model-root
                            // property. It becomes the parent of this item's node and is recorded
                            // as the scene's root position.
                            parent = new PosComponent(parent) { data_prop_id = prop.Id };
                            state.current_scene.Add(parent, null);
                            state.current_scene.sceneRootPos = parent;
                        }
                        // Hidden items and their subtrees are not exported. A scene opened for a
                        // hidden item only has its node marked invisible.
                        if (modelItem.IsHidden)
                        {
                            if (scene != null && scene.node != null)
                                scene.node.invisible = true;
                            // Skipped subtrees still advance the progress bar by their descendant
                            // count, keeping the total consistent.
                            int cnt = modelItem.Descendants.Count();
                            m_progressBar.Value += cnt;
                            return RetFlags.Hidden;
                        }
                        // Collections are never clip-tested, so only non-collection items can be
                        // skipped by the clipping planes.
                        if (!modelItem.IsCollection 
                            && IsItClipping(modelItem.BoundingBox(true)))
                        {
                            if (scene != null && scene.node != null)
                                scene.node.invisible = true;
                            int cnt = modelItem.Descendants.Count();
                            m_progressBar.Value += cnt;
                            return RetFlags.Clipped;
                        }
                        
                        PosComponent _mic;
                        // Repeated instances with the same hash and active colour reuse the
                        // earlier node's geometry transform and child hierarchy instead of
                        // exporting the mesh again. A different colour falls through to a full
                        // export.
                        if (state.current_scene.m_hash_inst_toPosCom.TryGetValue(modelItem.InstanceHashCode, out _mic))
                        {
                            // The first geometry's active colour must match the colour stored with
                            // the earlier instance, or else the item is exported in full.
                            var geo = modelItem.FindFirstGeometry();
                            if(geo != null && geo.ActiveColor == _mic.active_color)
                            {
                                // The repeated instance gets its own property. The earlier
                                // instance's property is not shared.
                                PropComponent prop = new PropComponent(modelItem, ref state, null);

                                PosComponent posobj_inst = new PosComponent(parent, modelItem, prop, state, false);
                                // Only items with geometry copy the earlier instance's geometry
                                // transform. Other items keep the position built from their own
                                // data.
                                if (modelItem.HasGeometry)
                                    posobj_inst.SetTransformFromOtherInstance(_mic);

                                    // For IFC, properties are reparented under the nearest
                                    // mapping-node ancestor of the original instance.
                                    if (state.st == SceneType.IFC)
                                    {
                                        var p = _mic.Parent as PosComponent;
                                        while (p != null)
                                        {
                                            if (p.m_node_type == NodeType.VIBNT_MAPPING_NODE)
                                            {
                                                var guid = prop.Id;
                                                prop.SetParent(p.PropComp);
                                                posobj_inst.data_prop_id = prop.Id;
                                                posobj_inst.PropComp = prop;
                                                break;
                                            }
                                            p = p.Parent as PosComponent;
                                        }
                                    }
                                    else if(parent.m_node_type == NodeType.VIBNT_RESERVOIR_NODE
                                        || parent.m_node_type == NodeType.VIBNT_NAMED_CONTAINER_NODE)
                                    {
                                        var guid = prop.Id;
                                        prop.SetParent(state.parentProps);
                                        posobj_inst.data_prop_id = prop.Id;
                                        posobj_inst.PropComp = prop;
                                    }
                                    CopyPositionsHierarhy(posobj_inst, _mic, prop, state);
                                    posobj_inst.data_prop_id = prop.Id;
                                    state.current_scene.Add(prop);
                                state.current_scene.Add(posobj_inst, posobj_inst.IfcGuid);
                                // Counts instances served by copying instead of a new mesh export.
                                state.current_scene.stats.instance_repeat++;
                                return RetFlags.Ok;
                            }
                        }

                        List<Autodesk.Navisworks.Api.ModelItem> childModelItems = null;
                        bool hasCildren;
                        // The no-query mode avoids reading the child list and guesses children
                        // from item kind. Children are then enumerated directly further down.
                        if (!ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.NO_DB_QUERY))
                        {
                            // Children are copied into a list, so the count is known up front and
                            // the loop below can record each child in the item path.
                            childModelItems = new List<Autodesk.Navisworks.Api.ModelItem>();
                            modelItem.Children.CopyTo(childModelItems);
                            hasCildren = childModelItems.Count > 0;
                        }
                        else
                        {
                            // Without a child query, collections, composites and model items are
                            // assumed to have children. Other items are treated as leaves.
                            hasCildren = modelItem.IsCollection || modelItem.IsComposite || modelItem.HasModel;
                        }
                        Autodesk.Navisworks.Api.ModelGeometry mgeom = null;
                        bool hasGeo = modelItem.HasGeometry;
                        bool hasMesh = false;
                        if (hasGeo)
                        {
                            mgeom = modelItem.Geometry;
                            // A mesh needs at least one primitive and at least one primitive type
                            // from validPrimitiveTypes.
                            hasMesh = (mgeom.PrimitiveCount != 0) && (mgeom.PrimitiveTypes & validPrimitiveTypes) != 0;
                        }
                        // Leaves without a valid mesh add nothing. Their NoMesh result lets the
                        // parent decide whether it has any content.
                        if (!hasCildren && !hasMesh)
                        {
                            return RetFlags.NoMesh;
                        }
                        List<Autodesk.Navisworks.Api.PropertyCategory> ph_props = null;
                        if (render_appearance && hasMesh)
                            ph_props = new List<Autodesk.Navisworks.Api.PropertyCategory>();
                        // The scene type is updated from this item and the inherited type. Because
                        // state is a copy, the change reaches only this item's subtree.
                        state.st = ClashUtils.GetModelType(modelItem, string.Empty, state.st, false, SceneType.REVIT);

                        // Category, family and layer names are stored in the state copy before the
                        // item's property is built, so this property and its descendants see them.
                        if (modelItem.IsCollection)
                        {
                            if (className == "Category")
                                state.setCategory(displayName);
                            else if (className == "Family") 
                            {
                                state.familyName = displayName;
                                state.nodeType = NodeType.VIBNT_CONTAINER_NODE;
                            }
                        }
                        else if (modelItem.IsLayer)
                        {
                            // A layer starts a new level name and clears the inherited category.
                            state.levelName = displayName;
                            state.nodeType = NodeType.VIBNT_LAYER_NODE;
                            state.setCategory(null);
                        }
                        else if(state.IsPointCloudType && isScene)
                        {
                            state.setCategory(pointCloudCategory);
                        }

                        // Built after the state changes above, so the property picks up the
                        // category, family, level and node type chosen for this item.
                        PropComponent prop1 = new PropComponent(modelItem, ref state, ph_props);

                        // The scene transform is applied to the position only for scene items when
                        // SceneTransform is on.
                        PosComponent posobj = new PosComponent(parent, modelItem, prop1, state, isScene && exportSettings.SceneTransform);
                        // When point-cloud partitions are not split into scenes, each one is
                        // marked as a root and gets the forced scene property.
                        if(isPtCloudMODEL && !exportSettings.SplitNWDToScenes)
                        {
                            posobj.flags |= vimexp.PosCompData.Flags.IsRoot;
                            prop1.AddPropertyForce("__EvvirelScene", "1", null, ref state);
                        }
                        if (state.isRoom)
                            posobj.flags |= vimexp.PosCompData.Flags.IsRoom;

                        bool childOk = false;
                        bool addedMesh = false;
                        RetFlags retflags = RetFlags.Ok;
                        MeshObjectDesc md = null;

                        if (hasMesh)
                        {
                            // By default the mesh hangs directly on the item's own position.
                            var scene_node = posobj;
                            bool _is_posobj_identity = posobj.IsIdentity;
                            // A separate geometry node is added when the item also has children or
                            // a non-identity transform, so the mesh sits under its own node.
                            if (hasCildren || !_is_posobj_identity)
                            {
                                if (_is_posobj_identity)
                                    amazon.lib.Log.Write("modelItem.HasGeometry && modelItem.HasChildren");
                                scene_node = new PosComponent(posobj, modelItem, prop1, null, true);
                                scene_node.PropComp = prop1;
                            }

                            // The squared diagonal of the geometry box is used only to detect NaN
                            // or infinite bounds.
                            var boxsize = mgeom.BoundingBox.Size.LengthSquared;
                            // A NaN or infinite box would spoil the scene bounds, so the item is
                            // dropped and logged only once.
                            if (double.IsInfinity(boxsize) || double.IsNaN(boxsize))
                            {
                                amazon.lib.Log.WriteOnce("ACHTUNG : box is nan or infinity : [{0}]", CurrentItemPathStr());
                                return RetFlags.NoMesh;
                            }

                            // AddMesh places the mesh at the geometry node's absolute transform.
                            // It can also set childOk by reference, so a successful mesh makes the
                            // node count as exported even without children.
                            MeshComponent mesh = state.current_scene.AddMesh(modelItem, 
                                scene_node.AbsTransform(), ref state, ph_props, 
                                render_appearance, ref childOk);
                            if (mesh == null)
                                return RetFlags.NoMesh;
                            // The separate geometry node is added to the scene only after its mesh
                            // succeeded, with the IFC guid chosen for its node type.
                            if (scene_node != posobj)
                                state.current_scene.Add(scene_node, prop1.GetIfcGuidForNodeType(scene_node.m_node_type));

                            // The instance hash is kept on the position so that repeated instances
                            // can be matched to this mesh.
                            posobj.mesh_instance_hash = modelItem.InstanceHashCode;

                            scene_node.SetGeometryTransform(mesh.m_transform);

                            md = state.current_scene.CreateMODs(mesh, scene_node, ref state);

                            // Topology meshes get their own descriptors, stored once per id
                            // without counting repeats.
                            if (mesh.topoMeshes != null)
                            {
                                foreach (var topo_mesh in mesh.topoMeshes)
                                {
                                    var md2 = state.current_scene.CreateMODs(topo_mesh, scene_node, ref state);
                                    if (!state.current_scene.m_mod.ContainsKey(md2.Id))
                                        state.current_scene.m_mod.Add(md2.Id, md2);
                                }
                            }

                            // Identical mesh descriptors are stored once, and the repeat is
                            // counted.
                            if (!state.current_scene.m_mod.ContainsKey(md.Id))
                                state.current_scene.m_mod.Add(md.Id, md);
                            else
                                state.current_scene.stats.meshobjdesc_repeat++;
                            
                            addedMesh = true;
                        }
                        // A non-empty authoring tool id from this item becomes the state's current
                        // id for its descendants.
                        if (!string.IsNullOrEmpty(prop1.authoring_tool_id))
                            state.authoringToolId = prop1.authoring_tool_id;
                        // The previous parent property is kept for the reparenting below. Children
                        // receive prop1 as their parent property through their state copy.
                        var oldParentProps = state.parentProps;
                        state.parentProps = prop1;
                        // Deferral starts only at the first qualifying container, since it
                        // requires no active deferral. Descendants are buffered until the
                        // container's property ids are final.
                        bool deferredComps = state.deferredComps == null 
                            && (((state.st == SceneType.ALL || state.st == SceneType.AUTOCAD) 
                               && (posobj.m_node_type == NodeType.VIBNT_RESERVOIR_NODE
                                   && modelItem.InstanceGuid != System.Guid.Empty
                                   || posobj.m_node_type == NodeType.VIBNT_NAMED_CONTAINER_NODE))
                            || exportSettings.DWFCompositeProps && state.st == SceneType.DWF
                               && posobj.m_node_type == NodeType.VIBNT_MAPPING_NODE
                               && modelItem.ClassName == "lclddwf_SEGMENT");

                        if (deferredComps)
                        {
                            // While this list exists, descendants add their properties and
                            // positions to it instead of to the scene.
                            state.deferredComps = new System.Collections.Generic.List<vim.Vimexp2.IComponent>();
                        }

                        if (childModelItems != null)
                        {
                            for(int i = 0; i < childModelItems.Count; i++)
                            {
                                var item = childModelItems[i];
                                var item_key = string.IsNullOrEmpty(item.DisplayName) ? item.ClassDisplayName : item.DisplayName;
                                // The child's name is pushed only for the duration of its export,
                                // so error logs inside it show the full path.
                                currentItemPath.Add(item_key);
                                var rt = ExportModelItem(sceneName, item, posobj, state);
                                currentItemPath.RemoveAt(currentItemPath.Count - 1);
                                // In this branch failure flags from Ok children are also merged,
                                // unlike the enumerator branch below.
                                if (rt.HasFlag(RetFlags.Ok))
                                    childOk = true;
                                retflags |= rt;
                            }
                        }
                        else
                        {
                            // The enumerator branch does not update currentItemPath, so error logs
                            // there show only the path up to this item.
                            foreach (Autodesk.Navisworks.Api.ModelItem item in modelItem.Children)
                            {
                                RetFlags rt = ExportModelItem(sceneName, item, posobj, state);
                                if (rt.HasFlag(RetFlags.Ok))
                                    childOk = true;
                                else
                                    retflags |= rt;
                            }
                        }

                        // The first occurrence of an instance hash is recorded after its children
                        // are exported, so later repeats can copy that subtree.
                        if (!state.current_scene.m_hash_inst_toPosCom.ContainsKey(modelItem.InstanceHashCode))
                        {
                            // The active colour is stored with the first instance, so a later
                            // repeat copies it only if its colour matches.
                            var geo = modelItem.FindFirstGeometry();
                            if(geo != null)
                                posobj.active_color = geo.ActiveColor;
                            state.current_scene.m_hash_inst_toPosCom.Add(modelItem.InstanceHashCode, posobj);
                        }

                        // A node with no successful child or mesh is not added at all. Its
                        // combined flags are returned to the parent instead.
                        if (childOk)
                        {
                            // The property is reparented to the previous parent property when a
                            // mesh was added. It is also reparented when a child asked for it and
                            // this property has no authoring tool id while the state has one.
                            bool matProp = addedMesh 
                                || (retflags.HasFlag(RetFlags.AddParentProp) &&
                                (string.IsNullOrEmpty(prop1.authoring_tool_id) && !string.IsNullOrEmpty(state.authoringToolId)));
                            // IFC items with a mesh descriptor take the nearest mapping-node
                            // ancestor's property as parent and skip the generic reparenting.
                            if (state.st == SceneType.IFC && md != null)
                            {
                                // if we have model, then set parent prop to first provider node
                                var p = posobj.Parent as PosComponent;
                                while (p != null)
                                {
                                    if (p.m_node_type == NodeType.VIBNT_MAPPING_NODE)
                                    {
                                        var guid = prop1.Id;
                                        prop1.SetParent(p.PropComp);
                                        posobj.data_prop_id = prop1.Id;
                                        posobj.PropComp = prop1;
                                        break;
                                    }
                                    p = p.Parent as PosComponent;
                                }
                                matProp = false;
                            }
                            else
                            {
                                if (posobj.Parent != null)
                                {
                                    // A reservoir, mapping or named-container parent always causes
                                    // reparenting, whatever was decided above.
                                    if ((posobj.Parent as PosComponent).m_node_type == NodeType.VIBNT_RESERVOIR_NODE
                                        || (posobj.Parent as PosComponent).m_node_type == NodeType.VIBNT_MAPPING_NODE
                                        || (posobj.Parent as PosComponent).m_node_type == NodeType.VIBNT_NAMED_CONTAINER_NODE)
                                    {
                                        matProp = true;
                                    }
                                }
                            }
                            if (matProp)
                            {
                                // The id is read before SetParent because the property's id can
                                // change. The old id is used to find and replace the stale entry
                                // in the mesh descriptor's component list.
                                var guid = prop1.Id;
                                prop1.SetParent(oldParentProps);
                                posobj.data_prop_id = prop1.Id;
                                posobj.PropComp = prop1;
                                if (md != null)
                                {
                                    // in case we have mesh for container, then create harlekin
                                    for (int i = 0; i < md.data.components.Count; i++)
                                    {
                                        // Only the first matching entry is replaced.
                                        if (md.data.components[i] == guid)
                                        {
                                            md.data.components[i] = prop1.Id;
                                            break;
                                        }
                                    }
                                }
                            }

                            // The node that started the deferral flushes the buffer once its own
                            // property ids are final.
                            if (deferredComps)
                            {
                                // set reference to all children
                                prop1.traverseChildsRecomputeGuid();
                                foreach (var item in state.deferredComps)
                                {
                                    if(item is PosComponent)
                                    {
                                        var n = item as PosComponent;
                                        state.current_scene.Add(n, n.IfcGuid);
                                    }
                                    else
                                        state.current_scene.Add(item as PropComponent);
                                }
                                // Cleared so that this node's own property and position are added
                                // directly on the next lines.
                                state.deferredComps = null;
                            }

                            string def_guid = prop1.GetIfcGuidForNodeType(posobj.m_node_type);
                            // A deferral started by an ancestor is still active, so this node's
                            // property and position go into that buffer. The position keeps its
                            // guid for the later add.
                            if (state.deferredComps != null)
                            {
                                state.deferredComps.Add(prop1);
                                posobj.SetIfcGuid(def_guid);
                                state.deferredComps.Add(posobj);
                            }
                            else
                            {
                                state.current_scene.Add(prop1);
                                state.current_scene.Add(posobj, def_guid);
                            }
                            // The request is passed upward when the parent property has no
                            // authoring tool id but one is known in the state.
                            if (oldParentProps != null
                                && retflags.HasFlag(RetFlags.AddParentProp) 
                                && string.IsNullOrEmpty(oldParentProps.authoring_tool_id)
                                && !string.IsNullOrEmpty(state.authoringToolId)
                                )
                                return RetFlags.AddParentProp;
                        }
                        else
                        {
                            // With no exported child or mesh, the node is dropped and the parent
                            // receives the merged child flags.
                            return retflags;
                        }
                    }
                    catch(Exception ex)
                    {
                        // Tells the stopwatch that the scope ended with an exception before the
                        // closing hook runs.
                        if (stopWatch != null)
                            stopWatch.ExceptionWasThrown = true;
                        if (!m_progressBar.isCanceled)
                        {
                            amazon.lib.Log.Write("ERROR at ExportModelItem : " + ex.ToString());
                            amazon.lib.Log.Write("at : " + CurrentItemPathStr());
                            // Marks the export cancelled so that enclosing calls stop. The error
                            // is logged only by the innermost failing call.
                            m_progressBar.isCanceled = true;
                        }
                        // Rethrowing with throw ex resets the stack trace to this frame.
                        throw ex;
                    }
                }

            // Reached when the node was added and no AddParentProp request is passed upward.
            return RetFlags.Ok;
        }

        /// <summary>
        /// Stack of properties cleared by InitProject and Close.
        /// </summary>
        static System.Collections.Generic.Stack<PropComponent> m_ProjectProps = new System.Collections.Generic.Stack<PropComponent>();

        /// <summary>
        /// Level list shared by the whole run. StartExport clears it and fills it, the closing hook
        /// moves it into nested scenes, and StartExport adds any remainder to the current scene.
        /// </summary>
        internal static vim.Vimexp2.vLevels vLevels = new vim.Vimexp2.vLevels();

        public static RemoteScene m_remoteScene = null;
        /// <summary>
        /// Display names of items exported elsewhere. Both StartExport and ExportModelItem skip
        /// them, and a non-empty set leaves the progress bar unfinished.
        /// </summary>
        public static HashSet<string> m_itemsForRemoteExport = new HashSet<string>();

        /// <summary>
        /// The scene that is currently open. PushDocument sets it, ExportModelItem copies it into
        /// the state, and StartExport adds levels and lights to it at the end.
        /// </summary>
        public static Scene m_current_scene = null;
        /// <summary>
        /// Created in InitProject. Its data opens the project, and the same object is added to
        /// every new Scene in PushDocument.
        /// </summary>
        public static SceneDesc m_SceneDesc = null;
        /// <summary>
        /// Stack of open scene nodes. Its top is the parent for the next scene and tells
        /// PushDocument which model is already open.
        /// </summary>
        public static Stack<DocNode> m_docstack = new Stack<DocNode>();

        /// <summary>
        /// Names from the current item down to the item being exported, pushed and popped by the
        /// list-based child loop in ExportModelItem.
        /// </summary>
        static List<string> currentItemPath = new List<string>();
        /// <summary>
        /// Clipping planes as (x, y, z, w), tested in IsItClipping as x·px + y·py + z·pz compared
        /// with w. An empty list clips nothing.
        /// </summary>
        public static List<vim.Vector4> m_clippings = new List<vim.Vector4>();
    }
}
