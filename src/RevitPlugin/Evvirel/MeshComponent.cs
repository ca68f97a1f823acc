/*
 * Builds triangle meshes for export from Revit geometry and registers them in the current scene.
 * Polymesh facets are appended as surface definitions, each recording its first face and face
 * count. AddSurface appends a whole polymesh in one pass; for very large polymeshes,
 * ProcessHugeSurface builds a new mesh per fixed-size chunk and hands each to a callback. Room
 * volumes are triangulated face by face in a constructor, and a four-point surface can get an
 * extra decal quad placed from the scene's current decal corners. Close is the last step: it runs
 * per-category checks, then adds the mesh to DocStack.CurrentScene.
 */
extern alias RevitAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitAPI::Autodesk.Revit.DB;
using vim;
using amazon.lib;

namespace Evvirel
{
    /// <summary>
    /// Wrappers for vimexp objects, which support operations with Revit objects.
    /// </summary>
    public class MeshComponent : vim.Vimexp2.vMesh
    {
        /// <summary>
        /// Upper bound on facets per chunk in ProcessHugeSurface, 256,000.
        /// </summary>
        internal const int maxFacesPerMesh = 256 * 1000;

        /// <summary>
        /// Set through the MeshObjectDesc constructor that takes a list of linkers, which copies it
        /// into the descriptor.
        /// </summary>
        public Transform analytic_transform = null;
        public bool use_analytic =false;

        /// <summary>
        /// Appends a decal quad for a four-point surface, using the corners stored under the keys
        /// top_left-1, top_right-1, bottom_left-1 and bottom_right-1 in the scene's current decal.
        /// The list passed in is overwritten with the decal corners. AddSurface has already
        /// appended the surface's own points from this list, so those stay unchanged.
        /// </summary>
        private void AddDecal(IList<XYZ> points, PolymeshTopology node)
        {
            // Serves both as the threshold for picking the axis the normal leans along and as the
            // distance the decal is pushed off the surface along that axis.
            double maxOffset = 0.01;

            XYZ v1 = points[1] - points[0];
            XYZ v2 = points[2] - points[0];
            // Normal from the first three points. The branches test X, then Y, then fall back to
            // Z, so a normal like (0.7, 0.7, 0) takes the X branch.
            XYZ normal = v1.CrossProduct(v2).Normalize();
            Vector2 pmin = new Vector2();
            Vector2 pmax = new Vector2();
            // Only the sign of yNormal is used below, to pick the triangle winding.
            double yNormal = 1.0;
            // Surface facing the X axis: X is kept and pushed 0.01 along the normal, while Y and Z
            // come from the decal corners.
            if (Math.Abs(normal.X) > maxOffset)
            {
                yNormal = -normal.X;
                points[0] = new XYZ(points[0].X + maxOffset * normal.X, DocStack.CurrentScene.m_current_decal["top_left-1"].x, DocStack.CurrentScene.m_current_decal["top_left-1"].y);
                points[1] = new XYZ(points[1].X + maxOffset * normal.X, DocStack.CurrentScene.m_current_decal["top_right-1"].x, DocStack.CurrentScene.m_current_decal["top_right-1"].y);
                points[2] = new XYZ(points[2].X + maxOffset * normal.X, DocStack.CurrentScene.m_current_decal["bottom_left-1"].x, DocStack.CurrentScene.m_current_decal["bottom_left-1"].y);
                points[3] = new XYZ(points[3].X + maxOffset * normal.X, DocStack.CurrentScene.m_current_decal["bottom_right-1"].x, DocStack.CurrentScene.m_current_decal["bottom_right-1"].y);
            }
            else if (Math.Abs(normal.Y) > maxOffset)
            {
                // Rectangle of the surface in X and Z: pmin holds the top-left (min X, max Z) and
                // pmax the bottom-right (max X, min Z).
                pmin.x = (float)Utils.GetMinX(points); pmin.y = (float)Utils.GetMaxZ(points);
                pmax.x = (float)Utils.GetMaxX(points); pmax.y = (float)Utils.GetMinZ(points);
                yNormal = normal.Y;
                // If the decal extends past the surface rectangle on any checked side, the quad
                // falls back to covering the whole surface; otherwise the decal corners are used.
                if (DocStack.CurrentScene.m_current_decal["top_left-1"].x < pmin.x || DocStack.CurrentScene.m_current_decal["top_right-1"].x > pmax.x ||
                    DocStack.CurrentScene.m_current_decal["top_left-1"].y > pmin.y || DocStack.CurrentScene.m_current_decal["bottom_left-1"].y < pmax.y)
                {
                    points[0] = new XYZ(pmin.x, points[0].Y + maxOffset * yNormal, pmin.y);
                    points[1] = new XYZ(pmax.x, points[0].Y + maxOffset * yNormal, pmin.y);
                    points[2] = new XYZ(pmin.x, points[0].Y + maxOffset * yNormal, pmax.y);
                    points[3] = new XYZ(pmax.x, points[0].Y + maxOffset * yNormal, pmax.y);
                }
                else
                {
                    points[0] = new XYZ(DocStack.CurrentScene.m_current_decal["top_left-1"].x, points[0].Y + maxOffset * yNormal, DocStack.CurrentScene.m_current_decal["top_left-1"].y);
                    points[1] = new XYZ(DocStack.CurrentScene.m_current_decal["top_right-1"].x, points[1].Y + maxOffset * yNormal, DocStack.CurrentScene.m_current_decal["top_right-1"].y);
                    points[2] = new XYZ(DocStack.CurrentScene.m_current_decal["bottom_left-1"].x, points[2].Y + maxOffset * yNormal, DocStack.CurrentScene.m_current_decal["bottom_left-1"].y);
                    points[3] = new XYZ(DocStack.CurrentScene.m_current_decal["bottom_right-1"].x, points[3].Y + maxOffset * yNormal, DocStack.CurrentScene.m_current_decal["bottom_right-1"].y);
                }
            }
            else
            {
                // Remaining case is a surface facing Z, such as a floor: X and Y come from the
                // decal and Z is offset along the normal.
                points[0] = new XYZ(DocStack.CurrentScene.m_current_decal["top_left-1"].x, DocStack.CurrentScene.m_current_decal["top_left-1"].y, points[0].Z + maxOffset * normal.Z);
                points[1] = new XYZ(DocStack.CurrentScene.m_current_decal["top_right-1"].x, DocStack.CurrentScene.m_current_decal["top_right-1"].y, points[1].Z + maxOffset * normal.Z);
                points[2] = new XYZ(DocStack.CurrentScene.m_current_decal["bottom_left-1"].x, DocStack.CurrentScene.m_current_decal["bottom_left-1"].y, points[2].Z + maxOffset * normal.Z);
                points[3] = new XYZ(DocStack.CurrentScene.m_current_decal["bottom_right-1"].x, DocStack.CurrentScene.m_current_decal["bottom_right-1"].y, points[3].Z + maxOffset * normal.Z);
                yNormal = -normal.Z;
            }

            // The decal becomes its own surface definition, starting after the faces already
            // indexed.
            vimexp.SurfaceDef sd = new vimexp.SurfaceDef();
            sd.first_face = Indexes.Count / 3;
            sd.face_count = node.NumberOfFacets;
            this.data.surfaces.Add(sd);
            // Index of the first decal corner, so the triangles below reference the four points
            // appended next.
            int indc = NumPoints;
            vimexp.Vector3d p = new vimexp.Vector3d();
            foreach (XYZ _p in points)
            {
                Utils.toSVector3d(_p, ref p, true, false);
                AddPoint(p, true);
            }
            // Negative yNormal flips the winding to triangles (0,2,1) and (1,2,3) instead of
            // (0,1,2) and (1,3,2). For example, a normal of (0,-1,0) gives yNormal -1 and takes
            // this branch.
            if (yNormal < 0)
            {
                Indexes.Add((uint)indc);
                Indexes.Add((uint)(2 + indc));
                Indexes.Add((uint)(1 + indc));
                Indexes.Add((uint)(1 + indc));
                Indexes.Add((uint)(2 + indc));
                Indexes.Add((uint)(3 + indc));

                // UVs are written per triangle corner, two floats each and six corners per quad,
                // matching how AddSurface fills UV0.
                UV0.Add(0); UV0.Add(1);
                UV0.Add(0); UV0.Add(0);
                UV0.Add(1); UV0.Add(1);
                UV0.Add(1); UV0.Add(1);
                UV0.Add(0); UV0.Add(0);
                UV0.Add(1); UV0.Add(0);

            }
            else
            {
                Indexes.Add((uint)indc);
                Indexes.Add((uint)(1 + indc));
                Indexes.Add((uint)(2 + indc));
                Indexes.Add((uint)(1 + indc));
                Indexes.Add((uint)(3 + indc));
                Indexes.Add((uint)(2 + indc));

                UV0.Add(1); UV0.Add(1);
                UV0.Add(0); UV0.Add(1);
                UV0.Add(1); UV0.Add(0);

                UV0.Add(0); UV0.Add(1);
                UV0.Add(0); UV0.Add(0);
                UV0.Add(1); UV0.Add(0);
            }
        }

        public MeshComponent()
        {
        }

        /// <summary>
        /// Builds a single-surface triangle mesh of a room's volume, measured at finish boundaries.
        /// Every triangle adds three new points and three indexes equal to the current index count,
        /// so index n refers to the n-th point added. Any exception is caught and the constructor
        /// returns with whatever was added up to then.
        /// </summary>
        public MeshComponent(RevitAPI::Autodesk.Revit.DB.Architecture.Room room)
        {
            try
            {
                SpatialElementBoundaryOptions spatialOptions = new SpatialElementBoundaryOptions();
                spatialOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;
                SpatialElementGeometryCalculator calculator = new SpatialElementGeometryCalculator(room.Document, spatialOptions);
                // A room whose geometry cannot be calculated leaves the mesh empty, so Close later
                // returns false for it.
                if (!SpatialElementGeometryCalculator.CanCalculateGeometry(room))
                    return;
                Solid s = calculator.CalculateSpatialElementGeometry(room).GetGeometry();
                vimexp.Vector3d p = new vimexp.Vector3d();
                RevitAPI::Autodesk.Revit.DB.Mesh mesh = null;
                vimexp.SurfaceDef sd = new vimexp.SurfaceDef();
                sd.first_face = Indexes.Count / 3;
                foreach (Face face in s.Faces)
                {
                    mesh = face.Triangulate();
                    for (int i = 0; i < mesh.NumTriangles; i++)
                    {
                        MeshTriangle triangle = mesh.get_Triangle(i);
                        XYZ xyz1 = triangle.get_Vertex(0);
                        XYZ xyz2 = triangle.get_Vertex(1);
                        XYZ xyz3 = triangle.get_Vertex(2);
                        Utils.toSVector3d(xyz1, ref p, true, false);
                        AddPoint(ref p, true);
                        Utils.toSVector3d(xyz2, ref p, true, false);
                        AddPoint(ref p, true);
                        Utils.toSVector3d(xyz3, ref p, true, false);
                        AddPoint(ref p, true);
                        Indexes.Add((uint)Indexes.Count);
                        Indexes.Add((uint)Indexes.Count);
                        Indexes.Add((uint)Indexes.Count);
                    }
                }
                // Each triangle adds three points, so this is the triangle count: two faces with 4
                // and 6 triangles give 30 points and face_count 10.
                sd.face_count = (NumPoints / 3) - sd.first_face;
                this.data.surfaces.Add(sd);

            }
            catch (Exception e)
            {
            }

        }

        /// <summary>
        /// Fills this mesh with facets startPol through startPol+numPolys-1 of the node as one
        /// surface definition. It appends three positions per facet, plus UVs per corner when
        /// render_appearance is set and the node has UVs. Returns false if the progress callback
        /// asks to stop; otherwise returns true after optimizePositions and ResetBBox.
        /// </summary>
        private bool CreateSplittedMesh(PolymeshTopology node, int startPol, int numPolys, MaterialLinker ml, bool render_appearance)
        {
            this.Indexes.Capacity = numPolys * 3;
            int endPol = startPol + numPolys;

            bool isProgressCheck = false;
            // After 15 s on this chunk's own stopwatch, the loop logs once which element is slow.
            // It then switches to updating progress every 500 ms of the scene stopwatch.
            int progressCheckStartMs = 15000;
            System.Diagnostics.Stopwatch progressCheckTimer = System.Diagnostics.Stopwatch.StartNew();
            long elapsedToCheck = progressCheckTimer.ElapsedMilliseconds;

            long elapsedToUpdateProgress = elapsedToCheck;


            int test_progress_start = startPol;
            int test_progress_count = numPolys;

            // Point count before this chunk, added to each facet vertex index.
            int ptsCount1 = NumPoints;
            vimexp.SurfaceDef sd = new vimexp.SurfaceDef();
            sd.first_face = Indexes.Count / 3;
            sd.face_count = numPolys;
            data.surfaces.Add(sd);

            bool use_uv = render_appearance && node.NumberOfUVs > 0;

            for (int i = startPol; i < endPol; i++)
            {
                var facet = node.GetFacet(i);

                if (!isProgressCheck)
                {
                    if (progressCheckTimer.ElapsedMilliseconds - elapsedToCheck > progressCheckStartMs) // Query progress time
                    {
                        isProgressCheck = true;
                        string elementProgressMsg = "Unknown";

                        if (DocStack.CurrentScene.m_current_elementId != null)
                        {
                            Element element = DocStack.GetCurrent().GetElement(DocStack.CurrentScene.m_current_elementId);
                            if (element != null) elementProgressMsg = element.Name + "[" + element.Id.IntegerValue + "]";
                        }

                        Log.Write("CreateMesh time is longer than {0}s [{1}], frags {2}/{3}", progressCheckStartMs / 1000, elementProgressMsg, test_progress_start, test_progress_count);
                    }
                }
                else
                {
                    // Query progress time (half second passed)
                    if (DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - elapsedToUpdateProgress > 500)
                    {
                        elapsedToUpdateProgress = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
                        // The percentage covers this chunk only: 128,000 of 256,000 facets done
                        // shows 50%. A true result from SetProgress makes this method, and so
                        // ProcessHugeSurface, return false.
                        if (Export.SetProgress(string.Format("processing mesh surf #{1} : {0}%", (int)(100.0 * ((i - startPol)) / test_progress_count), data.surfaces.Count)))
                            return false;
                    }
                }

                Indexes.Add((uint)(facet.V1 + ptsCount1));
                Indexes.Add((uint)(facet.V2 + ptsCount1));
                Indexes.Add((uint)(facet.V3 + ptsCount1));

                if (use_uv)
                {
                    UV uv = node.GetUV(facet.V1);
                    UV0.Add(uv.U);
                    UV0.Add(uv.V);
                    uv = node.GetUV(facet.V2);
                    UV0.Add(uv.U);
                    UV0.Add(uv.V);
                    uv = node.GetUV(facet.V3);
                    UV0.Add(uv.U);
                    UV0.Add(uv.V);
                }

                XYZ p = node.GetPoint(facet.V1);
                AddPoint(p.X, p.Y, p.Z, false);
                p = node.GetPoint(facet.V2);
                AddPoint(p.X, p.Y, p.Z, false);
                p = node.GetPoint(facet.V3);
                AddPoint(p.X, p.Y, p.Z, false);
            } // for (int i = startPol; i < endPol

            // Runs once, after every facet of the chunk has been added.
            optimizePositions();
            ResetBBox();

            return true;
        }

        /// <summary>
        /// Splits a polymesh into chunks of at most maxFacesPerMesh facets. Each chunk is built
        /// into a new MeshComponent with a new MaterialLinker and passed to createObjectFunc before
        /// the next starts. With 600,000 facets the chunks are 256,000, 256,000 and 88,000, because
        /// fpm shrinks to the remainder and the loop stops when str reaches numPolys. Returns false
        /// as soon as a chunk is cancelled; chunks already given to the callback stay handed over.
        /// </summary>
        public static bool ProcessHugeSurface(PolymeshTopology node, bool render_appearance, Action<MeshComponent, MaterialLinker> createObjectFunc)
        {
            string progressMessage = null;

            int numPolys = node.NumberOfFacets;
            int str = 0;
            int fpm = maxFacesPerMesh;
            // Used only in the log message below.
            int parts = (numPolys / maxFacesPerMesh) + 1;

            Log.Write(string.Format("spliting mesh to {0} parts...", parts));

            while (true)
            {
                MeshComponent mesh = new MeshComponent();
                MaterialLinker ml = new MaterialLinker();
                
                // Now we need to create separate mesh here with fixed subdiv size
                if (!mesh.CreateSplittedMesh(node, str, fpm, ml, render_appearance))
                    return false;

                createObjectFunc(mesh, ml);

                str += fpm;
                if (numPolys == str)
                    break;

                int rem = numPolys - str;
                if (rem < fpm)
                    fpm = rem;
            }

            if (!string.IsNullOrEmpty(progressMessage))
            {
                System.Threading.Thread.Sleep(300);
                return Export.SetProgress(progressMessage);
            }

            return true;

        } // method public static bool ProcessHugeSurface()

        /// <summary>
        /// Adds the facets of the polymesh to the mesh as a new surface definition (submesh).
        /// </summary>
        public bool AddSurface(PolymeshTopology node, bool render_appearance)
        {
            // Appends every node point once, then indexes facets against them, offset by the
            // previous point count. With 100 points already present, facet (0,1,2) becomes indexes
            // 100, 101, 102. Returns false only when the progress callback asks to stop.
            vimexp.SurfaceDef sd = new vimexp.SurfaceDef();
            sd.first_face = Indexes.Count / 3;
            sd.face_count = node.NumberOfFacets;
            data.surfaces.Add(sd);

            IList<UV> UVs = null;
            // UVs are fetched only when render appearance is requested and the node has them;
            // otherwise UV0 gets nothing for this surface.
            if (render_appearance && node.NumberOfUVs > 0)
                UVs = node.GetUVs();

            IList<XYZ> points = node.GetPoints();
            // Start time for both the 15 s slow-surface check and the later 500 ms progress
            // updates.
            long elapsedToUpdateProgress = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
            int ptsCount0 = NumPoints;

            vimexp.Vector3d p = new vimexp.Vector3d();
            foreach (XYZ _p in points)
            {
                Utils.toSVector3d(_p, ref p, true, false);
                AddPoint(ref p, true);
            }

            bool isProgressCheck = false;
            int progressCheckStartMs = 15000;
            string progressMessage = null;

            int frNum = 0;
            var facets = node.GetFacets();
            int totalCount = facets.Count;

            foreach (var facet in facets)
            {
                if (!isProgressCheck)
                {
                    // Once 15 s have passed, the current progress message is saved and the slow
                    // element is logged. The next iteration is already more than 500 ms past the
                    // same start time, so the first progress update follows at once.
                    if (DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - elapsedToUpdateProgress > progressCheckStartMs) // Query progress time
                    {
                        isProgressCheck = true;
                        progressMessage = Export.GetProgressMsg();
                        string elementProgressMsg = "Unknown";

                        if (DocStack.CurrentScene.m_current_elementId != null)
                        {
                            Element element = DocStack.GetCurrent().GetElement(DocStack.CurrentScene.m_current_elementId);
                            if (element != null) elementProgressMsg = element.Name + "[" + element.Id.IntegerValue + "]";
                        }

                        Log.Write("CreateMesh time is longer than {0}s [{1}], frags {2}/{3}", progressCheckStartMs / 1000, elementProgressMsg, frNum, totalCount);
                    }
                }
                else
                {
                    // Query progress time (half second passed)
                    if (DocStack.CurrentScene.stats._sw.ElapsedMilliseconds - elapsedToUpdateProgress > 500)
                    {
                        elapsedToUpdateProgress = DocStack.CurrentScene.stats._sw.ElapsedMilliseconds;
                        if (Export.SetProgress(string.Format("processing mesh surf #{1} : {0}%", (int)(100.0 * (frNum) / totalCount), data.surfaces.Count)))
                            return false;
                    }
                }

                Indexes.Add((uint)(facet.V1 + ptsCount0));
                Indexes.Add((uint)(facet.V2 + ptsCount0));
                Indexes.Add((uint)(facet.V3 + ptsCount0));

                if (UVs != null)
                {
                    UV0.Add(UVs[facet.V1].U); UV0.Add(UVs[facet.V1].V);
                    UV0.Add(UVs[facet.V2].U); UV0.Add(UVs[facet.V2].V);
                    UV0.Add(UVs[facet.V3].U); UV0.Add(UVs[facet.V3].V);
                }

                frNum++;
            } // for (int i = startPol; i < endPol; i++)

            // A decal is added only when the scene holds four decal corners, a decal texture is
            // set, and this surface has exactly four points, which AddDecal reads as points[0] to
            // points[3].
            bool add_decal = DocStack.CurrentScene.m_current_decal.Count == 4 &&
                 !DocStack.CurrentScene.m_current_decal_textureId.IsEmpty() &&
                 points.Count == 4;

            if (add_decal)
            {
                // For Decals (attached to surface - floors, walls, wall insets)
                AddDecal(points, node);
            }
            // Forced progress update (for every surfaces)
            if (!string.IsNullOrEmpty(progressMessage))
            {
                // The saved message replaces the per-surface percentages again, after a short
                // pause.
                System.Threading.Thread.Sleep(300);
                Export.SetProgress(progressMessage);
            }

            return true;

        }
        /// <summary>
        /// Only meshes of an element whose category parses to Levels go through Fix_Z_Fighting;
        /// with no current element or no category the check does nothing.
        /// </summary>
        private void CheckFor_Z_Fighting()
        {
            if (DocStack.CurrentScene.m_current_elementId == null)
                return;

            Element element = DocStack.GetCurrent().GetElement(DocStack.CurrentScene.m_current_elementId);
            vimexp.ObjectDesc.ObjectType elementType = vimexp.ObjectDesc.ObjectType.None;

            if (element != null && element.Category != null)
                elementType = Utils.ParseType(element.Category);

            if (elementType == vimexp.ObjectDesc.ObjectType.Levels)
                Fix_Z_Fighting();
        }

        /// <summary>
        /// Closes the mesh and adds the mesh to the scene.
        /// </summary>
        public override bool Close(bool createTinned)
        {
            // An empty mesh is neither added to the scene nor closed, and false is returned.
            if (NumPoints == 0 || Indexes.Count == 0) return false;
            CheckFor_Z_Fighting();

            try
            {
                vimexp.ObjectDesc.ObjectType elementType = vimexp.ObjectDesc.ObjectType.None;

                if (DocStack.CurrentScene.m_current_elementId != null)
                    elementType = Utils.ParseType(DocStack.GetCurrent().GetElement(DocStack.CurrentScene.m_current_elementId).Category);

                // Analytics are skipped for walls and insets, and a true result counts the mesh in
                // cylinderMeshesCount. Errors here are logged and the mesh is still added.
                if (elementType != vimexp.ObjectDesc.ObjectType.WallsAndInsets && // sometimes walls & insets has cilindric shapewith analytics
                    Analytics.CalculateAnalytics(this))
                {
                    DocStack.CurrentScene.stats.cylinderMeshesCount++;
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Mesh.Close.CalcAnalytics", e);
            }

            // CalculateGuid runs after the z-fighting and analytics steps and before scene.Add;
            // CloseMesh then finishes the mesh.
            CheckFarMesh();
            CalculateGuid();
            vimexp.Scene scene = DocStack.CurrentScene;
            scene.Add(this);
            CloseMesh(createTinned);
            return true;
        }

        /// <summary>
        /// Index, position and color lists are copied into new lists, and data is deep-copied by a
        /// serialize/deserialize round trip, so the clone does not share them with this mesh.
        /// </summary>
        internal MeshComponent Clone()
        {
            MeshComponent clone = new MeshComponent()
            {
                Indexes = new List<uint>(this.Indexes),
                Positions = new List<vimexp.Vector3d>(this.Positions),
                Colors = new List<double>(this.Colors),
                data = vimexp.MeshDesc.Deserialize(vimexp.MeshDesc.SerializeToBytes(this.data))
            };
            
            return clone;
        }

        /// <summary>
        /// Replaces each position in place with trans applied inversely, converting through the
        /// Vector3d type that TransformPointInv works on.
        /// </summary>
        internal void TransformPointsInv(Transform_d trans)
        {
            var pos = MutablePositions();
            Vector3d temp = new Vector3d();
            for (int i = 0; i< pos.Count; i++)
            {
                temp.Set(pos[i].x, pos[i].y, pos[i].z);
                temp = trans.TransformPointInv(temp);
                pos[i] = new vimexp.Vector3d(temp.x, temp.y, temp.z);
            }
        }




    }
}
