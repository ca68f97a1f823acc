/*
 * Builds export triangle meshes from three kinds of Tekla model objects. A solid's faces are
 * triangulated, a beam becomes two flat strips, and each rebar segment becomes an open four-sided
 * prism. Every constructor appends vertices through MutablePositions, mapping Tekla (X, Y, Z) to
 * (X, Z, -Y), and appends triangle indices to Indexes. All triangles then form one surface
 * starting at face 0. isValid is set only when at least one triangle exists, and GetThickness
 * supplies the strip width for beams.
 */
using System;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;
using List_T = System.Collections.Generic.List<int>;
using TS = Tekla.Structures;
using TSM = Tekla.Structures.Model;
using TSD = Tekla.Structures.Datatype;
using vimexp;
using vim.Vimexp2;


namespace Evvirel
{
    class MeshComponent : vMesh
    {
        /// <summary>
        /// Stays false when no triangle was built, for example a solid with no triangulable faces
        /// or a beam whose start and end points are equal.
        /// </summary>
        public bool isValid = false;

        /// <summary>
        /// Returns the same 20 mm length in the current Tekla distance unit: 0.02 for meters, 2.0
        /// for centimeters and 0.787402 for inches. Any other unit gets 0.0656168, which is 20 mm
        /// in feet.
        /// </summary>
        double GetThickness()
        {
            double thickness = 20.0;
            switch (TSD.Distance.CurrentUnitType)
            {
                case TSD.Distance.UnitType.Millimeter: thickness = 20.0; break;
                case TSD.Distance.UnitType.Inch: thickness = 0.787402; break;
                case TSD.Distance.UnitType.Meter: thickness = 0.02; break;
                case TSD.Distance.UnitType.Centimeter: thickness = 2.0; break;
                default: thickness = 0.0656168; break;
            }
            

            return thickness;
        }

        /// <summary>
        /// Walks every face of the solid and collects each face's loops as vertex lists.
        /// Utils.Triangulate turns those loops into one contour plus a flat list of triangle
        /// indices. Null faces, loops and vertices are skipped, and a face whose triangulation is
        /// null adds nothing.
        /// </summary>
        public MeshComponent(TSM.Solid solid, int original_id)
        {
            var tsp = MutablePositions();
            var faceEnumerator = solid.GetFaceEnumerator();
            while (faceEnumerator.MoveNext())
            {
                if (faceEnumerator.Current != null)
                {
                    var loopEnumerator = faceEnumerator.Current.GetLoopEnumerator();

                    var loops = new List<List<Tekla.Structures.Geometry3d.Vector>>();

                    while (loopEnumerator.MoveNext())
                    {
                        var loop = loopEnumerator.Current;
                        if (loop != null)
                        {

                            var vertexEnumerator = loop.GetVertexEnumerator();

                            var points = new List<Tekla.Structures.Geometry3d.Vector>();
                            while (vertexEnumerator.MoveNext())
                            {
                                var tekla_point = vertexEnumerator.Current;
                                if (tekla_point != null)
                                {
                                    points.Add(new Tekla.Structures.Geometry3d.Vector(tekla_point));
                                }
                            }
                            
                            loops.Add(points);
                        }
                    }

                    var contour = new List<Tekla.Structures.Geometry3d.Vector>();
                    // Triangulate fills contour by reference, and the returned indices point into
                    // contour rather than into the mesh's position list.
                    var triangles = Utils.Triangulate(loops, ref contour);
                    if (triangles != null)
                    {
                        // Offset for this face's indices: if earlier faces added 12 vertices,
                        // contour index 0 becomes mesh index 12.
                        uint starting_face = (uint)Positions.Count;
                        Vector3d vector3d = new Vector3d();

                        foreach (Tekla.Structures.Geometry3d.Vector p in contour)
                        {
                            // Output Y is Tekla Z and output Z is negated Tekla Y, so (1, 2, 3)
                            // becomes (1, 3, -2).
                            vector3d.set(p.X, p.Z, -p.Y);
                            tsp.Add(vector3d);
                        }

                        foreach (int index in triangles)
                        {
                            Indexes.Add((uint)index + starting_face);
                        }
                    }
                }
            }


            // One surface covers every triangle from face 0, and Indexes.Count / 3 is the triangle
            // count, so 36 indices give 12 faces.
            SurfaceDef surface = new SurfaceDef();
            surface.first_face = 0;
            surface.face_count = Indexes.Count / 3;

            if (surface.face_count > 0)
            {
                data.surfaces.Add(surface);
                isValid = true;
            }

            // Runs even when the mesh is empty and isValid is false.
            CalculateGuid(0);
        }

        /// <summary>
        /// Represents a beam as two flat strips of width GetThickness(). The strips share the beam
        /// axis as a common edge and extend in perpendicular directions. A beam whose start and end
        /// points are equal gets no geometry, stays invalid and never reaches CalculateGuid.
        /// </summary>
        public MeshComponent(TSM.Beam beam)
        {
            double thickness = GetThickness();

            if (beam.StartPoint != beam.EndPoint)
            {
                var tsp1 = MutablePositions();

                // The first strip lies horizontally, perpendicular to the beam and the global Z
                // axis; a vertical beam uses the global Y axis instead.
                var v = new Vector(beam.StartPoint - beam.EndPoint).Cross(new Vector(0, 0, 1));
                // Zero length means the beam is parallel to global Z. For start (0,0,0) and end
                // (0,0,3000), (0,0,-3000)×(0,0,1) is zero, and the Y fallback gives (3000,0,0),
                // normalized to (1,0,0).
                if (v.GetLength() == 0.0)
                    v = new Vector(beam.StartPoint - beam.EndPoint).Cross(new Vector(0, 1, 0));
                v.Normalize();
                Point point1 = beam.StartPoint;
                Point offset_point1 = point1 + v * thickness;

                Point point2 = beam.EndPoint;
                Point offset_point2 = point2 + v * thickness;

                // Vertices 0 to 3 are start, offset start, end and offset end.
                tsp1.Add(new Vector3d(point1.X, point1.Z, -point1.Y));
                tsp1.Add(new Vector3d(offset_point1.X, offset_point1.Z, -offset_point1.Y));
                tsp1.Add(new Vector3d(point2.X, point2.Z, -point2.Y));
                tsp1.Add(new Vector3d(offset_point2.X, offset_point2.Z, -offset_point2.Y));

                // Two triangles cover the strip's quad. The next six indices repeat them with
                // reversed winding, so the strip has faces on both sides.
                Indexes.Add(0);
                Indexes.Add(1);
                Indexes.Add(2);
                Indexes.Add(2);
                Indexes.Add(1);
                Indexes.Add(3);

                Indexes.Add(1);
                Indexes.Add(0);
                Indexes.Add(2);
                Indexes.Add(3);
                Indexes.Add(1);
                Indexes.Add(2);

                // This direction is perpendicular to both the beam and the first strip. For a beam
                // from (0,0,0) to (1000,0,0), the first direction is (0,1,0) and this one is
                // (0,0,-1).
                v = new Vector(beam.StartPoint - beam.EndPoint).Cross(v);
                v.Normalize();
                point1 = beam.StartPoint;
                offset_point1 = point1 + v * thickness;

                point2 = beam.EndPoint;
                offset_point2 = point2 + v * thickness;

                tsp1.Add(new Vector3d(point1.X, point1.Z, -point1.Y));
                tsp1.Add(new Vector3d(offset_point1.X, offset_point1.Z, -offset_point1.Y));
                tsp1.Add(new Vector3d(point2.X, point2.Z, -point2.Y));
                tsp1.Add(new Vector3d(offset_point2.X, offset_point2.Z, -offset_point2.Y));

                // Same two-sided quad pattern, shifted by 4 to use vertices 4 to 7.
                Indexes.Add(4);
                Indexes.Add(5);
                Indexes.Add(6);
                Indexes.Add(6);
                Indexes.Add(5);
                Indexes.Add(7);

                Indexes.Add(5);
                Indexes.Add(4);
                Indexes.Add(6);
                Indexes.Add(7);
                Indexes.Add(5);
                Indexes.Add(6);

                SurfaceDef surface = new SurfaceDef();
                surface.first_face = 0;
                // Each strip contributes 12 indices, so two strips give 24 indices and 8 faces.
                surface.face_count = Indexes.Count / 3;

                if (surface.face_count > 0)
                {
                    data.surfaces.Add(surface);
                    isValid = true;
                }

                CalculateGuid(0);
            }
        }

        /// <summary>
        /// Turns every rebar geometry into one open four-sided prism per pair of consecutive shape
        /// points, with no end caps. Any exception is logged and swallowed, so a throw before the
        /// surface is added leaves isValid false.
        /// </summary>
        public MeshComponent(TSM.Reinforcement reinforcement)
        {
            try
            {
                SceneDesc.GetScale();
                var geometry_array = reinforcement.GetRebarGeometries(false);
                var tsp1 = MutablePositions();

                foreach (TSM.RebarGeometry geometry in geometry_array)
                {
                    // Base index for this geometry; the eight vertices of segment i start at
                    // StartIndex + i * 8.
                    uint StartIndex = (uint)tsp1.Count;
                    // Half the bar diameter, so a diameter of 16 gives corner offsets of ±8.
                    double width = geometry.Diameter / 2;
                    if (geometry.Shape.Points.Count > 1)
                        for (int i = 0; i < geometry.Shape.Points.Count - 1; i++)
                        {
                            var tekla_point1 = geometry.Shape.Points[i] as Point;
                            var tekla_point2 = geometry.Shape.Points[i + 1] as Point;

                            if (tekla_point1 != null && tekla_point2 != null)
                            {
                                Vector main_v = new Vector(tekla_point1 - tekla_point2).GetNormal();
                                // Picks the side direction. Segments whose unit direction is more
                                // than 0.9 along Z use global Y. Other segments use the horizontal
                                // perpendicular (dy, -dx, 0) of the segment direction.
                                if (Math.Abs(new Vector(tekla_point1 - tekla_point2).GetNormal().Dot(new Vector(0.0, 0.0, 1.0))) > 0.9)
                                    main_v = new Vector(0.0, 1.0, 0.0);
                                else
                                    main_v = new Vector(tekla_point1.Y - tekla_point2.Y, tekla_point2.X - tekla_point1.X, 0.0);
                                main_v.Normalize();

                                // Third axis, perpendicular to both the segment and main_v, which
                                // completes the cross-section frame.
                                var v = new Vector(tekla_point1 - tekla_point2).Cross(main_v).GetNormal();

                                Point offset1 = main_v * width + v * width;
                                Point offset2 = main_v * width - v * width;
                                Point offset3 = main_v * -width - v * width;
                                Point offset4 = main_v * -width + v * width;

                                // The end cross-section keeps ±width along main_v but reaches
                                // ±Diameter along v. For diameter 16 the end is 16 by 32, while
                                // the start is 16 by 16.
                                Point offset5 = main_v * width + v * geometry.Diameter;
                                Point offset6 = main_v * width - v * geometry.Diameter;
                                Point offset7 = main_v * -width - v * geometry.Diameter;
                                Point offset8 = main_v * -width + v * geometry.Diameter;

                                // Slots 0 to 3 are the start corners and 4 to 7 the matching end
                                // corners, each offset and then mapped to (X, Z, -Y).
                                tsp1.Add(new Vector3d(tekla_point1.X + offset1.X, tekla_point1.Z + offset1.Z, -tekla_point1.Y - offset1.Y));
                                tsp1.Add(new Vector3d(tekla_point1.X + offset2.X, tekla_point1.Z + offset2.Z, -tekla_point1.Y - offset2.Y));
                                tsp1.Add(new Vector3d(tekla_point1.X + offset3.X, tekla_point1.Z + offset3.Z, -tekla_point1.Y - offset3.Y));
                                tsp1.Add(new Vector3d(tekla_point1.X + offset4.X, tekla_point1.Z + offset4.Z, -tekla_point1.Y - offset4.Y));
                                tsp1.Add(new Vector3d(tekla_point2.X + offset5.X, tekla_point2.Z + offset5.Z, -tekla_point2.Y - offset5.Y));
                                tsp1.Add(new Vector3d(tekla_point2.X + offset6.X, tekla_point2.Z + offset6.Z, -tekla_point2.Y - offset6.Y));
                                tsp1.Add(new Vector3d(tekla_point2.X + offset7.X, tekla_point2.Z + offset7.Z, -tekla_point2.Y - offset7.Y));
                                tsp1.Add(new Vector3d(tekla_point2.X + offset8.X, tekla_point2.Z + offset8.Z, -tekla_point2.Y - offset8.Y));

                                // Eight triangles form four side quads: (0,1,5,4) on the +main_v
                                // side, (1,2,6,5) on the -v side, (2,3,7,6) on the -main_v side
                                // and (3,0,4,7) on the +v side.
                                Indexes.Add(StartIndex + (uint)(i * 8) + 4);
                                Indexes.Add(StartIndex + (uint)(i * 8));
                                Indexes.Add(StartIndex + (uint)(i * 8) + 1);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 4);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 1);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 5);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 5);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 1);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 6);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 6);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 1);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 2);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 6);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 2);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 3);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 3);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 7);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 6);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 7);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 3);
                                Indexes.Add(StartIndex + (uint)(i * 8));
                                Indexes.Add(StartIndex + (uint)(i * 8));
                                Indexes.Add(StartIndex + (uint)(i * 8) + 4);
                                Indexes.Add(StartIndex + (uint)(i * 8) + 7);
                            }
                        }
                }


                SurfaceDef surface = new SurfaceDef();
                surface.first_face = 0;
                surface.face_count = Indexes.Count / 3;

                if (surface.face_count > 0)
                {
                    data.surfaces.Add(surface);
                    isValid = true;
                }

                CalculateGuid(0);
            }
            catch (Exception e)
            {
                // The full exception text is logged and nothing is rethrown.
                amazon.lib.Log.Write("On Meshing Reinforcement exception: {0}", e.ToString());
            }
        }
    }
}
