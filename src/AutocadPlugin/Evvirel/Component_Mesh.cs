/*
 * Builds a triangle mesh from AutoCAD geometry for export, writing every vertex through
 * AddRectangle or AddPoint, which turn AutoCAD's Z-up axes into a Y-up frame as (x, z, -y). The
 * AddSurface overloads take shell face lists or point grids, apply the composed
 * m_surfase_transform stack, record the new triangles as one SurfaceDef range, then call
 * CalculateUV. CalculateUV reads those triangles back, picks a projection plane from each normal
 * and maps the corners through the material transforms. Circles, arcs, lines and polylines become
 * thin strips emitted with both windings, and AddBody appends triangulated modeler bodies. Close
 * returns false for an empty mesh before finishing it.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Aec.Modeler;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using vimexp;
using vim.Vimexp2;
using Color = Autodesk.AutoCAD.Colors.Color;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

namespace Evvirel
{
    class Component_Mesh : vMesh
    {
        public List<Guid> m_mats = new List<Guid>();
        /// <summary>
        /// Stack enumeration yields the top entry first, so AddSurface reverses it to compose
        /// bottom-to-top; the top transform therefore acts on a point first.
        /// </summary>
        public Stack<Matrix3d> m_surfase_transform = new Stack<Matrix3d>();
        public Dictionary<Body, ObjectId> m_bodies = new Dictionary<Body, ObjectId>();

        public Component_Mesh()
        {
        }

        /// <summary>
        /// Reads an AutoCAD shell face list, where each face is a corner count followed by that
        /// many point indices; for example, 4,0,1,2,3,3,2,3,4 is a quad followed by a triangle.
        /// </summary>
        public void AddSurface(Point3dCollection points, IntegerCollection faces, VertexData vertexData,Entity ent, Mapper mapper = null)
        {
            List<Point3d> pts = new List<Point3d>();

            var surf = new SurfaceDef();
            // NumPoints / 3 is the index of the next triangle, because each triangle adds three
            // vertices; CalculateUV depends on this when it reads face i from points i*3 to i*3+2.
            surf.first_face = (int)NumPoints / 3;
            Matrix3d trans = Matrix3d.Identity;
            foreach (var it in m_surfase_transform.Reverse())
                trans = trans * it;
            for (int i = 0; i < faces.Count;) {
                var count = faces[i];
                // A negative count marks a hole loop; its indices are stepped over.
                if (count < 0) {
                    // Skips the count slot and the hole's indices; a count of -3 advances i by 4.
                    i += (-count + 1);
                    continue;
                }
                var p0 = trans * points[faces[i + 1]];
                var p1 = trans * points[faces[i + 2]];
                var p2 = trans * points[faces[i + 3]];
                // For a triangle, p3 stays a default point, and AddRectangle is passed 3, so it
                // never reads p3.
                var p3 = count >= 4 ? trans * points[faces[i + 4]] : new Point3d();
                pts.Add(p0);
                pts.Add(p1);
                pts.Add(p2);
                pts.Add(p3);
                // Min caps the first piece at a quad (two triangles); AddRectangle clears pts, so
                // each call refills the list from index 0.
                AddRectangle(pts, System.Math.Min(count, 4));
                // Faces of more than four corners go on as a fan from the first corner.
                for (int k = 4; k < count; k++) {
                    pts.Add(p0);
                    // For count 5, k = 4 adds corners 0, 3 and 4 (faces[i+4], faces[i+5]), which
                    // closes the pentagon next to the 0-1-2-3 quad.
                    pts.Add(trans * points[faces[i + k]]);
                    pts.Add(trans * points[faces[i + k + 1]]);
                    AddRectangle(pts, 3);
                }
                // Steps past the count slot and its indices to the next face header.
                i += (count+1);
            }
            surf.face_count = (int)NumPoints / 3 - surf.first_face;
            data.surfaces.Add(surf);
            // This must run after face_count is set, since it walks exactly that triangle range; a
            // null mapper writes zero UVs.
            CalculateUV(surf, ent, mapper);
        }

        public Component_Mesh(Point3dCollection points, IntegerCollection faces, VertexData vertexData, Entity ent)
        {
            // No mapper is passed here, so every UV of this surface is zero.
            AddSurface(points, faces, vertexData, ent);
        }

        /// <summary>
        /// Points are a row-major rows×columns grid, and cell (i, j) uses four neighbours: with 3
        /// columns, cell (0,0) uses indices 0, 1, 4 and 3. Fewer than 2 rows or columns emits no
        /// triangles.
        /// </summary>
        public void AddSurface(Point3dCollection points,int rows,int columns, VertexData vertexData, Entity ent, Mapper mapper = null)
        {
            List<Point3d> pts = new List<Point3d>();

            var surf = new SurfaceDef();
            surf.first_face = (int)NumPoints / 3;
            Matrix3d trans = Matrix3d.Identity;
            foreach (var it in m_surfase_transform.Reverse())
                trans = trans * it;
            for (int i = 0; i < rows-1; i++)
            {
                for (int j = 0; j < columns-1; j++)
                {
                    var p0 = trans * points[i * columns + j];
                    var p1 = trans * points[i * columns + j + 1];
                    var p2 = trans * points[(i+1) * columns + j + 1];
                    var p3 = trans * points[(i + 1) * columns + j];
                    pts.Add(p0);
                    pts.Add(p1);
                    pts.Add(p2);
                    pts.Add(p3);
                    AddRectangle(pts,4);
                    // Re-emits the cell with p0/p1 and p2/p3 swapped, which reverses the winding;
                    // each cell therefore yields four triangles, two facing each way.
                    pts.Add(p1);
                    pts.Add(p0);
                    pts.Add(p3);
                    pts.Add(p2);
                    AddRectangle(pts, 4);
                }
            }
            surf.face_count = (int)NumPoints / 3 - surf.first_face;
            data.surfaces.Add(surf);
            CalculateUV(surf, ent, mapper);
        }
        public override bool Close()
        {
            // An empty mesh returns false before CheckFarMesh and CalculateGuid run.
            if (NumPoints == 0)
                return false;

            CheckFarMesh(true);

            base.CalculateGuid(0);
            return true;
        }


        public Component_Mesh(Point3dCollection points, int rows, int columns, VertexData vertexData, Entity ent, Mapper mapper)
        {
            AddSurface(points, rows, columns, vertexData, ent, mapper);
        }

        /// <summary>
        /// Cuts the full circle into 16 steps of π/8 (22.5°). Each step is a wall from the rim up
        /// by Normal*Thickness, emitted with both windings. No UVs are written.
        /// </summary>
        public Component_Mesh(Circle circle)
        {
            List<Point3d> pts = new List<Point3d>();
            // Rotates the circle's local XY plane onto the plane normal to circle.Normal, so the
            // cos/sin offsets lie in the circle's plane.
            Matrix3d mat = Utils.GetMatrixByNormal(circle.Normal);
            for (int i = 0; i < 16; i++)
            {
                Vector3d normol = new Vector3d(System.Math.Cos(i * System.Math.PI / 8), System.Math.Sin(i * System.Math.PI / 8), 0) * circle.Radius;
                normol = normol.TransformBy(mat);
                Point3d p0 = circle.Center.Add(normol);
                Point3d p1 = p0 + circle.Normal * circle.Thickness;

                // The next angle around the circle; at i = 15 it reaches 16·π/8 = 2π, so the last
                // wall closes the ring.
                Vector3d normol1 = new Vector3d(System.Math.Cos((i+1) * System.Math.PI / 8), System.Math.Sin((i+1) * System.Math.PI / 8), 0) * circle.Radius;
                normol1 = normol1.TransformBy(mat);
                Point3d p2 = circle.Center.Add(normol1);
                Point3d p3 = p2 + circle.Normal*circle.Thickness;

                pts.Add(p1);
                pts.Add(p0);
                pts.Add(p2);
                pts.Add(p3);
                AddRectangle(pts, 4);


                pts.Add(p0);
                pts.Add(p1);
                pts.Add(p3);
                pts.Add(p2);
                AddRectangle(pts, 4);
            }
            // The constructor starts from an empty mesh, so the surface spans every triangle from
            // index 0.
            var surfase = new SurfaceDef();
            surfase.first_face = 0;
            surfase.face_count = (int)NumPoints / 3;
            data.surfaces.Add(surfase);

           }

        /// <summary>
        /// Same wall construction as the circle, but over the arc's sweep in 8 equal steps.
        /// </summary>
        public Component_Mesh(Arc arc)
        {
            List<Point3d> pts = new List<Point3d>();

            // Adds 2π when the arc crosses angle zero: start 350° and end 10° give -340° + 360° =
            // 20°, so each step is 2.5°.
            var angle = (arc.EndAngle - arc.StartAngle + (arc.EndAngle < arc.StartAngle ? 2 * System.Math.PI : 0)) / 8;
            Vector3d normol = new Vector3d();
            Vector3d normol1 = normol;
            Matrix3d mat = Utils.GetMatrixByNormal(arc.Normal);
            for (int i = 0; i < 8; i++)
            {
                normol = new Vector3d(System.Math.Cos(arc.StartAngle + i * angle),
                    System.Math.Sin(arc.StartAngle + i * angle), 0) * arc.Radius;
                normol = normol.TransformBy(mat);
                normol1 = new Vector3d(System.Math.Cos(arc.StartAngle + (i+1) * angle),
                               System.Math.Sin(arc.StartAngle + (i+1) * angle), 0) * arc.Radius;
                normol1 = normol1.TransformBy(mat);

                Point3d p0 = arc.Center.Add(normol);
                Point3d p1 = p0 + arc.Normal * arc.Thickness;
                Point3d p2 = arc.Center.Add(normol1);
                Point3d p3 = p2 + arc.Normal * arc.Thickness;
                pts.Add(p1);
                pts.Add(p0);
                pts.Add(p2);
                pts.Add(p3);
                AddRectangle(pts, 4);


                pts.Add(p0);
                pts.Add(p1);
                pts.Add(p3);
                pts.Add(p2);
                AddRectangle(pts, 4);
            }
            var surfase = new SurfaceDef();
            surfase.first_face = 0;
            surfase.face_count = (int)NumPoints / 3;
            data.surfaces.Add(surfase);
        }

        public Component_Mesh(Line line)
        {
            // A zero or negative thickness falls back to 0.1, so the strip keeps some height along
            // Normal.
            var thickness = line.Thickness > 0 ? line.Thickness : 0.1;
            List<Point3d> pts = new List<Point3d>();
            var p0 = line.StartPoint;
            var p1 = p0 + line.Normal * thickness;
            var p2 = line.EndPoint;
            var p3 = p2 + line.Normal * thickness;
            pts.Add(p1);
            pts.Add(p0);
            pts.Add(p2);
            pts.Add(p3);
            AddRectangle(pts, 4);
            pts.Add(p0);
            pts.Add(p1);
            pts.Add(p3);
            pts.Add(p2);
            AddRectangle(pts, 4);
            var surfase = new SurfaceDef();
            surfase.first_face = 0;
            surfase.face_count = (int)NumPoints / 3;
            data.surfaces.Add(surfase);
        }

        /// <summary>
        /// Each pair of consecutive vertices becomes a two-sided wall. A closed polyline with 4
        /// vertices gives 4 walls, each of 4 triangles, for 16 triangles in all.
        /// </summary>
        public Component_Mesh(Polyline polyline)
        {
            List<Point3d> pts = new List<Point3d>();

            var thickness = polyline.Thickness > 0 ? polyline.Thickness : 0.1;

            for (int i = 0; i < polyline.NumberOfVertices - 1; i++)
            {
                var p0 = polyline.GetPoint3dAt(i);
                var p1 = p0 + polyline.Normal * thickness;
                var p2 = polyline.GetPoint3dAt(i + 1);
                var p3 = p2 + polyline.Normal * thickness;
                pts.Add(p1);
                pts.Add(p0);
                pts.Add(p2);
                pts.Add(p3);
                AddRectangle(pts, 4);
                pts.Add(p0);
                pts.Add(p1);
                pts.Add(p3);
                pts.Add(p2);
                AddRectangle(pts, 4);
            }
            // The closing wall joins the last vertex back to vertex 0.
            if (polyline.Closed)
            {
                var p0 = polyline.GetPoint3dAt(polyline.NumberOfVertices - 1);
                var p1 = p0 + polyline.Normal * thickness;
                var p2 = polyline.GetPoint3dAt(0);
                var p3 = p2 + polyline.Normal * thickness;
                pts.Add(p1);
                pts.Add(p0);
                pts.Add(p2);
                pts.Add(p3);
                AddRectangle(pts, 4);
                pts.Add(p0);
                pts.Add(p1);
                pts.Add(p3);
                pts.Add(p2);
                AddRectangle(pts, 4);
            }
            var surfase = new SurfaceDef();
            surfase.first_face = 0;
            surfase.face_count = (int)NumPoints / 3;
            data.surfaces.Add(surfase);
        }

        /// <summary>
        /// Opens each vertex through the current scene transaction and raises every segment by a
        /// fixed 0.1 along world Z; the entity's own thickness is not used.
        /// </summary>
        public Component_Mesh(Polyline3d line3d)
        {
            m_mats = new List<Guid>();
            m_surfase_transform = new Stack<Matrix3d>();

            m_bodies = new Dictionary<Autodesk.Aec.Modeler.Body, ObjectId>();
            var thickness = 0.1;
            try
            {
                List<Point3d> pts = new List<Point3d>();
                var list = line3d.Cast<ObjectId>().ToArray();
                if (list.Length > 1)
                {
                    for (int i = 0; i < list.Length - 1; i++)
                    {
                        var v0 = vimexpProject.m_current_scene.current_transaction.GetObject(list[i],OpenMode.ForRead) as PolylineVertex3d;
                        var v1 = vimexpProject.m_current_scene.current_transaction.GetObject(list[i+1], OpenMode.ForRead) as PolylineVertex3d;
                        // If either object is not a PolylineVertex3d, that segment is skipped, but
                        // the loop continues with the next pair.
                        if (v0 != null && v1 != null)
                        {
                            Vector3d vec0 = new Vector3d(v0.Position.X, v0.Position.Y, v0.Position.Z);
                            Vector3d vec1 = new Vector3d(v1.Position.X, v1.Position.Y, v1.Position.Z);
                            var normal = vec0.CrossProduct(vec1);
                            normal = normal.GetNormal();
                            var p0 = v0.Position;
                            var p1 = p0 + new Vector3d(0, 0, thickness);
                            var p2 = v1.Position;
                            var p3 = p2 + new Vector3d(0, 0, thickness);
                            pts.Add(p1);
                            pts.Add(p0);
                            pts.Add(p2);
                            pts.Add(p3);
                            AddRectangle(pts, 4);
                            pts.Add(p0);
                            pts.Add(p1);
                            pts.Add(p3);
                            pts.Add(p2);
                            AddRectangle(pts, 4);
                        }
                    }
                }
            }
            catch (System.Exception)
            {

            }
            // Any exception while reading is swallowed, so the surface covers only the triangles
            // added before the failure, possibly none.
            var surfase = new SurfaceDef();
            surfase.first_face = 0;
            surfase.face_count = (int)NumPoints / 3;
            data.surfaces.Add(surfase);
        }

        /// <summary>
        /// Triangulates the body in place and keeps only faces with three edges. Each edge's start
        /// vertex is added with the (x, z, -y) axis swap. The new triangles are recorded as one
        /// surface, and no UVs are added here.
        /// </summary>
        public void AddBody(Body body, Guid maiId)
        {
            body.TriangulateAllFaces();
            var linker = new MaterialLinker();
            var new_surface = new SurfaceDef();
            new_surface.first_face = (int)NumPoints/3;
            foreach (var face in body.Faces)
            {
                if (face.Edges == null || face.Edges.Count != 3) continue;
                
                AddPoint(face.Edges[0].Vertex.Point.X, face.Edges[0].Vertex.Point.Z, -face.Edges[0].Vertex.Point.Y);

                AddPoint(face.Edges[1].Vertex.Point.X, face.Edges[1].Vertex.Point.Z, -face.Edges[1].Vertex.Point.Y);

                AddPoint(face.Edges[2].Vertex.Point.X, face.Edges[2].Vertex.Point.Z, -face.Edges[2].Vertex.Point.Y);
                
                // Indexes.Count grows by one with each Add, so these three values are consecutive
                // and start at the list's current length.
                Indexes.Add((uint)Indexes.Count);
                Indexes.Add((uint)Indexes.Count);
                Indexes.Add((uint)Indexes.Count);
            }
            new_surface.face_count =(int)NumPoints / 3 - new_surface.first_face;
            data.surfaces.Add(new_surface);
        }

        /// <summary>
        /// Emits triangle (0, 1, 2) and, for a quad, also (2, 3, 0), each point as (x, z, -y); for
        /// example, (1, 2, 3) becomes (1, 3, -2). Clearing the list lets callers refill it from
        /// index 0.
        /// </summary>
        private void AddRectangle(List<Point3d> points,int vertexCount)
        {
            AddPoint(points[0].X, points[0].Z, -points[0].Y);
            AddPoint(points[1].X, points[1].Z, -points[1].Y);
            AddPoint(points[2].X, points[2].Z, -points[2].Y);
            if (vertexCount == 4)
            {
                AddPoint(points[2].X, points[2].Z, -points[2].Y);
                AddPoint(points[3].X, points[3].Z, -points[3].Y);
                AddPoint(points[0].X, points[0].Z, -points[0].Y);
            }
            points.Clear();
        }

        private void CalculateUV(SurfaceDef surface, Entity ent, Mapper mapper)
        {
            // The entity's own material mapper, or identity if it has none, is applied to both the
            // normal and the points before projection.
            var solidMapper = ent.MaterialMapper == null ? Matrix3d.Identity : ent.MaterialMapper.Transform;

            if (mapper == null)
            {
                // Writes six zeros per triangle (u and v for each of three corners), keeping UV0
                // in step with the vertex order.
                for (int j = surface.first_face; j < surface.first_face + surface.face_count; j++)
                {
                    UV0.Add(0);
                    UV0.Add(0);
                    UV0.Add(0);
                    UV0.Add(0);
                    UV0.Add(0);
                    UV0.Add(0);
                }
            }
            else
            {
                double xSize = mapper.Transform.CoordinateSystem3d.Xaxis.Length;
                double ySize = mapper.Transform.CoordinateSystem3d.Yaxis.Length;
                double zSize = mapper.Transform.CoordinateSystem3d.Zaxis.Length;
                /* In texture mapping systems where textures have origin in the lower-left
                corner and range between 0 and 1, inverted scaling in the mapping transform is
                used to ensure that a texture will occupy the entire assigned region of
                a 3D object. When you map textures from images onto a region, inverted
                scaling in the MappingTransform will resize the image to fit inside a
                1 x 1 texture space and keep it facing the right way up. */
                double[] arr = { 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0 };

                // Scales by the inverse of each axis length; a mapper X axis of length 2 gives
                // arr[0] = 0.5. Lengths at or below 1e-5 keep the scale at 1, avoiding division by
                // a near-zero value.
                if (xSize > 1e-5)
                    arr[0] /= xSize;

                if (ySize > 1e-5)
                    arr[5] /= ySize;

                if (zSize > 1e-5)
                    arr[10] /= zSize;

                Matrix3d invMat = new Matrix3d(arr);
                // Combines that inverse scale with the mapper's transform; it is applied after
                // projection to place the 2D point in texture space.
                Matrix3d tr_tex = invMat * mapper.Transform;
                Vector3d v_a, v_b, v_c;
                vim.Vector3d v = default(vim.Vector3d);
                
                // Reads the triangle back in the mesh's Y-up space and converts it to Z-up (x, -z,
                // y) to undo AddPoint's mapping before projecting.
                for (int i = surface.first_face; i < surface.first_face + surface.face_count; i++)
                {
                    GetPoint(i * 3, ref v);
                    v_a = new Vector3d(v.x, -v.z, v.y);
                    GetPoint(i * 3 + 1, ref v);
                    v_b =new Vector3d( v.x, -v.z, v.y);
                    GetPoint(i * 3 + 2, ref v);
                    v_c = new Vector3d(v.x, -v.z, v.y);

                    
                    // This unnormalised normal only selects the projection plane by its largest
                    // component, so its length does not matter.
                    Vector3d normol=(v_b-v_a).CrossProduct(v_b-v_c);
                    normol = normol.TransformBy(solidMapper);

                    ProjectionType pt = GetProjectionType(normol);

                    CalcTexCoords(ref v_a, pt, solidMapper,tr_tex);
                    CalcTexCoords(ref v_b, pt, solidMapper, tr_tex);
                    CalcTexCoords(ref v_c, pt, solidMapper, tr_tex);

                    // Only X and Y of the projected, transformed point become u and v.
                    UV0.Add((float)v_a.X);
                    UV0.Add((float)v_a.Y);

                    UV0.Add((float)v_b.X);
                    UV0.Add((float)v_b.Y);

                    UV0.Add((float)v_c.X);
                    UV0.Add((float)v_c.Y);
                }
            }
        }

        /// <summary>
        /// Moves the point into the entity mapper's space, drops the axis that the face mostly
        /// points along, flips signs according to the side it faces, then applies tr_tex.
        /// </summary>
        void CalcTexCoords(ref Vector3d A, ProjectionType pt, Matrix3d solidMapper, Matrix3d tr_tex)
        {
            A = new Point3d(A.X, A.Y, A.Z).TransformBy(solidMapper).GetAsVector();
            // PlaneYX turns (2, 5, 7) into (2, -5, 0); the default case handles Plane_YX.
            switch (pt)
            {
                case ProjectionType.PlaneZX:
                    A = new Vector3d(-A.X, -A.Z, 0);
                    break;
                case ProjectionType.Plane_ZX:
                    A = new Vector3d(A.X, -A.Z, 0);
                    break;
                case ProjectionType.PlaneZY:
                    A = new Vector3d(A.Y, -A.Z, 0);
                    break;
                case ProjectionType.Plane_ZY:
                    A = new Vector3d(-A.Y, -A.Z, 0);
                    break;
                case ProjectionType.PlaneYX:
                    A = new Vector3d(A.X, -A.Y, 0);
                    break;
                default:
                    A = new Vector3d(-A.X, -A.Y, 0);
                    break;
            }
            A = new Point3d(A.X, A.Y, A.Z).TransformBy(tr_tex).GetAsVector();
        }

        /// <summary>
        /// Picks the axis with the largest absolute component, with ties going to Y and then X. For
        /// example, (0.5, 0.5, 0.2) returns PlaneZX, and a zero vector falls into the Y branch and
        /// returns Plane_ZX.
        /// </summary>
        ProjectionType GetProjectionType(Vector3d v)
        {
            // Using the vector r a_{x}  b_{y}  c_{z} to 
            // determine plane of Projection
            if (System.Math.Abs(v.Y) >= System.Math.Abs(v.X)
            && System.Math.Abs(v.Y) >= System.Math.Abs(v.Z))
            {
                if (v.Y > 0)
                    return ProjectionType.PlaneZX;
                else
                    return ProjectionType.Plane_ZX;
            }

            if (System.Math.Abs(v.X) >= System.Math.Abs(v.Y)
            && System.Math.Abs(v.X) >= System.Math.Abs(v.Z))
            {
                if (v.X > 0)
                    return ProjectionType.PlaneZY;
                else
                    return ProjectionType.Plane_ZY;
            }

            // Reached only when |Z| exceeds both |X| and |Y|.
            if (v.Z > 0)
                return ProjectionType.PlaneYX;
            else
                return ProjectionType.Plane_YX;
        }

        public override void PositionOptimizer()
        {
            optimizePositions();
        }
    }
}
