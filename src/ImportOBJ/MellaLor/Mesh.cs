/*
 * Builds triangle meshes from OBJ lines. Vertex, normal and texture coordinate lines fill static
 * caches shared by every Mesh until one is built with clearedPosition true, so face indices refer
 * to all vertices read so far. Face lines turn 1-based indices into unshared vertices, one per
 * triangle corner, each with the next sequential index. AddIndexes_t triangulates polygons through
 * Poly2Tri, while AddIndexes handles triangles and quads. AddSurface splits faces into surfaces,
 * and Check must run last to close the final surface and compute the guid.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using vim.Vimexp2;
using vimexp;

namespace MellaLor
{
    // Mesh
    public class Mesh : vMesh
    {
        /// <summary>
        /// Scratch values reused by every parse method; index holds the latest parsed index.
        /// </summary>
        double _x;
        double _y;
        double _z;
        int index;
        public bool isCorrect { get; private set; }
        /// <summary>
        /// Static lists outlive a Mesh, which matches OBJ files, where indices count over the whole
        /// file rather than per object.
        /// </summary>
        static List<Vector3d> cache_Positions = new List<Vector3d>();
        static List<Vector3d> cache_Normals = new List<Vector3d>();
        static List<Vector2> cache_UVS = new List<Vector2>();

        /// <summary>
        /// Passing true replaces all three caches with empty lists; false keeps the vertices
        /// already read.
        /// </summary>
        public Mesh(bool clearedPosition)
            : base()
        {
            if (clearedPosition)
            {
                cache_Positions = new List<Vector3d>();
                cache_Normals = new List<Vector3d>();
                cache_UVS = new List<Vector2>();
            }
        }

        /// <summary>
        /// words[0] is the keyword and words[1..3] are x, y and z. A token that fails to parse
        /// becomes 0. A line with fewer than four words throws before the add, so no vertex is
        /// stored and the error is logged.
        /// </summary>
        public void AddPosition(string[] words)
        {
            try
            {
                double.TryParse(words[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _x);
                double.TryParse(words[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _y);
                double.TryParse(words[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _z);
                // Z-up to Y-up: (1, 2, 3) in the file is stored as (1, 3, -2).
                cache_Positions.Add(new Vector3d { x = _x, y = _z, z = -_y });
            }
            catch (System.Exception exc)
            {
                Log.Write("During AddPosition exception occurred: {0}", exc.ToString());
            }
        }
        /// <summary>
        /// Normals get the same axis swap. In this class the normal cache is only checked for being
        /// empty, which stops two-part face corners from adding UVs.
        /// </summary>
        public void AddNormal(string[] words)
        {
            try
            {
                double.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _x);
                double.TryParse(words[2], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _y);
                double.TryParse(words[3], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _z);
                cache_Normals.Add(new Vector3d { x = _x, y = _z, z = -_y }); // normals for some reason cause issues. lets discard them for now
            }
            catch (System.Exception exc)
            {
                Log.Write("During AddNormal exception occurred: {0}", exc.ToString());
            }
        }
        /// <summary>
        /// Only u and v are read, narrowed to float; a third coordinate on the line is ignored.
        /// </summary>
        public void AddTextureCoordinate(string[] words)
        {
            try
            {
                double.TryParse(words[1], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _x);
                double.TryParse(words[2], System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.InvariantCulture, out _y);
                cache_UVS.Add(new Vector2 { x = (float)_x, y = (float)_y });
            }
            catch (System.Exception exc)
            {
                Log.Write("During AddTextureCoordinate exception occurred: {0}", exc.ToString());
            }
        }

        /// <summary>
        /// Handles one face line, with or without the leading f token. Faces of more than three
        /// corners are triangulated and each resulting corner becomes a vertex; smaller faces add
        /// one vertex per corner in order. Any exception, such as an index past the caches, is
        /// logged and the rest of that line is dropped, while vertices already added stay.
        /// </summary>
        public void AddIndexes_t(string[] words, bool hasDelimiter)
        {
            try
            {
                // The corner count excludes the keyword: 'f 1 2 3 4' has four corners and is
                // triangulated, while 'f 1 2 3' is not.
                if ((words[0].ToLower() == "f" ? (words.Length - 1) : words.Length) > 3) //  f .....  or .....
                {
                    // Keyed by zero-based position index so that triangulation results map back to
                    // cache entries. A face naming the same position twice throws on Add and is
                    // abandoned.
                    Dictionary<int, vim.Vector3d> polygon = new Dictionary<int, vim.Vector3d>();
                    // The texture coordinate index each corner names (f v/t ...), by its position index.
                    Dictionary<int, int> polygonUVs = new Dictionary<int, int>();

                    foreach (string w in words)
                    {
                        if (w.ToLower() != "f")
                        {
                            // parse the indices.
                            string[] vw = w.Split('/');
                            // obj is 1 based indexing. 3 lists to seperate out positions, normals and tex stuff.

                            if (int.TryParse(vw[0], out index))
                            {
                                // Converts the 1-based OBJ index; an index of 0 or a negative one
                                // then fails the cache lookup.
                                index -= 1;
                                Vector3d vp = cache_Positions[index];
                                polygon.Add(index, new vim.Vector3d(vp.x, vp.y, vp.z));
                                if (vw.Length > 1 && int.TryParse(vw[1], out int uv))
                                    polygonUVs[index] = uv - 1;
                            }
                        }
                    }
                    // Triangulate returns position indexes, three per triangle, already mapped to
                    // the nearest original corner.
                    if (polygon.Count > 0)
                    {
                        // triangulate polygon
                        var indexes = Triangulate(polygon);
                        polygon.Clear();
                        // Fewer than three indexes means no triangle was found, and the face adds
                        // nothing.
                        if (indexes.Count > 2)
                        {
                            foreach (int idx in indexes)
                            {
                                // Every triangle corner is appended as its own vertex with Indexes
                                // counting up, so neighbouring triangles do not share vertices.
                                AddPoint(cache_Positions[idx],updateBox: true);
                                // The UV is the one the corner names; a corner that names none
                                // takes the UV at its position index.
                                if (cache_UVS.Count > 0)
                                {
                                    int uv;
                                    if (!polygonUVs.TryGetValue(idx, out uv))
                                        uv = idx;
                                    UV0.Add(cache_UVS[uv].x);
                                    UV0.Add(cache_UVS[uv].y);
                                }
                                Indexes.Add((uint)Indexes.Count);
                            }
                        }
                    }
                }
                else
                { 
                    // A leading 'f' splits into one part that fails the int parse and is skipped.
                    foreach (string w in words)
                    {
                        // parse the indices.
                        string[] vw = w.Split('/');
                        // obj is 1 based indexing. 3 lists to seperate out positions, normals and tex stuff.

                        if (vw.Length == 1) //  f v1 v2 v3 ..
                        {
                            if (int.TryParse(vw[0], out index))
                            {
                                index -= 1;
                                AddPoint(cache_Positions[index],updateBox: true);
                                Indexes.Add((uint)Indexes.Count);
                            }
                        }
                        else if (vw.Length == 2) //  f v1/t1 v2/t2 v3/t3 ..
                        {
                            // In v/t form, the UV is added only while the normal cache is empty.
                            int.TryParse(vw[0], out index);
                            index -= 1;
                            AddPoint(cache_Positions[index],updateBox: true);
                            int.TryParse(vw[1], out index);
                            index -= 1;
                            if (cache_Normals.Count <= 0)
                            {
                                UV0.Add(cache_UVS[index].x);
                                UV0.Add(cache_UVS[index].y);
                            }
                            Indexes.Add((uint)Indexes.Count);
                        }
                        else if (vw.Length == 3) //  f v1/t1/n1 v2/t2/n2 v3/t3/n3 ..
                        {
                            // The 'v//n' form leaves the middle part empty, so that corner adds no
                            // UV; the normal index is parsed but not kept.
                            if (!string.IsNullOrEmpty(vw[0]))
                            {
                                int.TryParse(vw[0], out index); // position
                                index -= 1;
                                AddPoint(cache_Positions[index], updateBox: true);
                            }
                            if (!string.IsNullOrEmpty(vw[1]))
                            {
                                int.TryParse(vw[1], out index); // texture coordinate
                                index -= 1;
                                UV0.Add(cache_UVS[index].x);
                                UV0.Add(cache_UVS[index].y);
                            }
                            if (!string.IsNullOrEmpty(vw[2])) // normals
                            {
                                int.TryParse(vw[2], out index);
                                index -= 1;
                            }
                            Indexes.Add((uint)Indexes.Count);
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                Log.Write("parse index in mesh is faild, exception {0}", exc.ToString());
            }
        }
        /// <summary>
        /// Every corner becomes a vertex in order, so triangles come through unchanged; when
        /// exactly four corners are read, two more vertices close a second triangle. The f keyword
        /// fails the int parse and is not counted.
        /// </summary>
        public void AddIndexes(string[] words, bool hasDelimiter)
        {
            try
            {
                int positionIndexCount = 0;
                foreach (string w in words)
                {
                    // parse the indices.
                    string[] vw = w.Split('/');
                    // obj is 1 based indexing. 3 lists to seperate out positions, normals and tex stuff.
                    
                    if (vw.Length == 1) //  f v1 v2 v3 ..
                    {
                        if (int.TryParse(vw[0], out index))
                        {
                            index -= 1;
                            AddPoint(cache_Positions[index],updateBox: true);
                            positionIndexCount++;
                            Indexes.Add((uint)Indexes.Count);
                        }

                    }
                    else if (vw.Length == 2) //  f v1/t1 v2/t2 v3/t3 ..
                    {
                        int.TryParse(vw[0], out index);
                        index -= 1;
                        AddPoint(cache_Positions[index], updateBox: true);
                        int.TryParse(vw[1], out index);
                        index -= 1;
                        if (cache_Normals.Count <= 0)
                        {
                            UV0.Add(cache_UVS[index].x);
                            UV0.Add(cache_UVS[index].y);
                        }
                        positionIndexCount++;
                        Indexes.Add((uint)Indexes.Count);
                    }
                    else if (vw.Length == 3) //  f v1/t1/n1 v2/t2/n2 v3/t3/n3 ..
                    {
                        if (!string.IsNullOrEmpty(vw[0]))
                        {
                            int.TryParse(vw[0], out index); // position
                            index -= 1;
                            AddPoint(cache_Positions[index],updateBox: true);
                        }
                        if (!string.IsNullOrEmpty(vw[1]))
                        {
                            int.TryParse(vw[1], out index); // texture coordinate
                            index -= 1;
                            UV0.Add(cache_UVS[index].x);
                            UV0.Add(cache_UVS[index].y);
                        }
                    if (!string.IsNullOrEmpty(vw[2])) // normals
                        {
                            int.TryParse(vw[2], out index);
                            index -= 1;
                        }
                        positionIndexCount++;
                        Indexes.Add((uint)Indexes.Count);
                    }
                }
                // For quad A B C D, the vertices A, B, C, D are followed by Positions[Count-4],
                // which is A, and then, after that add, Positions[Count-3], which is C, giving
                // triangles A B C and D A C. The UV copies use the same offsets at two floats per
                // vertex: Count-8 picks A's pair, then, after two floats are added, Count-6 picks
                // C's.
                if (positionIndexCount == 4)
                {
                    // use two last points for the second trinagle face
                    Vector3d vp = Positions[Positions.Count - 4];
                    AddPoint(vp, updateBox: true);
                    vp = Positions[Positions.Count - 3];
                    AddPoint(vp, updateBox: true);
                    Indexes.Add((uint)Indexes.Count);
                    Indexes.Add((uint)Indexes.Count);

                    if (UV0.Count > 0)
                    {
                        _x = UV0[UV0.Count - 8];
                        _y = UV0[UV0.Count - 7];
                        UV0.Add(_x);
                        UV0.Add(_y);
                        _x = UV0[UV0.Count - 6];
                        _y = UV0[UV0.Count - 5];
                        UV0.Add(_x);
                        UV0.Add(_y);
                    }
                }
            }
            catch (System.Exception exc)
            {
                Log.Write("parse index in mesh is faild, exception {0}", exc.ToString());
            }
        }

        /// <summary>
        /// The surface being filled. first_face and face_count count triangles as Positions.Count /
        /// 3, since every triangle has three vertices of its own.
        /// </summary>
        SurfaceDef current_surface;
        /// <summary>
        /// The first call only opens a surface at face 0; each later call stores the open one with
        /// its final count and opens the next. Example: with 12 vertices at the second call, the
        /// stored surface has faces 0 to 3 and the next starts at face 4.
        /// </summary>
        public void AddSurface()
        {
            if (current_surface == null)
            {
                current_surface = new SurfaceDef();
                current_surface.first_face = 0;
                current_surface.face_count = Positions.Count/3;
            }
            else
            {
                current_surface.face_count = Positions.Count / 3 - current_surface.first_face;
                data.surfaces.Add(current_surface);
                current_surface = new SurfaceDef();
                current_surface.first_face = Positions.Count / 3;
            }
        }

        /// <summary>
        /// Projects the corners onto their plane, triangulates them in 2D with Poly2Tri, and maps
        /// every triangle corner back to the key of the nearest original corner. Corners are used
        /// as the outline in the dictionary's enumeration order. If anything throws, the indexes
        /// found so far are still returned; if Poly2Tri itself fails, its triangles are read as
        /// they stand.
        /// </summary>
        private List<int> Triangulate(Dictionary<int, vim.Vector3d> outerPolygon)
        {
            List<int> result = new List<int>();

            try
            {
                // Find the vertex farthest from the line of the first edge
                int n = 0; 
                double max_area_sq = 0;
                vim.Vector3d v = outerPolygon.Values.ElementAt(1) - outerPolygon.Values.ElementAt(0);
                for(int i=2; i < outerPolygon.Count; i++)
                {
                    double area_sq = v.Cross(outerPolygon.Values.ElementAt(i) - outerPolygon.Values.ElementAt(0)).LenghtSq();
                    if(max_area_sq < area_sq)
                    {
                        max_area_sq = area_sq;
                        n = i;
                    }
                }
                vim.Vector3d AB = outerPolygon.Values.ElementAt(n) - outerPolygon.Values.ElementAt(0);
                vim.Vector3d bn = v.Cross(AB);
                bn = bn.Normalise();
                v = v.Normalise();
                vim.Vector3d bm = bn.Cross(v);
                bm = bm.Normalise();
                // Rows hold bn, the first edge direction v, and bm = bn × v, which form an
                // orthonormal frame after normalising. After the inverse rotation, x is treated as
                // the out-of-plane coordinate and (z, y) as the 2D point.
                ralveto.Matrix3x3d plane_rotate = new ralveto.Matrix3x3d(); // convert polygon points to flat 2d Z = 0 plane
                plane_rotate._11 = bn.x;
                plane_rotate._12 = bn.y;
                plane_rotate._13 = bn.z;
                plane_rotate._21 = v.x;
                plane_rotate._22 = v.y;
                plane_rotate._23 = v.z;
                plane_rotate._31 = bm.x;
                plane_rotate._32 = bm.y;
                plane_rotate._33 = bm.z;
                ralveto.Matrix3x3d inverse_rotate = plane_rotate.Inverse();
                double origX = 0;
                List<Poly2Tri.PolygonPoint> polygon = new List<Poly2Tri.PolygonPoint>();
                for (int i = 0; i < outerPolygon.Count; i++)
                {
                    vim.Vector3d p = inverse_rotate.transformVector(outerPolygon.Values.ElementAt(i));
                    origX = p.x;
                    polygon.Add(new Poly2Tri.PolygonPoint(p.z, p.y));
                }
                // Axis-aligned runs of points are removed before the polygon goes to Poly2Tri.
                polygon = RemoveConstrainedPoints(polygon);
                Poly2Tri.Polygon wirePolygon = new Poly2Tri.Polygon(polygon);
                // Generate triangles
                try
                {
                    Poly2Tri.P2T.Triangulate(wirePolygon);
                }
                catch(Exception ex)
                {
                    Log.Write("Exception occurred during Poly2Tri.P2T.Triangulate: {0}", ex.ToString());
                }
                // add points to  mesh
                foreach (Poly2Tri.DelaunayTriangle triangle in wirePolygon.Triangles)
                {
                    foreach(Poly2Tri.TriangulationPoint tp in triangle.Points)
                    {
                        int points_index = 0;
                        double nearest_distance = double.MaxValue;
                        // Each 2D point is rotated back using origX, then matched to the original
                        // corner at the smallest squared distance, so the result holds dictionary
                        // keys, which are position indexes.
                        vim.Vector3d vp = plane_rotate.transformVector(new vim.Vector3d(origX, tp.Y, tp.X));
                        foreach(KeyValuePair<int,vim.Vector3d> corner in outerPolygon)
                        {
                            double d = (corner.Value - vp).LenghtSq();
                            if (d < nearest_distance)
                            {
                                nearest_distance = d;
                                points_index = corner.Key;
                            }
                        }
                        result.Add(points_index);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred during Triangulate: {0}", ex.ToString());
            }

            // Reversing the whole list reverses the corner order of each triangle, and so its
            // winding, as well as the order of the triangles.
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Removes the middle of any three consecutive points whose X values, or whose Y values,
        /// all lie within 0.0001 of the middle one, and restarts the scan after each removal.
        /// Example: (0,0), (1,0), (2,0), (2,2) loses (1,0). Lists of three points or fewer are
        /// returned unchanged; the list is modified in place.
        /// </summary>
        List<Poly2Tri.PolygonPoint> RemoveConstrainedPoints(List<Poly2Tri.PolygonPoint> polygon)
        {
            // Ensure polygon does not contain 3 points on one line - this will crash poly2tri
            double epsilon = 0.0001;
            if (polygon.Count > 3)
            {
                for (int i = 0; i < polygon.Count - 2; i++)
                {
                    Poly2Tri.PolygonPoint A = polygon[i];
                    Poly2Tri.PolygonPoint B = polygon[i + 1];
                    Poly2Tri.PolygonPoint C = polygon[i + 2];
                    if (Math.Abs((B.X - A.X)) < epsilon && Math.Abs((B.X - C.X)) < epsilon ||
                        Math.Abs((B.Y - A.Y)) < epsilon && Math.Abs((B.Y - C.Y)) < epsilon)
                    {
                        polygon.RemoveAt(i + 1);
                        return RemoveConstrainedPoints(polygon);
                    }
                }
            }
            return polygon;
        }

        /// <summary>
        /// Call once after the last face. With no vertices it returns false and adds nothing.
        /// Otherwise it fixes the open surface's face count, or creates one surface covering every
        /// face when AddSurface was never called. It then adds that surface and runs CheckFarMesh
        /// and CalculateGuid.
        /// </summary>
        public bool Check()
        {
            isCorrect = false;
            if (Positions.Count > 0)
            {
                isCorrect = true;

                if (current_surface != null)
                {
                    current_surface.face_count = Positions.Count / 3 - current_surface.first_face;
                }
                else
                {
                    current_surface = new SurfaceDef();
                    current_surface.first_face = 0;
                    current_surface.face_count = Positions.Count / 3;
                }
                data.surfaces.Add(current_surface);
                
                CheckFarMesh(true);
                CalculateGuid(0);
            }
            return isCorrect;
        }
    }
}
