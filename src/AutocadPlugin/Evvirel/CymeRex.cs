/*
 * Turns AutoCAD entities into triangle meshes and position nodes for the vimexp export model.
 * Every point passes through an axis swap from AutoCAD's Z-up frame, writing (x, y, z) as (x, z,
 * -y). Component_Mesh's constructors and its AddSurface and AddBody methods append triangles
 * through AddPoint, mostly by way of AddRectangle. Each batch is recorded as a SurfaceDef whose
 * first_face and face_count are counted in triangles. The AddSurface overloads then call
 * CalculateUV, which reads the new points back, undoes the swap and projects each triangle onto a
 * texture plane. Component_position builds hierarchy nodes with fresh Guids, applies the same axis
 * swap to matrices and positions, and registers each node in its parent's child list.
 */
using System.Linq;

namespace Evvirel
{
    /// <summary>
    /// Within this class points are added three per triangle and never shared, so triangle n holds
    /// point indices 3n to 3n+2 and NumPoints / 3 is the triangle count. The SurfaceDef ranges and
    /// CalculateUV both depend on this.
    /// </summary>
    internal class Component_Mesh : vim.Vimexp2.vMesh
    {
        public System.Collections.Generic.List<vimexp.Guid> m_mats = new System.Collections.Generic.List<vimexp.Guid>();

        /// <summary>
        /// Only the two AddSurface overloads read this stack. They multiply every entry into one
        /// transform before converting points; the single-entity constructors and AddBody ignore
        /// it.
        /// </summary>
        public System.Collections.Generic.Stack<Autodesk.AutoCAD.Geometry.Matrix3d> m_surfase_transform = new System.Collections.Generic.Stack<Autodesk.AutoCAD.Geometry.Matrix3d>();

        public System.Collections.Generic.Dictionary<Autodesk.Aec.Modeler.Body, Autodesk.AutoCAD.DatabaseServices.ObjectId> m_bodies = new System.Collections.Generic.Dictionary<Autodesk.Aec.Modeler.Body, Autodesk.AutoCAD.DatabaseServices.ObjectId>();

        public Component_Mesh()
        {
        }

        /// <summary>
        /// Each face in the list is a vertex count followed by that many indices into points. For
        /// example, 4, 0, 1, 2, 3 becomes triangles 0-1-2 and 2-3-0. A count of 3 gives one
        /// triangle.
        /// </summary>
        public void AddSurface(Autodesk.AutoCAD.Geometry.Point3dCollection points, Autodesk.AutoCAD.Geometry.IntegerCollection faces, Autodesk.AutoCAD.GraphicsInterface.VertexData vertexData, Autodesk.AutoCAD.DatabaseServices.Entity ent, Autodesk.AutoCAD.GraphicsInterface.Mapper mapper = null)
        {
            System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> list = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
            vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
            // This is the index of the first triangle this call adds. With 12 points already
            // stored, first_face is 4.
            surfaceDef.first_face = base.NumPoints / 3;
            Autodesk.AutoCAD.Geometry.Matrix3d surfaceTransform = Autodesk.AutoCAD.Geometry.Matrix3d.Identity;

            // A Stack enumerates top first, so Reverse yields the bottom entry first. After
            // pushing A and then B the result is A * B, which means B acts on each point before A.
            foreach (Autodesk.AutoCAD.Geometry.Matrix3d matrix3d in m_surfase_transform.Reverse())
            {
                surfaceTransform *= matrix3d;
            }

            // The step j + 1 moves i past the count and its indices to the next count. For faces
            // 3, 0, 1, 2, 4, ... the second face starts at i = 4. A hole count of -3 is negated to
            // 3, so its three indices are skipped the same way.
            for (int i = 0, j = 0; i < faces.Count; i += j + 1)
            {
                j = faces[i];

                // A negative count marks a hole loop. Its indices are stepped over.
                if (j < 0)
                {
                    j = -j;
                    continue;
                }

                Autodesk.AutoCAD.Geometry.Point3d corner1 = surfaceTransform * points[faces[i + 1]];
                Autodesk.AutoCAD.Geometry.Point3d corner2 = surfaceTransform * points[faces[i + 2]];
                Autodesk.AutoCAD.Geometry.Point3d corner3 = surfaceTransform * points[faces[i + 3]];
                // A 3-vertex face gets a placeholder origin here. This keeps the list at four
                // entries, and AddRectangle with a count of 3 reads only the first three.
                Autodesk.AutoCAD.Geometry.Point3d corner4 = (4 > faces[i]) ? new Autodesk.AutoCAD.Geometry.Point3d() : (surfaceTransform * points[faces[i + 4]]);
                list.Add(corner1);
                list.Add(corner2);
                list.Add(corner3);
                list.Add(corner4);
                // A count of 4 gives two triangles. Larger faces add a fan of triangles from the
                // first vertex over the remaining indices.
                AddRectangle(list, System.Math.Min(j, 4));

                // For a count of 5 with indices a to e, AddRectangle has already emitted a-b-c and
                // c-d-a. This loop then runs once with k = 4 and adds a-d-e.
                for (int k = 4; k < j; k++)
                {
                    list.Add(corner1);
                    list.Add(surfaceTransform * points[faces[i + k]]);
                    list.Add(surfaceTransform * points[faces[i + k + 1]]);
                    AddRectangle(list, 3);
                }
            }

            // This is the number of triangles the call added. Going from 12 points to 30 gives 10
            // - 4 = 6.
            surfaceDef.face_count = base.NumPoints / 3 - surfaceDef.first_face;
            data.surfaces.Add(surfaceDef);
            // This call must come after face_count is final, because CalculateUV reads back
            // exactly the triangles in this range.
            CalculateUV(surfaceDef, ent, mapper);
        }

        /// <summary>
        /// The mapper argument is left at null, so CalculateUV writes zero texture coordinates for
        /// this surface.
        /// </summary>
        public Component_Mesh(Autodesk.AutoCAD.Geometry.Point3dCollection points, Autodesk.AutoCAD.Geometry.IntegerCollection faces, Autodesk.AutoCAD.GraphicsInterface.VertexData vertexData, Autodesk.AutoCAD.DatabaseServices.Entity ent)
        {
            AddSurface(points, faces, vertexData, ent);
        }

        /// <summary>
        /// Points form a rows × columns grid stored row by row, and point (r, c) sits at index r *
        /// columns + c. Each cell between neighbouring rows and columns becomes four triangles.
        /// </summary>
        public void AddSurface(Autodesk.AutoCAD.Geometry.Point3dCollection points, int rows, int columns, Autodesk.AutoCAD.GraphicsInterface.VertexData vertexData, Autodesk.AutoCAD.DatabaseServices.Entity ent, Autodesk.AutoCAD.GraphicsInterface.Mapper mapper = null)
        {
            System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> list = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
            vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
            surfaceDef.first_face = base.NumPoints / 3;
            Autodesk.AutoCAD.Geometry.Matrix3d surfaceTransform = Autodesk.AutoCAD.Geometry.Matrix3d.Identity;

            foreach (Autodesk.AutoCAD.Geometry.Matrix3d matrix3d in m_surfase_transform.Reverse())
            {
                surfaceTransform *= matrix3d;
            }

            // With rows = 3 and columns = 2 there are 2 cells and 8 triangles. A rows or columns
            // value below 2 adds no triangles, but an empty SurfaceDef is still recorded and
            // CalculateUV still runs.
            for (int i = 0; (i < rows - 1); i++)
            {
                for (int j = 0; (j < columns - 1); j++)
                {
                    Autodesk.AutoCAD.Geometry.Point3d corner1 = surfaceTransform * points[(i * columns + j)];
                    Autodesk.AutoCAD.Geometry.Point3d corner2 = surfaceTransform * points[(i * columns + j + 1)];
                    Autodesk.AutoCAD.Geometry.Point3d corner3 = surfaceTransform * points[((i + 1) * columns + j + 1)];
                    Autodesk.AutoCAD.Geometry.Point3d corner4 = surfaceTransform * points[((i + 1) * columns + j)];
                    list.Add(corner1);
                    list.Add(corner2);
                    list.Add(corner3);
                    list.Add(corner4);
                    AddRectangle(list);
                    // The same quad is added again with its corners in the opposite order. This
                    // reverses the winding, so the cell also has triangles facing the other way.
                    list.Add(corner2);
                    list.Add(corner1);
                    list.Add(corner4);
                    list.Add(corner3);
                    AddRectangle(list);
                }
            }

            surfaceDef.face_count = base.NumPoints / 3 - surfaceDef.first_face;
            data.surfaces.Add(surfaceDef);
            CalculateUV(surfaceDef, ent, mapper);
        }

        /// <summary>
        /// Returns false and does nothing else when no points were added. Otherwise it runs
        /// CheckFarMesh and CalculateGuid and reports success.
        /// </summary>
        public override bool Close()
        {
            bool result;
            if (base.NumPoints == 0)
                result = false;
            else
            {
                CheckFarMesh(true);
                CalculateGuid(0);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Same as the grid AddSurface overload on a new mesh, passing the mapper through so
        /// CalculateUV can project real texture coordinates.
        /// </summary>
        public Component_Mesh(Autodesk.AutoCAD.Geometry.Point3dCollection points, int rows, int columns, Autodesk.AutoCAD.GraphicsInterface.VertexData vertexData, Autodesk.AutoCAD.DatabaseServices.Entity ent, Autodesk.AutoCAD.GraphicsInterface.Mapper mapper)
        {
            AddSurface(points, rows, columns, vertexData, ent, mapper);
        }

        /// <summary>
        /// Builds a side wall of 16 segments around the full circle, each as a quad in both
        /// windings, for 64 triangles. No texture coordinates are written for this mesh.
        /// </summary>
        public Component_Mesh(Autodesk.AutoCAD.DatabaseServices.Circle circle)
        {
            System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> list = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
            // Offsets are first computed in the XY plane and then rotated by the matrix that Utils
            // builds from circle.Normal, so the ring lies in the circle's own plane.
            Autodesk.AutoCAD.Geometry.Matrix3d matrixByNormal = Utils.GetMatrixByNormal(circle.Normal);

            for (int i = 0; (i < 16); i++)
            {
                // Segment i runs from angle i·π/8 to (i+1)·π/8. The last segment, i = 15, ends at
                // 2π, which closes the ring at its starting point.
                Autodesk.AutoCAD.Geometry.Vector3d offset1 = new Autodesk.AutoCAD.Geometry.Vector3d(System.Math.Cos(i * System.Math.PI / 8.0), System.Math.Sin(i * System.Math.PI / 8.0), 0.0);
                offset1 = (offset1 * circle.Radius).TransformBy(matrixByNormal);
                Autodesk.AutoCAD.Geometry.Point3d bottom1 = circle.Center.Add(offset1);
                // The top edge is the bottom point moved along Normal by Thickness. With a
                // Thickness of 0 the top and bottom points coincide, so the quads have no area.
                Autodesk.AutoCAD.Geometry.Point3d top1 = bottom1 + circle.Normal * circle.Thickness;
                Autodesk.AutoCAD.Geometry.Vector3d offset2 = new Autodesk.AutoCAD.Geometry.Vector3d(System.Math.Cos((i + 1) * System.Math.PI / 8.0), System.Math.Sin((i + 1) * System.Math.PI / 8.0), 0.0);
                offset2 = (offset2 * circle.Radius).TransformBy(matrixByNormal);
                Autodesk.AutoCAD.Geometry.Point3d bottom2 = circle.Center.Add(offset2);
                Autodesk.AutoCAD.Geometry.Point3d top2 = bottom2 + circle.Normal * circle.Thickness;
                list.Add(top1);
                list.Add(bottom1);
                list.Add(bottom2);
                list.Add(top2);
                AddRectangle(list);
                list.Add(bottom1);
                list.Add(top1);
                list.Add(top2);
                list.Add(bottom2);
                AddRectangle(list);
            }

            vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
            // The surface spans every triangle in the mesh, starting at 0 and ending at NumPoints
            // / 3, which is 64 for a circle.
            surfaceDef.first_face = 0;
            surfaceDef.face_count = base.NumPoints / 3;
            data.surfaces.Add(surfaceDef);
        }

        /// <summary>
        /// Splits the arc into 8 equal angular steps. For StartAngle 0 and EndAngle PI each step is
        /// PI/8. An EndAngle below StartAngle is measured across angle zero, so the step stays
        /// positive.
        /// </summary>
        public Component_Mesh(Autodesk.AutoCAD.DatabaseServices.Arc arc)
        {
            System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> list = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
            // With StartAngle 3π/2 and EndAngle π/2, the arc wraps past zero: π/2 - 3π/2 + 2π = π,
            // so each step is π/8.
            double stepAngle = (arc.EndAngle - arc.StartAngle + (arc.EndAngle < arc.StartAngle ? 2 * System.Math.PI : 0.0)) / 8.0;
            Autodesk.AutoCAD.Geometry.Vector3d startVector = default(Autodesk.AutoCAD.Geometry.Vector3d);
            Autodesk.AutoCAD.Geometry.Vector3d endVector = startVector;
            Autodesk.AutoCAD.Geometry.Matrix3d matrixByNormal = Utils.GetMatrixByNormal(arc.Normal);

            // The eight segments end at StartAngle + 8·step, which is the arc's end. That gives 32
            // triangles.
            for (int i = 0; (i < 8); i++)
            {
                startVector = new Autodesk.AutoCAD.Geometry.Vector3d(System.Math.Cos(arc.StartAngle + i * stepAngle), System.Math.Sin(arc.StartAngle + i * stepAngle), 0.0);
                startVector = (startVector * arc.Radius).TransformBy(matrixByNormal);
                endVector = new Autodesk.AutoCAD.Geometry.Vector3d(System.Math.Cos(arc.StartAngle + (i + 1) * stepAngle), System.Math.Sin(arc.StartAngle + (i + 1) * stepAngle), 0.0);
                endVector = (endVector * arc.Radius).TransformBy(matrixByNormal);
                Autodesk.AutoCAD.Geometry.Point3d bottom1 = arc.Center.Add(startVector);
                Autodesk.AutoCAD.Geometry.Point3d top1 = bottom1 + arc.Normal * arc.Thickness;
                Autodesk.AutoCAD.Geometry.Point3d bottom2 = arc.Center.Add(endVector);
                Autodesk.AutoCAD.Geometry.Point3d top2 = bottom2 + arc.Normal * arc.Thickness;
                list.Add(top1);
                list.Add(bottom1);
                list.Add(bottom2);
                list.Add(top2);
                AddRectangle(list);
                list.Add(bottom1);
                list.Add(top1);
                list.Add(top2);
                list.Add(bottom2);
                AddRectangle(list);
            }

            vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
            surfaceDef.first_face = 0;
            surfaceDef.face_count = base.NumPoints / 3;
            data.surfaces.Add(surfaceDef);
        }

        public Component_Mesh(Autodesk.AutoCAD.DatabaseServices.Line line)
        {
            // A Thickness of zero or below is replaced by 0.1, so the line still becomes a wall
            // with visible height.
            double thickness = (line.Thickness > 0.0) ? line.Thickness : 0.1;
            System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> list = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
            Autodesk.AutoCAD.Geometry.Point3d startPoint = line.StartPoint;
            Autodesk.AutoCAD.Geometry.Point3d startTop = startPoint + line.Normal * thickness;
            Autodesk.AutoCAD.Geometry.Point3d endPoint = line.EndPoint;
            Autodesk.AutoCAD.Geometry.Point3d endTop = endPoint + line.Normal * thickness;
            // The single segment becomes one quad in both windings, which is four triangles.
            list.Add(startTop);
            list.Add(startPoint);
            list.Add(endPoint);
            list.Add(endTop);
            AddRectangle(list);
            list.Add(startPoint);
            list.Add(startTop);
            list.Add(endTop);
            list.Add(endPoint);
            AddRectangle(list);
            vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
            surfaceDef.first_face = 0;
            surfaceDef.face_count = base.NumPoints / 3;
            data.surfaces.Add(surfaceDef);
        }

        /// <summary>
        /// Each polyline segment becomes a straight wall between consecutive vertices, with four
        /// triangles per segment. GetPoint3dAt supplies only vertex positions.
        /// </summary>
        public Component_Mesh(Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
        {
            System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> list = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
            double thickness = (polyline.Thickness > 0.0) ? polyline.Thickness : 0.1;

            // A closed polyline with 4 vertices gives 3 segments here plus 1 closing segment, so
            // 16 triangles in all.
            for (int i = 0; (i < polyline.NumberOfVertices - 1); i++)
            {
                Autodesk.AutoCAD.Geometry.Point3d start = polyline.GetPoint3dAt(i);
                Autodesk.AutoCAD.Geometry.Point3d startTop = start + polyline.Normal * thickness;
                Autodesk.AutoCAD.Geometry.Point3d end = polyline.GetPoint3dAt(i + 1);
                Autodesk.AutoCAD.Geometry.Point3d endTop = end + polyline.Normal * thickness;
                list.Add(startTop);
                list.Add(start);
                list.Add(end);
                list.Add(endTop);
                AddRectangle(list);
                list.Add(start);
                list.Add(startTop);
                list.Add(endTop);
                list.Add(end);
                AddRectangle(list);
            }

            // For a closed polyline this adds the wall from the last vertex back to the first.
            if (polyline.Closed)
            {
                Autodesk.AutoCAD.Geometry.Point3d last = polyline.GetPoint3dAt(polyline.NumberOfVertices - 1);
                Autodesk.AutoCAD.Geometry.Point3d lastTop = last + polyline.Normal * thickness;
                Autodesk.AutoCAD.Geometry.Point3d first = polyline.GetPoint3dAt(0);
                Autodesk.AutoCAD.Geometry.Point3d firstTop = first + polyline.Normal * thickness;
                list.Add(lastTop);
                list.Add(last);
                list.Add(first);
                list.Add(firstTop);
                AddRectangle(list);
                list.Add(last);
                list.Add(lastTop);
                list.Add(firstTop);
                list.Add(first);
                AddRectangle(list);
            }

            vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
            surfaceDef.first_face = 0;
            surfaceDef.face_count = base.NumPoints / 3;
            data.surfaces.Add(surfaceDef);
        }

        public Component_Mesh(Autodesk.AutoCAD.DatabaseServices.Polyline3d line3d)
        {
            m_mats = new System.Collections.Generic.List<vimexp.Guid>();
            m_surfase_transform = new System.Collections.Generic.Stack<Autodesk.AutoCAD.Geometry.Matrix3d>();
            m_bodies = new System.Collections.Generic.Dictionary<Autodesk.Aec.Modeler.Body, Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            // The wall height is fixed at 0.1 along AutoCAD +Z, whatever direction the segment
            // runs. A segment parallel to Z therefore produces zero-area triangles.
            double height = 0.1;

            try
            {
                System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> list = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d>();
                // Enumerating a Polyline3d yields the ObjectIds of its vertices, in order.
                Autodesk.AutoCAD.DatabaseServices.ObjectId[] vertexIds = line3d.Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>().ToArray<Autodesk.AutoCAD.DatabaseServices.ObjectId>();

                if (vertexIds.Length > 1)
                {
                    for (int i = 0; (i < vertexIds.Length - 1); i++)
                    {
                        // Vertices are opened through the current scene's transaction, so that
                        // transaction must be active when this constructor runs.
                        Autodesk.AutoCAD.DatabaseServices.PolylineVertex3d vertex = vimexpProject.m_current_scene.current_transaction.GetObject(vertexIds[i], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.PolylineVertex3d;
                        Autodesk.AutoCAD.DatabaseServices.PolylineVertex3d nextVertex = vimexpProject.m_current_scene.current_transaction.GetObject(vertexIds[i + 1], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.PolylineVertex3d;

                        // A pair is skipped when either object is not a PolylineVertex3d, because
                        // the as cast then yields null.
                        if ((vertex != null) && (nextVertex != null))
                        {
                            Autodesk.AutoCAD.Geometry.Vector3d lhs = new Autodesk.AutoCAD.Geometry.Vector3d(vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
                            Autodesk.AutoCAD.Geometry.Vector3d vector = new Autodesk.AutoCAD.Geometry.Vector3d(nextVertex.Position.X, nextVertex.Position.Y, nextVertex.Position.Z);
                            lhs.CrossProduct(vector).GetNormal();
                            Autodesk.AutoCAD.Geometry.Point3d start = vertex.Position;
                            Autodesk.AutoCAD.Geometry.Point3d startTop = start + new Autodesk.AutoCAD.Geometry.Vector3d(0.0, 0.0, height);
                            Autodesk.AutoCAD.Geometry.Point3d end = nextVertex.Position;
                            Autodesk.AutoCAD.Geometry.Point3d endTop = end + new Autodesk.AutoCAD.Geometry.Vector3d(0.0, 0.0, height);
                            list.Add(startTop);
                            list.Add(start);
                            list.Add(end);
                            list.Add(endTop);
                            AddRectangle(list);
                            list.Add(start);
                            list.Add(startTop);
                            list.Add(endTop);
                            list.Add(end);
                            AddRectangle(list);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            // An exception ends the loop early. The triangles written before it are still covered
            // by this SurfaceDef.
            vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
            surfaceDef.first_face = 0;
            surfaceDef.face_count = base.NumPoints / 3;
            data.surfaces.Add(surfaceDef);
        }

        /// <summary>
        /// Triangulates the body and copies each face that has exactly three edges, using the same
        /// axis swap. Faces without edges or with another edge count are dropped. No texture
        /// coordinates are added for these triangles.
        /// </summary>
        public void AddBody(Autodesk.Aec.Modeler.Body body, vimexp.Guid maiId)
        {
            body.TriangulateAllFaces();
            vimexp.Component materialLinker = new vimexp.Component();
            vimexp.SurfaceDef surfaceDef = new vimexp.SurfaceDef();
            surfaceDef.first_face = base.NumPoints / 3;

            foreach (Autodesk.Aec.Modeler.Face face in body.Faces)
            {
                if ((face.Edges != null) && (face.Edges.Count == 3))
                {
                    AddPoint(face.Edges[0].Vertex.Point.X, face.Edges[0].Vertex.Point.Z, -face.Edges[0].Vertex.Point.Y, true);
                    AddPoint(face.Edges[1].Vertex.Point.X, face.Edges[1].Vertex.Point.Z, -face.Edges[1].Vertex.Point.Y, true);
                    AddPoint(face.Edges[2].Vertex.Point.X, face.Edges[2].Vertex.Point.Z, -face.Edges[2].Vertex.Point.Y, true);
                    // Count is read before each Add, so every new index equals its own position.
                    // When Indexes already holds 6 entries, this adds 6, 7 and 8.
                    Indexes.Add((uint)Indexes.Count);
                    Indexes.Add((uint)Indexes.Count);
                    Indexes.Add((uint)Indexes.Count);
                }
            }

            surfaceDef.face_count = base.NumPoints / 3 - surfaceDef.first_face;
            data.surfaces.Add(surfaceDef);
        }

        /// <summary>
        /// Emits points 0-1-2 as one triangle, and when vertexCount is 4 also 2-3-0, so a quad is
        /// split along its 0-2 diagonal. The list must hold at least three points, or four for a
        /// quad.
        /// </summary>
        private void AddRectangle(System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> points, int vertexCount = 4)
        {
            // Each point is written as (X, Z, -Y). An AutoCAD point (1, 2, 3) is stored as (1, 3,
            // -2).
            AddPoint(points[0].X, points[0].Z, -points[0].Y, true);
            AddPoint(points[1].X, points[1].Z, -points[1].Y, true);
            AddPoint(points[2].X, points[2].Z, -points[2].Y, true);

            if (vertexCount == 4)
            {
                AddPoint(points[2].X, points[2].Z, -points[2].Y, true);
                AddPoint(points[3].X, points[3].Z, -points[3].Y, true);
                AddPoint(points[0].X, points[0].Z, -points[0].Y, true);
            }

            // Clearing the list lets every caller refill it with the next four points. Without
            // this, later quads would reuse the first corners.
            points.Clear();
        }

        /// <summary>
        /// Appends six values per triangle in the surface: u and v for each of its three vertices,
        /// in point order. The ent argument must not be null, because its MaterialMapper is read
        /// first.
        /// </summary>
        private void CalculateUV(vimexp.SurfaceDef surface, Autodesk.AutoCAD.DatabaseServices.Entity ent, Autodesk.AutoCAD.GraphicsInterface.Mapper mapper)
        {
            Autodesk.AutoCAD.Geometry.Matrix3d transform;

            if (ent.MaterialMapper != null)
                transform = ent.MaterialMapper.Transform;
            else
                transform = Autodesk.AutoCAD.Geometry.Matrix3d.Identity;
            Autodesk.AutoCAD.Geometry.Matrix3d matrix3d = transform;

            if (mapper == null)
            {
                // Without a mapper, every vertex gets the texture coordinate (0, 0).
                for (int i = surface.first_face; (i < surface.first_face + surface.face_count); i++)
                {
                    UV0.Add(0.0);
                    UV0.Add(0.0);
                    UV0.Add(0.0);
                    UV0.Add(0.0);
                    UV0.Add(0.0);
                    UV0.Add(0.0);
                }
            }
            else
            {
                // The lengths of the mapper's axes are its scale factors along X, Y and Z.
                double xLength = mapper.Transform.CoordinateSystem3d.Xaxis.Length;
                double yLength = mapper.Transform.CoordinateSystem3d.Yaxis.Length;
                double zLength = mapper.Transform.CoordinateSystem3d.Zaxis.Length;
                double[] values = new double[]
                {
                    1.0,
                    0.0,
                    0.0,
                    0.0,
                    0.0,
                    1.0,
                    0.0,
                    0.0,
                    0.0,
                    0.0,
                    1.0,
                    0.0,
                    0.0,
                    0.0,
                    0.0,
                    1.0
                };

                // Each diagonal entry becomes the inverse of its axis scale. An X axis of length 2
                // gives 0.5 here. Lengths of 1e-5 or less keep the value 1, which avoids dividing
                // by almost zero.
                if (xLength > 1E-05)
                    values[0] = values[0] / xLength;

                if (yLength > 1E-05)
                    values[5] = values[5] / yLength;

                if (zLength > 1E-05)
                    values[10] = values[10] / zLength;
                
                Autodesk.AutoCAD.Geometry.Matrix3d inverseScale = new Autodesk.AutoCAD.Geometry.Matrix3d(values);
                // tr_tex applies the mapper transform and then divides out its axis scaling.
                Autodesk.AutoCAD.Geometry.Matrix3d tr_tex = inverseScale * mapper.Transform;
                vim.Vector3d point = default(vim.Vector3d);

                for (int i = surface.first_face; (i < surface.first_face + surface.face_count); i++)
                {
                    // GetPoint(i * 3) fetches triangle i's first vertex. Swapping the values back
                    // as (x, -z, y) undoes the storage swap, so a stored (1, 3, -2) becomes the
                    // AutoCAD point (1, 2, 3) again.
                    GetPoint(i * 3, ref point);
                    Autodesk.AutoCAD.Geometry.Vector3d vector = new Autodesk.AutoCAD.Geometry.Vector3d(point.x, -point.z, point.y);
                    GetPoint(i * 3 + 1, ref point);
                    Autodesk.AutoCAD.Geometry.Vector3d vector2 = new Autodesk.AutoCAD.Geometry.Vector3d(point.x, -point.z, point.y);
                    GetPoint(i * 3 + 2, ref point);
                    Autodesk.AutoCAD.Geometry.Vector3d vector3 = new Autodesk.AutoCAD.Geometry.Vector3d(point.x, -point.z, point.y);
                    // The face normal follows the stored winding, so the two reversed copies of a
                    // grid cell point in opposite directions. Each copy gets its own projection
                    // plane from this normal.
                    Autodesk.AutoCAD.Geometry.Vector3d vector4 = (vector2 - vector).CrossProduct(vector2 - vector3);
                    vector4 = vector4.TransformBy(matrix3d);
                    // The normal is taken into the entity mapper's frame before the plane is
                    // chosen, so the projection follows the material mapping rather than world
                    // axes.
                    ProjectionType projectionType = GetProjectionType(vector4);
                    CalcTexCoords(ref vector, projectionType, matrix3d, tr_tex);
                    CalcTexCoords(ref vector2, projectionType, matrix3d, tr_tex);
                    CalcTexCoords(ref vector3, projectionType, matrix3d, tr_tex);
                    // Only X and Y of the projected point are kept; the projection has already set
                    // Z to 0.
                    UV0.Add((float)vector.X);
                    UV0.Add((float)vector.Y);
                    UV0.Add((float)vector2.X);
                    UV0.Add((float)vector2.Y);
                    UV0.Add((float)vector3.X);
                    UV0.Add((float)vector3.Y);
                }
            }
        }

        /// <summary>
        /// Moves a vertex into the entity mapper's frame, flattens it onto the plane chosen from
        /// its face normal, and then applies tr_tex. The result's X and Y are the texture
        /// coordinates.
        /// </summary>
        private void CalcTexCoords(ref Autodesk.AutoCAD.Geometry.Vector3d A, ProjectionType pt, Autodesk.AutoCAD.Geometry.Matrix3d solidMapper, Autodesk.AutoCAD.Geometry.Matrix3d tr_tex)
        {
            // The vertex is transformed as a point, so the translation part of solidMapper applies
            // as well as its rotation and scale.
            A = new Autodesk.AutoCAD.Geometry.Point3d(A.X, A.Y, A.Z).TransformBy(solidMapper).GetAsVector();

            // Each case keeps the two axes that lie in the chosen plane, with signs that depend on
            // which way the normal points. For PlaneYX, the point (2, 3, 5) becomes (2, -3, 0).
            switch (pt)
            {
                case ProjectionType.PlaneZX:
                    A = new Autodesk.AutoCAD.Geometry.Vector3d(-A.X, -A.Z, 0.0);
                    break;
                case ProjectionType.Plane_ZX:
                    A = new Autodesk.AutoCAD.Geometry.Vector3d(A.X, -A.Z, 0.0);
                    break;
                case ProjectionType.PlaneZY:
                    A = new Autodesk.AutoCAD.Geometry.Vector3d(A.Y, -A.Z, 0.0);
                    break;
                case ProjectionType.Plane_ZY:
                    A = new Autodesk.AutoCAD.Geometry.Vector3d(-A.Y, -A.Z, 0.0);
                    break;
                case ProjectionType.PlaneYX:
                    A = new Autodesk.AutoCAD.Geometry.Vector3d(A.X, -A.Y, 0.0);
                    break;
                // Plane_YX, for a normal pointing along -Z, is handled by this default branch.
                default:
                    A = new Autodesk.AutoCAD.Geometry.Vector3d(-A.X, -A.Y, 0.0);
                    break;
            }

            A = new Autodesk.AutoCAD.Geometry.Point3d(A.X, A.Y, A.Z).TransformBy(tr_tex).GetAsVector();
        }

        /// <summary>
        /// Chooses the plane from the largest component of the normal. Ties are broken in the order
        /// Y, then X, then Z, so (1, 1, 0) gives PlaneZX and (0, 0, -2) gives Plane_YX. A zero
        /// vector falls into the Y branch and gives Plane_ZX.
        /// </summary>
        private ProjectionType GetProjectionType(Autodesk.AutoCAD.Geometry.Vector3d v)
        {
            ProjectionType result;

            if (System.Math.Abs(v.Y) >= System.Math.Abs(v.X) && System.Math.Abs(v.Y) >= System.Math.Abs(v.Z))
            {
                if (v.Y > 0.0)
                    result = ProjectionType.PlaneZX;
                else
                    result = ProjectionType.Plane_ZX;
            }
            else if (System.Math.Abs(v.X) >= System.Math.Abs(v.Y) && System.Math.Abs(v.X) >= System.Math.Abs(v.Z))
            {
                if (v.X > 0.0)
                    result = ProjectionType.PlaneZY;
                else
                    result = ProjectionType.Plane_ZY;
            }
            else if (v.Z > 0.0)
                result = ProjectionType.PlaneYX;
            else
                result = ProjectionType.Plane_YX;

            return result;
        }

        /// <summary>
        /// Delegates to the base class's optimizePositions.
        /// </summary>
        public override void PositionOptimizer()
        {
            optimizePositions();
        }
    }

    /// <summary>
    /// A transform node in the export hierarchy, holding position, rotation and scale in the
    /// swapped Y-up frame.
    /// </summary>
    internal class Component_position : vim.Vimexp2.vPos_component
    {
        /// <summary>
        /// Creates a node with a new random Id, the given position, an identity rotation and the
        /// same scale on all three axes. The node is registered as a child of parent when parent is
        /// not null.
        /// </summary>
        public Component_position(vimexp.Vector3d v, double scale, Component_position parent)
        {
            base.Id = (vimexp.Guid)System.Guid.NewGuid();
            SetParent(parent);
            data.position = v;
            data.rotation = vimexp.Matrix3x3.CreateIdentity();
            // The scale is narrowed from double to float.
            data.scale = new vimexp.Vector3
            {
                x = (float)scale,
                y = (float)scale,
                z = (float)scale
            };
        }

        /// <summary>
        /// Copies position, both rotations and scale from p, but takes a new Id. The copy therefore
        /// becomes an extra child of p's parent. p.Parent must be a Component_position or null, or
        /// the cast throws.
        /// </summary>
        public Component_position(Component_position p)
        {
            base.Id = (vimexp.Guid)System.Guid.NewGuid();
            SetParent((Component_position)p.Parent);
            data.position = p.data.position;
            data.rotationD = p.data.rotationD;
            data.rotation = p.data.rotation;
            data.scale = p.data.scale;
        }

        /// <summary>
        /// Takes rotation and translation from an AutoCAD matrix and expresses them in the exported
        /// frame. Only rotationD is filled; scale is not read from the matrix.
        /// </summary>
        public Component_position(Autodesk.AutoCAD.Geometry.Matrix3d m, Component_position parent)
        {
            base.Id = (vimexp.Guid)System.Guid.NewGuid();
            SetParent(parent);
            data.prop_id = (vimexp.Guid)System.Guid.Empty;
            // This is the axis swap P applied on both sides, R' = P·R·Pᵀ with P mapping (x, y, z)
            // to (x, z, -y). For example, a 90° turn about AutoCAD Z becomes a 90° turn about the
            // exported Y axis.
            data.rotationD = new vimexp.Matrix3x3d
            {
                m00 = m.get_ElementAt(0, 0),
                m01 = m.get_ElementAt(0, 2),
                m02 = -m.get_ElementAt(0, 1),
                m10 = m.get_ElementAt(2, 0),
                m11 = m.get_ElementAt(2, 2),
                m12 = -m.get_ElementAt(2, 1),
                m20 = -m.get_ElementAt(1, 0),
                m21 = -m.get_ElementAt(1, 2),
                m22 = m.get_ElementAt(1, 1)
            };
            // The translation gets the same swap as mesh points: (X, Y, Z) becomes (X, Z, -Y).
            data.position = new vimexp.Vector3d
            {
                x = m.Translation.X,
                y = m.Translation.Z,
                z = -m.Translation.Y
            };
        }

        /// <summary>
        /// Sets only the light's position, with the axis swap, and an identity rotationD. The
        /// light's direction is not read.
        /// </summary>
        public Component_position(Autodesk.AutoCAD.DatabaseServices.Light aLight)
        {
            data.position = new vimexp.Vector3d
            {
                x = aLight.Position.X,
                y = aLight.Position.Z,
                z = -aLight.Position.Y
            };
            data.rotationD = new vimexp.Matrix3x3d
            {
                m00 = 1.0,
                m01 = 0.0,
                m02 = 0.0,
                m10 = 0.0,
                m11 = 1.0,
                m12 = 0.0,
                m20 = 0.0,
                m21 = 0.0,
                m22 = 1.0
            };
        }

        /// <summary>
        /// Links this node under parent and adds it to the parent's Childs list, creating that list
        /// when it is null. Passing null clears the Parent reference only.
        /// </summary>
        public void SetParent(Component_position parent)
        {
            // Calling again with the current parent does nothing, so the node is not added twice
            // to the same Childs list.
            if (base.Parent != parent)
            {
                base.Parent = parent;

                if (parent != null)
                {
                    if (parent.Childs == null)
                        parent.Childs = new System.Collections.Generic.List<vim.Vimexp2.vPos_component>();

                    parent.Childs.Add(this);
                }
            }
        }
    }
}
