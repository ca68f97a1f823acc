/*
 * Finds the closest pair of points between two scene objects' meshes by brute force, comparing
 * every triangle of one with every triangle of the other. GetTriangles turns each mesh into
 * world-space triangles, dropping degenerate ones and tagging small and collinear ones so the pair
 * test can treat them as points or segments. MesureDistance is a lazy sequence that runs the pairs
 * and yields partial results with progress, so a caller can spread the work over frames. A first
 * pass filters pairs by facing, and a second, unfiltered pass runs only if the first found
 * nothing. All helpers share one Output by reference and replace it only with a strictly closer
 * pair.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TrianlgesHelper
{
    /// <summary>
    /// Number of pair tests between yields of MesureDistance; VR mode uses the smaller count so
    /// that each step does less work.
    /// </summary>
    private const int StandaradFrameCount = 1000000;
    private const int VrFrameCount = 5000;
    /// <summary>
    /// A world-space triangle with its unit normal and flags. For a collinear triangle the two edge
    /// indices name the endpoints of its longest edge.
    /// </summary>
    private struct Triangle
    {
        public Vector3[] verts;

        public Vector3 normal;
        public bool isSmall;

        public byte isLine;
        public byte edgeIndex0;
        public byte edgeIndex1;
    }

    /// <summary>
    /// Counts pairs rejected by the facing filter. It is static, so it is shared by all callers,
    /// and it is reset at the start of each MesureDistance.
    /// </summary>
    public static long discarded = 0;

    /// <summary>
    /// Builds world-space triangles for obj and drops degenerate and near-duplicate small ones.
    /// The array is sized for every triangle, but only the first trianglesCount entries are filled.
    /// Returns null with a count of 0 when the mesh can't be read.
    /// </summary>
    private static Triangle[] GetTriangles(SceneBuilder.Obj obj, out int trianglesCount)
    {
        int s = 0;
        // ns records whether sp has been set; sp holds the first vertex of the most recent small
        // triangle that was kept.
        bool ns = false;
        Vector3 sp = new Vector3();

        trianglesCount = 0;
        if (!SceneBuilder.Instance.Obj_GetMeshTriangles(obj, out Vector3[] verticesArray, out int[] indicesArray))
        {
            trianglesCount = 0;
            return null;
        }

        Matrix4x4 matrix = SceneBuilder.Instance.Obj_GetInstanceMatrix(obj);

        Triangle[] trlist = new Triangle[indicesArray.Length / 3];
        Triangle trItem = new Triangle();
        int lineCount = 0;
        for (int i = 0; i < indicesArray.Length; i += 3)
        {
            // A fresh vertex array is needed for each triangle because trItem is a struct copied
            // into the list, and reusing one array would make all entries share the same vertices.
            trItem.verts = new Vector3[3];
            trItem.verts[0] = matrix.MultiplyPoint(verticesArray[indicesArray[i]]);
            trItem.verts[1] = matrix.MultiplyPoint(verticesArray[indicesArray[i + 1]]);
            trItem.verts[2] = matrix.MultiplyPoint(verticesArray[indicesArray[i + 2]]);


            Vector3 e1 = trItem.verts[1] - trItem.verts[0];
            Vector3 e2 = trItem.verts[2] - trItem.verts[1];
            Vector3 e3 = trItem.verts[0] - trItem.verts[2];
            
            // Normalizing the cross product of a zero-area triangle gives a zero vector, so its
            // sqrMagnitude is 0 instead of about 1 and the check below rejects it.
            trItem.normal = Vector3.Cross(e1, e2).normalized;
            if (trItem.normal.sqrMagnitude < 0.9f)
            {
                continue;//very small normals equals incorrect normals, so just discard this triangle
            }
            float dist1 = e1.sqrMagnitude;
            float dist2 = e2.sqrMagnitude;
            float dist3 = e3.sqrMagnitude;
            // perim is the sum of squared edge lengths, not of lengths. For example, a right
            // triangle with legs 0.3 gives 0.09+0.09+0.18=0.36, which is below 0.45, so it counts
            // as small.
            float perim = dist1 + dist2 + dist3;
            trItem.isSmall = perim < 0.45f; //sqrt(0.45f) = 0.67f
            trItem.isLine = 0;
            if (!trItem.isSmall)
            {
                // Unit edge directions whose cross product is near zero mean the triangle is
                // almost flat along a line. Such a triangle still passed the normal check above,
                // because that check used the unnormalized edges.
                if (Mathf.Abs(Vector3.Cross(e1.normalized, e2.normalized).sqrMagnitude) < 0.0001f)
                {
                    lineCount++;
                    trItem.isLine = 1;
                    float max = Mathf.Max(dist1, dist2, dist3);
                    // Finds the longest edge; on a tie the first match in the order e1, e2, e3
                    // wins.
                    if (max == dist1)
                    {
                        trItem.edgeIndex0 = 1; trItem.edgeIndex1 = 0;
                    }
                    else if (max == dist2)
                    {
                        trItem.edgeIndex0 = 2; trItem.edgeIndex1 = 1;
                    }
                    else
                    {
                        trItem.edgeIndex0 = 0; trItem.edgeIndex1 = 2;
                    }
                }
            } 
            bool isTrClosestBased = true;
            // A small triangle is compared only with the last kept small triangle. If its first
            // vertex lies within sqrt(0.03), about 0.17, of that vertex, it is dropped. A near
            // point further back in the order is not caught.
            if (trItem.isSmall)
            {
                s++;
                if (!ns)
                {
                    sp = trItem.verts[0];
                    ns = true;
                }
                else
                {
                    if ((sp - trItem.verts[0]).sqrMagnitude < 0.03f)
                    {
                        //duplicates
                        isTrClosestBased = false;
                    }
                    else
                    {
                        sp = trItem.verts[0];
                    }
                }
            }
            if (!isTrClosestBased)
            {
                continue;
            }
            trlist[trianglesCount++] = trItem;
        }
        return trlist;
    }

    public struct Output
    {
        public float minSqr;
        public Vector3 minPoint1;
        public Vector3 minPoint2;
        public float progress;
    }

    public static IEnumerable<Output> MesureDistance(SceneBuilder.Obj obj1, SceneBuilder.Obj obj2)
    {
        int trianglesPerFrame = VRManager.VRForced ? VrFrameCount : StandaradFrameCount;
        int curFrameTriangles = 0;

        // A mesh that can't be read gives null and a count of 0, so the loops never index into the
        // array.
        int trianglesCount1; Triangle[] triangles1 = GetTriangles(obj1, out trianglesCount1);

        int trianglesCount2; Triangle[] triangles2 = GetTriangles(obj2, out trianglesCount2);

        Output output = new Output { minSqr = float.MaxValue };
        // Multiplied as long because two counts of 50,000 each already exceed the int range.
        long multiCounts = trianglesCount1 * (long)trianglesCount2;
        long progressCounter = 0;
        discarded = 0;
        bool gotResult = false;
        for (int i = 0; i < trianglesCount1; i++)
        {
            for (int j = 0; j < trianglesCount2; j++)
            {
                // |= keeps gotResult true once any pair has improved output.
                gotResult |= GetTrianglesDistance(ref output, triangles1[i], triangles2[j]);
                progressCounter++;
                // After more than trianglesPerFrame tests, a copy of the running best is yielded.
                // This counter carries over between the two passes.
                if(++curFrameTriangles > trianglesPerFrame)
                {
                    curFrameTriangles = 0;
                    // The fraction of pairs done in the current pass; for example, 250,000 of
                    // 1,000,000 gives 0.25. The two divisions by 100 cancel out.
                    output.progress = (progressCounter / 100.0f) / (multiCounts / 100.0f);
                    yield return output;
                }
            }
        }
        progressCounter = 0;
        // The second pass repeats every pair without the facing filter. It runs only when the
        // first pass never improved output, for example when every pair was discarded by normals.
        if (!gotResult)
        {
            for (int i = 0; i < trianglesCount1; i++)
            {
                for (int j = 0; j < trianglesCount2; j++)
                {
                    gotResult |= GetTrianglesDistance(ref output, triangles1[i], triangles2[j], false);
                    progressCounter++;
                    if (++curFrameTriangles > trianglesPerFrame)
                    {
                        curFrameTriangles = 0;
                        output.progress = (progressCounter / 100.0f) / (multiCounts / 100.0f);
                        yield return output;
                    }
                }
            }
        }
        // The last item has progress 1 and holds the final pair. With no triangles on either side
        // it still carries minSqr float.MaxValue and zero points.
        output.progress = 1;
        yield return output;
        yield break;
    }

    /// <summary>
    /// Picks a test by triangle kind. A small triangle acts as its first vertex, a collinear one as
    /// its longest edge, and two full triangles are compared by vertex projections and all nine
    /// edge pairs. Returns true when output was replaced.
    /// </summary>
    private static bool GetTrianglesDistance(ref Output output, Triangle a, Triangle b, bool discardByNormals = true)
    {
        bool ats = a.isSmall;
        bool bts = b.isSmall;
        bool ail = (a.isLine == 1);
        bool bil = (b.isLine == 1);
        if (discardByNormals)
        {
            //exclude equal normals (equaling ZERO because of rounding in calculations) and equaling a point on opposite sides
            if (!(Vector3.Dot(a.normal, b.normal) <= 0 && Vector3.Dot(a.verts[0] - b.verts[0], b.normal) >= 0))
            {
                discarded++;
                return false;
            }
        }
        if (ats || bts)
        {
            if (ats & bts)
            {
                return ReplaceOutputIfCloser(ref output, a.verts[0], b.verts[0]);
            }
            // With one small triangle, its first vertex is tested against the full triangle.
            if (ats)
            {
                return nearestPointInTriangle(ref output, a.verts[0], ref b);
            }
            else
            {
                return nearestPointInTriangle(ref output, b.verts[0], ref a);
            }
        }
        if (ail || bil)
        {
            if (ail & bil)
            {
                return segment2segment(ref output, a.verts[a.edgeIndex0], a.verts[a.edgeIndex1], b.verts[b.edgeIndex0], b.verts[b.edgeIndex1]);
            }
            if (ail)
            {
                return Segment2Triangle(ref output, a.verts[a.edgeIndex0], a.verts[a.edgeIndex1], b.verts);
            }
            else
            {
                return Segment2Triangle(ref output, b.verts[b.edgeIndex0], b.verts[b.edgeIndex1], a.verts);
            }
        }
        // Each vertex is projected onto the other triangle's plane and counts only if the
        // projection lands inside that triangle.
        bool r = false;
        for (int i = 0; i < 3; i++)
        {
            r |= PointProjectsInsideTriangle(ref output, a.verts[i], ref b);
        }
        for (int i = 0; i < 3; i++)
        {
            r |= PointProjectsInsideTriangle(ref output, b.verts[i], ref a);
        }
        // Edge pairs are always tested too, since two edges can be closer than any vertex
        // projection.
        r |= segment2segment(ref output, a.verts[0], a.verts[1], b.verts[0], b.verts[1]);
        r |= segment2segment(ref output, a.verts[0], a.verts[1], b.verts[1], b.verts[2]);
        r |= segment2segment(ref output, a.verts[0], a.verts[1], b.verts[2], b.verts[0]);

        r |= segment2segment(ref output, a.verts[1], a.verts[2], b.verts[0], b.verts[1]);
        r |= segment2segment(ref output, a.verts[1], a.verts[2], b.verts[1], b.verts[2]);
        r |= segment2segment(ref output, a.verts[1], a.verts[2], b.verts[2], b.verts[0]);

        r |= segment2segment(ref output, a.verts[0], a.verts[2], b.verts[0], b.verts[1]);
        r |= segment2segment(ref output, a.verts[0], a.verts[2], b.verts[1], b.verts[2]);
        r |= segment2segment(ref output, a.verts[0], a.verts[2], b.verts[2], b.verts[0]);

        return r;
    }

    private static bool Segment2Triangle(ref Output output, Vector3 e1, Vector3 e2, Vector3[] tr)
    {
        Vector3 point;
        // The out point and the returned point form the candidate pair, one on the segment and one
        // on the triangle.
        Vector3 s2 = SceneBuilder.nearestSegment3Triangle3_NO_STATIC_PARAMS(new SceneBuilder.Segment3(e1, e2), tr, out point);
        return ReplaceOutputIfCloser(ref output, point, s2);
    }
    private static bool ReplaceOutputIfCloser(ref Output output, Vector3 p1, Vector3 p2)
    {
        float candidateSqr = (p2 - p1).sqrMagnitude;
        // The strict less-than keeps the earlier pair when two candidates are equally close.
        if (candidateSqr < output.minSqr) //taking min point for points nearby
        {
            output.minSqr = candidateSqr;
            output.minPoint1 = p1;
            output.minPoint2 = p2;
            return true;
        }
        return false;
    }
    private static bool PointProjectsInsideTriangle(ref Output output, Vector3 p, ref Triangle tr)
    {
        Vector3 pointProj = ProjectPointOnPlane(p, tr.normal, tr.verts[0]);
        var candidateSqr = (p - pointProj).sqrMagnitude;
        // The cheap distance comparison runs first, so the inside test is skipped once the plane
        // distance can't beat the best.
        if(candidateSqr < output.minSqr && IsPointInTriangle(pointProj, tr.verts[0], tr.verts[1], tr.verts[2]))
        {
            output.minSqr = candidateSqr;
            output.minPoint1 = p;
            output.minPoint2 = pointProj;
            return true;
        }
        return false;
    }
    private static Vector3 ProjectPointOnPlane(Vector3 a, Vector3 planeNormal, Vector3 planePoint)
    {
        float distance;
        distance = Vector3.Dot(a - planePoint, planeNormal);

        return a - (planeNormal * distance);
    }
    private static bool IsPointInTriangle(Vector3 pt, Vector3 v1, Vector3 v2, Vector3 v3)
    {
        // w1, w2 and w3 are the areas of the sub-triangles around pt divided by the full area. For
        // a point in the plane they sum to 1 only inside the triangle; the centroid gives three
        // thirds, and a point outside makes the sum exceed 1.
        float d = Vector3.Cross((v2 - v1), (v3 - v2)).magnitude;//Cross product represents area of parallelogram, so here values represent areas of triangles
        float w1 = Vector3.Cross((v1 - pt), (v2 - pt)).magnitude / d;
        float w2 = Vector3.Cross((v1 - pt), (v3 - pt)).magnitude / d;
        float w3 = Vector3.Cross((v2 - pt), (v3 - pt)).magnitude / d;
        return Mathf.Abs(w1 + w2 + w3 - 1) < 0.001f;
    }

    private static bool ProjectPointOnEdge(ref Output output, Vector3 point, Vector3 e1, Vector3 e2)
    {
        Vector3 pointProj = ProjectPointOnLine(point, e1, e2);
        var candidateSqr = (point - pointProj).sqrMagnitude;
        if (candidateSqr < output.minSqr && IsPointOnSegment(pointProj, e1, e2))
        {
            output.minSqr = candidateSqr;
            output.minPoint1 = point;
            output.minPoint2 = pointProj;
            return true;
        }
        return false;
    }

    private static Vector3 ProjectPointOnLine(Vector3 a, Vector3 line1, Vector3 line2)
    {
        Vector3 linedir = (line2 - line1).normalized;
        float distance = Vector3.Dot(a - line1, linedir);

        return line1 + linedir * distance;
    }
    private static bool IsPointOnSegment(Vector3 a, Vector3 s1, Vector3 s2)
    {
        return Mathf.Abs(Vector3.Dot(s1 - a, s2 - a) + 1) < 0.0001f;
    }

    /// <summary>
    /// Closest points between segments e1-e2 and v1-v2, using the two-line closest-approach
    /// parameters, with a separate path for parallel segments.
    /// </summary>
    private static bool segment2segment(ref Output output, Vector3 e1, Vector3 e2, Vector3 v1, Vector3 v2)
    {
        bool result = false;
        Vector3 d1 = e2 - e1;
        Vector3 d2 = v2 - v1;
        Vector3 delta = e1 - v1;

        // The squared distance between the two lines along their common normal is a lower bound
        // for the segments' distance, so the pair is skipped once that bound exceeds the best. For
        // parallel segments the normal normalizes to zero, so this check never skips them.
        Vector3 normal = Vector3.Cross(d1, d2).normalized;
        float planeProjDistance = Vector3.Dot(delta, normal);
        planeProjDistance *= planeProjDistance;
        if(output.minSqr < planeProjDistance)
        {
            return false;
        }

        float a = Vector3.Dot(d1, d1);
        float b = Vector3.Dot(d1, d2);
        float c = Vector3.Dot(d2, d2);
        float d = Vector3.Dot(d1, delta);
        float e = Vector3.Dot(d2, delta);

        float den = a * c - b * b;

        // den is near zero when the directions are parallel. In that case the first endpoint whose
        // projection falls inside the other segment decides the result at once.
        if (Mathf.Approximately(den, 0))
        {
            Vector3 point0 = nearestPointInLineSegment(ref e1, ref v1, ref v2, out bool ptlPointOnSegment);
            if (ptlPointOnSegment)
            {
                return ReplaceOutputIfCloser(ref output, point0, e1);
            }
            Vector3 point1 = nearestPointInLineSegment(ref e2, ref v1, ref v2, out bool ptlPointOnSegment1);
            if (ptlPointOnSegment1)
            {
                return ReplaceOutputIfCloser(ref output, point1, e2);
            }
            Vector3 point2 = nearestPointInLineSegment(ref v1, ref e1, ref e2, out bool ptlPointOnSegment2);
            if (ptlPointOnSegment2)
            {
                return ReplaceOutputIfCloser(ref output, point2, v1);
            }
            // The single | makes all three ReplaceOutputIfCloser calls run, so the closest of the
            // clamped candidates ends up in output.
            return result
                | ReplaceOutputIfCloser(ref output, point0, e1)
                | ReplaceOutputIfCloser(ref output, point1, e2)
                | ReplaceOutputIfCloser(ref output, point2, v1)
                ;
        }

        // Closest-approach parameters of the two lines; s is clamped, t follows from s, and s is
        // recomputed when t has to be clamped.
        float s = Mathf.Clamp01((b * e - c * d) / den);
        // Example: e1=(0,0,0), e2=(1,0,0), v1=(0.5,-1,1), v2=(0.5,1,1) give a=1, b=0, c=4, d=-0.5,
        // e=2 and den=4. That yields s=0.5 and t=0.5, the points (0.5,0,0) and (0.5,0,1), and a
        // squared distance of 1.
        float t = (b * s + e) / c;
        if (t < 0) { t = 0; s = Mathf.Clamp01(-d / a); }
        else if (t > 1) { t = 1; s = Mathf.Clamp01((b - d) / a); }

        Vector3 p1 = e1 + Mathf.Clamp01(s) * d1;
        Vector3 p2 = v1 + Mathf.Clamp01(t) * d2;
        return ReplaceOutputIfCloser(ref output, p1, p2);
    }
    /// <summary>
    /// Clamps the projection of point onto segment line0-line1 and sets the out flag only when no
    /// clamping was needed. A zero-length segment returns line0 with the flag false.
    /// </summary>
    private static Vector3 nearestPointInLineSegment(ref Vector3 point, ref Vector3 line0, ref Vector3 line1, out bool projectionLiesOnSegment)
    {
        Vector3 pointOnLine = new Vector3();
        Vector3 dir = line1 - line0;
        projectionLiesOnSegment = false;
        if (dir.x == 0 && dir.y == 0 && dir.z == 0)
        {
            pointOnLine = line0;
        }
        else
        {
            // Project point onto m_LineSegment, computing parameterized position d(t) = a + t*(b - a)
            float t = Vector3.Dot(point - line0, dir) / Vector3.Dot(dir, dir);
            // Example: line0=(0,0,0), line1=(2,0,0) and point=(3,1,0) give t=6/4=1.5, which is
            // clamped to 1, returning (2,0,0) with the flag false.
            if (t < 0.0f)
            {
                t = 0.0f;
            }
            else if (t > 1.0f)
            {
                t = 1.0f;
            }
            else
            {
                projectionLiesOnSegment = true;
            }

            pointOnLine = (line0 + dir * t);
        }

        return pointOnLine;
    }

    /// <summary>
    /// Finds the point of a triangle nearest to point. A collinear triangle uses its longest edge.
    /// Otherwise the plane projection is used when no edge test rejects it; if one does, the
    /// nearest point on a rejecting edge is used.
    /// </summary>
    private static bool nearestPointInTriangle(ref Output output, Vector3 point, ref Triangle triangle)
    {
        Vector3 pointOnTriangle = new Vector3();

        if (triangle.isLine == 1)
        {
            Vector3 line0 = triangle.verts[triangle.edgeIndex0];
            Vector3 line1 = triangle.verts[triangle.edgeIndex1];
            pointOnTriangle = SceneBuilder.nearestPointInLineSegment(ref point, ref line0, ref line1);
            return ReplaceOutputIfCloser(ref output, point, pointOnTriangle);
        }
        Vector3 P1 = triangle.verts[0];
        Vector3 P2 = triangle.verts[1];
        Vector3 P3 = triangle.verts[2];

        // Q1 is the projection onto the triangle's plane. If even the plane distance exceeds the
        // best, no point of the triangle can beat it.
        Vector3 Q1 = point - triangle.normal * Vector3.Dot(triangle.normal, point - P1);
        if ((Q1 - point).sqrMagnitude > output.minSqr)
        {
            return false;
        }

        Vector3 dir1 = P2 - P1;
        Vector3 dir2 = P3 - P1;

        if ((dir1.x == 0 && dir1.y == 0 && dir1.z == 0) || (dir2.x == 0 && dir2.y == 0 && dir2.z == 0))
        {
            pointOnTriangle = SceneBuilder.nearestPointInLineSegment(ref point, ref P2, ref P3);
        }
        else if (dir1 == dir2)
        {
            pointOnTriangle = SceneBuilder.nearestPointInLineSegment(ref point, ref P1, ref P2);
        }
        else
        {
            Vector3 p1 = SceneBuilder.nearestPointInLine(ref P1, ref P2, ref P3);
            Vector3 p2 = SceneBuilder.nearestPointInLine(ref P2, ref P1, ref P3);
            Vector3 p3 = SceneBuilder.nearestPointInLine(ref P3, ref P1, ref P2);

            // A negative dN makes the edge opposite PN a candidate; for example, d1 < 0 selects
            // edge P2-P3.
            float d1 = Vector3.Dot(P1 - p1, point - p1);
            float d2 = Vector3.Dot(P2 - p2, point - p2);
            float d3 = Vector3.Dot(P3 - p3, point - p3);

            if (d1 == 0 && d2 == 0 && d3 == 0)
            {
                return false;
            }
            
            // The flag starts true, meaning no edge has been taken yet. The first candidate edge
            // is accepted unconditionally and later ones only if closer. If it is still true
            // afterwards, Q1 is used.
            bool ptlPointOnSegment = true;
            float minDistSqr = 0;
            if (d1 < 0)
            {
                Vector3 Point_1 = SceneBuilder.nearestPointInLineSegment(ref point, ref P2, ref P3);
                var distanceSqr = (point - Point_1).sqrMagnitude;
                if (ptlPointOnSegment || minDistSqr > distanceSqr)
                {
                    ptlPointOnSegment = false;
                    minDistSqr = distanceSqr;
                    pointOnTriangle = Point_1;
                }
            }
            if (d2 < 0)
            {
                Vector3 Point_1 = SceneBuilder.nearestPointInLineSegment(ref point, ref P1, ref P3);
                var distanceSqr = (point - Point_1).sqrMagnitude;
                if (ptlPointOnSegment || minDistSqr > distanceSqr)
                {
                    ptlPointOnSegment = false;
                    minDistSqr = distanceSqr;
                    pointOnTriangle = Point_1;
                }
            }
            if (d3 < 0)
            {
                Vector3 Point_1 = SceneBuilder.nearestPointInLineSegment(ref point, ref P1, ref P2);
                var distanceSqr = (point - Point_1).sqrMagnitude;
                if (ptlPointOnSegment || minDistSqr > distanceSqr)
                {
                    ptlPointOnSegment = false;
                    minDistSqr = distanceSqr;
                    pointOnTriangle = Point_1;
                }
            }
            if (ptlPointOnSegment)//projected onto triangle
            {
                pointOnTriangle = Q1;
            }
        }
        // The triangle point is passed first, so minPoint1 lies on the triangle and minPoint2 is
        // the query point.
        return ReplaceOutputIfCloser(ref output, pointOnTriangle, point);
    }
}
