using System.Collections.Generic;

namespace Poly2Tri
{
    public enum Orientation { CW, CCW, Collinear }

    /// <summary>
    /// Implementers hold both the input points and the produced triangles.
    /// </summary>
    public interface Triangulatable
    {
        void Prepare(TriangulationContext tcx);
        IList<TriangulationPoint> Points { get; }
        IList<DelaunayTriangle> Triangles { get; }
        void AddTriangle(DelaunayTriangle t);
        void AddTriangles(IEnumerable<DelaunayTriangle> list);
        void ClearTriangles();
        /// <remarks>
        /// If set to true the ShewchukTriangulation will generate constrained triangulation.
        /// This is currently a hack until we restructure it properly.
        /// </remarks>
        TriangulationMode TriangulationMode { get; }
    }

    public enum TriangulationAlgorithm
    {
        DTSweep
    }

    /// <summary>
    /// Constrained and Polygon keep the input edges; Unconstrained ignores them.
    /// </summary>
    public enum TriangulationMode
    {
        Unconstrained,
        Constrained,
        Polygon
    }
}
