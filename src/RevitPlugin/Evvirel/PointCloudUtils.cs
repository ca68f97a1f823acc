/*
 * Exports Revit point cloud instances into the current scene as point meshes. Process walks the
 * point cloud elements, limited to a 3D view when one is found. For each cloud, traverse_box
 * recursively splits the bounding box into eight sub-boxes and queries each one through a
 * six-plane filter in iteratePCI_unsafe. A box is split again when its query comes close to the
 * maxPCPoints cap; otherwise its points become a MeshComponent that CreatePointCloudObject links
 * to a material, a property and a position. The current cloud's type, name and shared parent
 * property live in static fields that Process sets for each cloud and clears in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;

using vimexp;
using BoundingBoxXYZ = Autodesk.Revit.DB.BoundingBoxXYZ;
using vim.Vimexp2;
using static ralveto.Utils;
using amazon.lib;

namespace Evvirel
{
    internal static class PointCloudUtils
    {
        /// <summary>
        /// Sentinel meaning the box must be split further. It is distinct from -1 (no usable
        /// points), 0 (too few unique points) and positive point counts.
        /// </summary>
        const int CONTINUE_TRAVERSE = -2; // means traverse need to go deeper

        /// <summary>
        /// Passed by ref to PropComponent.CreatePointCloud, so all objects of one cloud share it.
        /// It is cleared in Process's finally block and by the callback given to the per-cloud
        /// stopwatch.
        /// </summary>
        static PropComponent _parentProp;
        static Autodesk.Revit.DB.PointCloudType pointCloudType;

        /// <summary>
        /// GetPoints returns at most maxPCPoints points. A box is split when its count exceeds
        /// maxPCPoints - pcPointsThreshold, here 998999, because a result that close to the cap may
        /// have been cut off.
        /// </summary>
        static int maxPCPoints = 999999;
        static int pcPointsThreshold = 1000; // if (points count>maxPCPoints-pcPointsThreshold) jump to the lower level
        static int maxDepth = 30;

        /// <summary>create point cloud object</summary>
        private static void CreatePointCloudObject(MeshComponent mesh, int idx, Autodesk.Revit.DB.Transform transform)
        {
            // Adds the point count to the scene stats before Close. It then builds a
            // single-material linker, a point-cloud property under _parentProp, and a mesh object
            // description that joins mesh, material and property.
            Scene s = DocStack.CurrentScene;
            s.stats.points += (ulong)mesh.NumPoints;

            mesh.Close();

            PositionComponent ParentPos = TransformStack.GetCurrentPosition();

            MaterialLinker md = new MaterialLinker();
            MaterialDesc desc = new MaterialDesc(1.0f);
            md.data.materials.Add(desc.Id);
            md.CalculateGuid();
            s.Add(md);

            #region Add Parent Property
            string familyName = "Point Cloud";
            familyName = pointCloudType.FamilyName;

            PropComponent PointCloudProp = PropComponent.CreatePointCloud(pointCloudType.Name,
                    ref _parentProp, idx,
                    pointCloudType.Category !=null ? pointCloudType.Category.Name : null,
                    familyName);

            s.Add(PointCloudProp);
            #endregion
            // Create links

            PositionComponent Pos = new PositionComponent(transform, ParentPos, "PointCloud"+idx);

            // The position carries the cloud's total transform under the current TransformStack
            // position, and refers to the mesh object and the property by id.
            MeshObjectDesc mdesc = new MeshObjectDesc(mesh.Id, md, PointCloudProp.Id);
            s.Add(mdesc);
            Pos.data_model_id = mdesc.Id;
            Pos.data_prop_id = PointCloudProp.Id;

            s.Add(Pos);

        }

        private class range
        {
            /// <summary>
            /// Half-open index range [start, end) of the point buffer that one worker handles.
            /// </summary>
            public int start;
            public int end;
        };
        private static PointCloudFilter createFilter(PointCloudInstance pointCloudInstance, BoundingBoxXYZ boundingBox)
        {
            // Each plane's normal points inward (+X at Min, -X at Max, and so on), so the
            // multi-plane filter keeps only the points inside the box.
            List<Plane> planes = new List<Plane>(6);
            XYZ Max = boundingBox.Max;
            planes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisX, boundingBox.Min));
            planes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisX, Max));
            planes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisY, boundingBox.Min));
            planes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisY, Max));
            planes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisZ, boundingBox.Min));
            planes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, Max));
            return PointCloudFilterFactory.CreateMultiPlaneFilter(planes);
        }

        /// <summary>
        /// Returns -1 for a null collection or fewer than 3 points. Outside small_objects mode it
        /// returns CONTINUE_TRAVERSE when the count is near the cap; otherwise it creates one
        /// object and returns its point count.
        /// </summary>
        private static unsafe int iteratePCI_unsafe(PointCloudInstance pcInstance, PointCloudFilter pointCloudFilter, ref int idx)
        {
            double dist = 0.001;
            using (var pointCollection = pcInstance.GetPoints(pointCloudFilter, dist, maxPCPoints))
            {
                if (pointCollection == null)
                    return -1;

                // The raw buffer belongs to pointCollection and is valid only inside this using
                // block, which is why every worker is awaited before the block ends.
                CloudPoint* pointBuffer = (CloudPoint*)pointCollection.GetPointBufferPointer().ToPointer();

                int len = pointCollection.Count;
                if (len < 3)
                {
                    if (len != 0)
                        Log.Write("PointCloud with numpoints < 3");
                    return -1;
                }                

                if (!small_objects && len > maxPCPoints - pcPointsThreshold)
                    return CONTINUE_TRAVERSE;

                MeshComponent mesh = new MeshComponent();
                mesh.data.topology = vimexp.MeshDesc.TopologyType.Triangles;

                SurfaceDef ss = new SurfaceDef();
                // Indexes is empty here, so first_face is 0. The mesh holds one triangle over
                // points 0, 1 and 2 and one surface, while the remaining points stay unindexed.
                ss.first_face = mesh.Indexes.Count / 3;
                mesh.Indexes.Add(0);
                mesh.Indexes.Add(1);
                mesh.Indexes.Add(2);

                bool hasColor = pcInstance.HasColor();
                Vector3d[] Positions = null;
                double[] colors = null;

                // Fills slot i from buffer point i, writing Revit (X, Y, Z) as (X, Z, -Y). Colors
                // are scaled by 1/255, so a red value of 255 becomes 1.0. Each worker writes only
                // its own index range of Positions and colors.
                void work(ref range r)                
                {
                    for (int i = r.start; i < r.end; i++)
                    {
                        CloudPoint* pt = pointBuffer + i;
                        // In small_objects mode, points pass through addPoint's duplicate check
                        // and are appended to the mesh directly instead of going into Positions.
                        if (small_objects)
                        {                           
                            if (!addPoint(pt)) return;
                            mesh.AddPoint((*pt).X, (*pt).Z, (-(*pt).Y), true);
                        }
                        else
                        {
                            Positions[i].set((*pt).X, (*pt).Z, (-(*pt).Y));
                        }

                        if (hasColor)
                        {
                            var clr = System.Drawing.ColorTranslator.FromWin32(pt->Color);
                            colors[i * 3] = 0.00392156862745098 * clr.R;
                            colors[i * 3 + 1] = 0.00392156862745098 * clr.G;
                            colors[i * 3 + 2] = 0.00392156862745098 * clr.B;
                        }
                        
                    }
                }

                // Parallel filling is used only outside small_objects mode, because addPoint
                // changes the shared pointMap lists, and only above 100000 points.
                bool async = !small_objects && len > 100000;

                void localWork(range r)
                {
                    work(ref r);
                }

                Action<range> action = localWork;

                Positions = new Vector3d[len];
                if (hasColor)
                    colors = new double[len * 3];

                if (async)
                {
                    List<ManualResetEvent> events = new List<ManualResetEvent>();


                    int spilit_max_elements = 50000;
                    // Rounded number of chunks of about 50000 points; since len exceeds 100000
                    // here, parts is at least 2. Example: len 120000 gives 2.4 + 0.5, truncated to
                    // 2 parts of 60001, covering [0, 60001) and [60001, 120000).
                    int parts = (int)(1.0 * len / spilit_max_elements + 0.5);

                    // The +1 makes parts * split_elements at least len, so the clamped last range
                    // reaches the end of the buffer.
                    int split_elements = len / parts + 1;

                    using (LogStopwatch sw = false ? LogStopwatch.New("mesh fill ", null, true, true) : null)
                    {
                        int start_idx = 0, end_idx = 0;

                        for (int i = 0; i < parts; i++)
                        {
                            start_idx = end_idx;
                            end_idx += split_elements;
                            if (end_idx > len)
                                end_idx = len;

                            // Every chunk but the last goes to the thread pool, and the last runs
                            // on this thread. Setting each event in finally keeps WaitOne from
                            // blocking forever when a worker throws.
                            if (i < parts - 1)
                            {
                                ManualResetEvent evt = new ManualResetEvent(false);
                                ThreadPool.QueueUserWorkItem(rr => {
                                    try
                                    {
                                        action(rr as range);
                                    }
                                    finally
                                    {
                                        evt.Set();
                                    }
                                }, new range { start = start_idx, end = end_idx });
                                events.Add(evt);
                            }
                            else
                            {
                                action(new range { start = start_idx, end = end_idx });
                            }

                        }

                        foreach (var evt in events)
                            evt.WaitOne();

                        if (sw != null)
                            sw.ExtInfo = len + " points";
                    }
                }
                else
                {
                    action(new range { start = 0, end = len });
                }
                                
                if (small_objects)
                {
                    // Returning 0 means traverse_box neither counts these points nor splits the
                    // box.
                    if (mesh.NumPoints < 3) return 0;
                    if (hasColor)
                        mesh.Colors = new List<double>(colors);
                }
                else
                {
                    mesh.Positions = new List<Vector3d>(Positions);
                    if (hasColor)
                        mesh.Colors = new List<double>(colors);
                }

                ss.face_count = 1;
                mesh.data.surfaces.Add(ss);

                CreatePointCloudObject(mesh, idx, pcInstance.GetTotalTransform());
                // idx is shared by ref across the whole traversal and numbers the objects of one
                // cloud. In small_objects mode the result is CONTINUE_TRAVERSE even after an
                // object is made, so splitting continues while addPoint rejects points already
                // added.
                ++idx;
                // return number of processed points
                return small_objects ? CONTINUE_TRAVERSE : len;
            }
        }
        
        /// <summary>
        /// Managed counterpart of iteratePCI_unsafe with the same thresholds and single-triangle
        /// mesh. It reads points through the collection's enumerator on one thread and has no null
        /// check. It always splits near the cap, regardless of small_objects, and returns the point
        /// count.
        /// </summary>
        private static int iteratePCI(PointCloudInstance pcInstance, PointCloudFilter pointCloudFilter, ref int idx)
        {
            double dist = 0.001;
            PointCollection pointCollection = pcInstance.GetPoints(pointCloudFilter, dist, maxPCPoints);

            if (pointCollection.Count < 3)
            {
                if (pointCollection.Count != 0)
                    Log.Write("PointCloud with numpoints < 3");
                return -1;
            }

            if(pointCollection.Count>maxPCPoints-pcPointsThreshold)
                return CONTINUE_TRAVERSE;

            MeshComponent mesh = new MeshComponent();
            mesh.data.topology = MeshDesc.TopologyType.Triangles;

            SurfaceDef ss = new SurfaceDef();
            ss.first_face = mesh.Indexes.Count / 3;

            mesh.Indexes.Add(0);
            mesh.Indexes.Add(1);
            mesh.Indexes.Add(2);

            Vector3d v3d;
            v3d = new Vector3d();

            foreach (var CP in pointCollection)
            {
                Utils.toSVector3d((XYZ)CP, ref v3d, true, false);
                mesh.AddPoint(v3d, true);

                if (pcInstance.HasColor())
                {
                    var clr = System.Drawing.ColorTranslator.FromWin32(CP.Color);
                    mesh.Colors.Add(0.00392156862745098 * clr.R);
                    mesh.Colors.Add(0.00392156862745098 * clr.G);
                    mesh.Colors.Add(0.00392156862745098 * clr.B);
                }
            }


            ss.face_count = 1;

            mesh.data.surfaces.Add(ss);
           
            CreatePointCloudObject(mesh, idx++, pcInstance.GetTotalTransform());
            return pointCollection.Count;
        }
        
        /// <summary>
        /// InitPointMap overwrites these with the width and depth of one grid cell in feet, which
        /// is the divisor addPoint uses to find a cell.
        /// </summary>
        static float points_per_feet_x = 10, points_per_feet_y = 10;
        static int cx;
        static int cy;
        
        /// <summary>
        /// Flattened cx by cy grid of point lists over the box's X and Y. sx and sy are the grid's
        /// minimum corner, and dx and dy are its extents.
        /// </summary>
        static List<CloudPoint>[] pointMap;
        static float dx, dy, sx, sy;

        static string pcName = null;

        /// <summary>
        /// Returns true only when the user cancels through Export.SetProgress; that return unwinds
        /// every level so Process stops. Reaching maxDepth only ends that branch and returns false.
        /// </summary>
        private static bool traverse_box(BoundingBoxXYZ boundingBox, Autodesk.Revit.DB.PointCloudInstance pcInstance, int depth, ref int idx, ref int points)
        {
            using (var sw = false ? new LogStopwatch("traverse_box") : null)
            {
                int res;
                // Outside small_objects mode, depths 0 and 1 skip the query and always split, so
                // the first queries run on the 64 boxes at depth 2. In small_objects mode the
                // whole box is queried first.
                int depth_less = small_objects ? -1 : 1;

                if (depth >= maxDepth)
                {
                    Log.WriteOnce("Break traversing. max depth ({0}) reached. ", maxDepth);
                    return false;
                }

                if (depth > depth_less)
                {
                    var pointCloudFilter = createFilter(pcInstance, boundingBox);
                    res = iteratePCI_unsafe(pcInstance, pointCloudFilter, ref idx);

                    // Set progress and check if user cancelled export process
                    if (Export.SetProgress("Process point cloud '" + pcName + "' #" + idx))
                        return true;
                }
                else
                    res = CONTINUE_TRAVERSE;

                // Traverses into another 4x 2 BoundingBoxXYZ
                if (res == CONTINUE_TRAVERSE)
                {
                    // Splits the box into eight octants: four X-Y quadrants in the lower half and
                    // the same four shifted up by Half_X_Y.Z. Example: box (0,0,0)-(4,4,2) has
                    // center (2,2,1), first child (0,0,0)-(2,2,1) and last child (2,2,1)-(4,4,2).
                    XYZ center = (boundingBox.Min + boundingBox.Max) / 2;
                    XYZ Half_X_Y = (boundingBox.Max - boundingBox.Min) / 2;
                    int points1 = points;
                    foreach (double z0 in new double[] { 0, Half_X_Y.Z })
                    {
                        if (traverse_box(new BoundingBoxXYZ()
                        {
                            Min = boundingBox.Min + new XYZ(0, 0, z0),
                            Max = center + new XYZ(0, 0, z0)
                        }, pcInstance, depth + 1, ref idx, ref points)) return true;
                        if (traverse_box(new BoundingBoxXYZ()
                        {
                            Min = boundingBox.Min + new XYZ(Half_X_Y.X, 0, z0),
                            Max = center + new XYZ(Half_X_Y.X, 0, z0)
                        }, pcInstance, depth + 1, ref idx, ref points)) return true;

                        if (traverse_box(new BoundingBoxXYZ()
                        {
                            Min = boundingBox.Min + new XYZ(0, Half_X_Y.Y, z0),
                            Max = center + new XYZ(0, Half_X_Y.Y, z0)
                        }, pcInstance, depth + 1, ref idx, ref points)) return true;

                        if (traverse_box(new BoundingBoxXYZ()
                        {
                            Min = boundingBox.Min + new XYZ(Half_X_Y.X, Half_X_Y.Y, z0),
                            Max = center + new XYZ(Half_X_Y.X, Half_X_Y.Y, z0)
                        }, pcInstance, depth + 1, ref idx, ref points)) return true;
                    }

                    if (sw != null)
                        sw.ExtInfo = (points - points1) + " points";
                }
                else if (res > 0)
                {
                    // Only positive counts are added. Results of -1 and 0 leave points unchanged,
                    // and the box is not split.
                    points += res;
                    // Set progress and check if user cancelled export process
                    if (Export.SetProgress("Process point cloud '" + pcName + "' #" + idx))
                        return true;

                    if (sw != null)
                        sw.ExtInfo = res + " points";
                }
            }
            return false;
        }

        internal static void Process(Autodesk.Revit.DB.Document doc, vim.VimedTreeNode parent)
        {
            try
            {
                // Resets a threshold larger than the cap to 1% of maxPCPoints.
                if (pcPointsThreshold > maxPCPoints)
                {
                    Log.WarningOnce(1, String.Format("pcPointsThreshold ({0}) > maxPCPoints ({1})", pcPointsThreshold, maxPCPoints));
                    pcPointsThreshold = maxPCPoints / 100;
                }

                // When a 3D view is found, both the collection and the bounding boxes are limited
                // to it. Otherwise the whole document is scanned and get_BoundingBox receives a
                // null view.
                View3D vw3 = Utils.Get3DView(doc);

                using (var fec3 = vw3 != null ?
                            new FilteredElementCollector(doc, vw3.Id) :
                            new FilteredElementCollector(doc))
                {

                    fec3.OfCategory(BuiltInCategory.OST_PointClouds);
                    foreach (var elm in fec3)
                    {
                        var pcInstance = elm as PointCloudInstance;

                        if (pcInstance == null) continue;
                        // Sets the shared type used by CreatePointCloudObject. Instances without a
                        // PointCloudType are skipped with a warning.
                        pointCloudType = doc.GetElement(pcInstance.GetTypeId()) as PointCloudType;
                        if (pointCloudType == null)
                        {
                            Log.Warning("pointCloudType is null");
                            continue;
                        }

                        pcName = pointCloudType.Name;

                        using (var sw = LogStopwatch.New("processing point cloud : " + pcName,
                            () => { _parentProp = null; }, true, true))
                        {
                            // Set up variables            
                            Scene scene = DocStack.CurrentScene;
                            // idx and points restart for each cloud. A cancelled traversal returns
                            // from Process and skips the remaining clouds, while the finally block
                            // still clears the shared state.
                            int idx = 0, points = 0;

                            BoundingBoxXYZ boundingBox = elm.get_BoundingBox(vw3);
                            if (boundingBox == null)
                            {
                                Log.Write("boundingBox is null for view : '{0}'", vw3 != null ? vw3.Name : "null");
                                continue;
                            }
                            if (small_objects)
                            {
                                InitPointMap(boundingBox);
                            }                           

                            // Start the process
                            if (traverse_box(boundingBox, pcInstance, 0, ref idx, ref points))
                                return;

                            sw.ExtInfo = $"PointCloud '{pcName}' : {idx} objects created, numPoints:{points.ToString("0,0")}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("ProceesPointCloud", ex);
            }
            finally
            {
                _parentProp = null;
                pointCloudType = null;
            }
        }

        unsafe private static bool addPoint(CloudPoint* p)
        {
            // Maps the point's X and Y offsets from the box minimum to a cell. Example: a box with
            // minimum (0,0) and extent 8 by 8 has cells of 2; point (5, 3) gives idx_x 2, idx_y 1
            // and idx 2 + 1 * 4 = 6.
            int idx_x = (int) (((*p).X - sx) / points_per_feet_x);
            int idx_y = (int) (((*p).Y - sy) / points_per_feet_y);
            int idx = idx_x + idx_y * cx;

            var lp = pointMap[idx];
            if (lp == null)
            {
                lp = new List<CloudPoint>();
                pointMap[idx] = lp;
            }

            // An existing point counts as a match unless one of its X, Y or Z differences p1 - p
            // exceeds 0.001. On a match the point is rejected; otherwise it is stored in the cell.
            if (lp.Exists(p1 =>
            {
                float dx = p1.X - (*p).X;
                if (dx > 0.001f) return false;
                float dy = p1.Y - (*p).Y;
                if (dy > 0.001f) return false;
                float dz = p1.Z - (*p).Z;
                if (dz > 0.001f) return false;
                return true;
            }))
            {
                return false;
            }

            lp.Add(*p);
            return true;
        }

        private static void InitPointMap(BoundingBoxXYZ boundingBox)
        {
            sx = (float)boundingBox.Min.X;
            sy = (float)boundingBox.Min.Y;
            dx = (float)(boundingBox.Max.X - boundingBox.Min.X);
            dy = (float)(boundingBox.Max.Y - boundingBox.Min.Y);
            // A fixed 4 by 4 grid gives 16 cells, and the map from the previous cloud is
            // discarded.
            cx = cy = 4;
            points_per_feet_x = dx / cx;
            points_per_feet_y = dy / cy;
            pointMap = new List<CloudPoint>[cx * cy];
        }

        private static bool small_objects
        {
            // With maxPCPoints at its initial 999999, this is false.
            get { return maxPCPoints<64000; }
        }
    }
}
