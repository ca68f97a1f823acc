// Stand-in for Bentley.DgnPlatformNET's elements and the element graphics output: an element keeps its facets
// (polyfaces), level, symbology and placement; ElementGraphicsOutput.Process hands them to the plug-in's
// ElementGraphicsProcessor as the host's display output does (faces split into triangles when asked).
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Bentley.DgnPlatformNET
{
    /// <summary>
    /// Facets: points and one-based point indices, a face's last index followed by 0 (a negative index hides the
    /// edge that starts there); parameters (UV) likewise.
    /// </summary>
    public class PolyfaceHeader
    {
        public List<DPoint3d> Point { get; } = new List<DPoint3d>();
        public List<int> PointIndex { get; } = new List<int>();
        public List<DPoint2d> Parameter { get; } = new List<DPoint2d>();
        public List<int> ParameterIndex { get; } = new List<int>();

        /// <summary>A face by its corners (points added in order).</summary>
        public PolyfaceHeader AddFace(params DPoint3d[] corners)
        {
            foreach (var c in corners)
            {
                Point.Add(c);
                PointIndex.Add(Point.Count);
            }
            PointIndex.Add(0);
            return this;
        }

        /// <summary>An axis-aligned box from low to high: its six faces as quadrilaterals.</summary>
        public static PolyfaceHeader Box(DPoint3d lo, DPoint3d hi)
        {
            var p = new PolyfaceHeader();
            Func<double, double, double, DPoint3d> P = (x, y, z) => new DPoint3d(x, y, z);
            p.AddFace(P(lo.X, lo.Y, lo.Z), P(lo.X, hi.Y, lo.Z), P(hi.X, hi.Y, lo.Z), P(hi.X, lo.Y, lo.Z));
            p.AddFace(P(lo.X, lo.Y, hi.Z), P(hi.X, lo.Y, hi.Z), P(hi.X, hi.Y, hi.Z), P(lo.X, hi.Y, hi.Z));
            p.AddFace(P(lo.X, lo.Y, lo.Z), P(hi.X, lo.Y, lo.Z), P(hi.X, lo.Y, hi.Z), P(lo.X, lo.Y, hi.Z));
            p.AddFace(P(lo.X, hi.Y, lo.Z), P(lo.X, hi.Y, hi.Z), P(hi.X, hi.Y, hi.Z), P(hi.X, hi.Y, lo.Z));
            p.AddFace(P(lo.X, lo.Y, lo.Z), P(lo.X, lo.Y, hi.Z), P(lo.X, hi.Y, hi.Z), P(lo.X, hi.Y, lo.Z));
            p.AddFace(P(hi.X, lo.Y, lo.Z), P(hi.X, hi.Y, lo.Z), P(hi.X, hi.Y, hi.Z), P(hi.X, lo.Y, hi.Z));
            return p;
        }

        /// <summary>The same facets with each face of more than maxPerFace corners split into a fan of triangles.</summary>
        internal PolyfaceHeader Triangulated(int maxPerFace)
        {
            if (maxPerFace != 3)
                return this;
            var t = new PolyfaceHeader();
            t.Point.AddRange(Point);
            var face = new List<int>();
            foreach (int i in PointIndex.Concat(new[] { 0 }))
            {
                if (i != 0) { face.Add(i); continue; }
                for (int k = 1; k + 1 < face.Count; k++)
                    t.PointIndex.AddRange(new[] { face[0], face[k], face[k + 1], 0 });
                face.Clear();
            }
            return t;
        }
    }

    public class FacetOptions
    {
        public bool VertexColorsRequired { get; set; }
        public bool NormalsRequired { get; set; }
        public bool ParamsRequired { get; set; }
        public int MaxPerFace { get; set; }
        public int CurvedSurfaceMaxPerFace { get; set; }
        public void SetDefaults() { MaxPerFace = 3; CurvedSurfaceMaxPerFace = 3; }
    }

    public class ElementDisplayParameters
    {
        public LevelId Level { get; internal set; }
    }

    /// <summary>An element's colours (TBGR: transparency, blue, green, red bytes) and its material's name.</summary>
    public class ElementMatSymbology
    {
        public uint LineColorTBGR { get; set; }
        public uint FillColorTBGR { get; set; }
        public bool IsFilled { get; set; }
        public double Transparency { get; set; }
        public string MaterialName { get; set; }
    }

    public class MSBsplineSurface { }
    public class SolidKernelEntity { }
    public class SubEntity { }

    public static class SolidUtil
    {
        /// <summary>No solid kernel here: a body has no faces.</summary>
        public static int GetBodyFaces(out SubEntity[] faces, SolidKernelEntity entity) { faces = new SubEntity[0]; return 0; }
        public static BentleyStatus GetFaceVertices(out SubEntity[] vertices, SubEntity face) { vertices = new SubEntity[0]; return BentleyStatus.Error; }
    }

    /// <summary>What receives an element's graphics; the host asks it how it wants them.</summary>
    public abstract class ElementGraphicsProcessor
    {
        public virtual void AnnounceElementDisplayParameters(ElementDisplayParameters displayParams) { }
        public virtual void AnnounceElementMatSymbology(ElementMatSymbology matSymb) { }
        public virtual void AnnounceIdentityTransform() { }
        public virtual void AnnounceTransform(DTransform3d trans) { }
        public virtual FacetOptions GetFacetOptions() { var o = new FacetOptions(); o.SetDefaults(); return o; }
        public virtual bool ProcessAsFacets(bool isPolyface) => false;
        public virtual bool ProcessAsBody(bool isCurved) => false;
        public virtual bool ExpandPatterns() => false;
        public virtual bool WantClipping() => false;
        public virtual BentleyStatus ProcessSurface(MSBsplineSurface surface) => BentleyStatus.Error;
        public virtual BentleyStatus ProcessFacets(PolyfaceHeader meshData, bool filled) => BentleyStatus.Error;
        public virtual BentleyStatus ProcessBody(SolidKernelEntity entity) => BentleyStatus.Error;
    }

    public static class ElementGraphicsOutput
    {
        /// <summary>Outputs the element's graphics to the processor: display parameters, symbology, placement, facets.</summary>
        public static void Process(Element element, ElementGraphicsProcessor processor) { Process(element, processor, DTransform3d.Identity); }

        /// <summary>The same, for an element of a model shown elsewhere: placement is its model's transform to the active model (an attachment's).</summary>
        public static void Process(Element element, ElementGraphicsProcessor processor, DTransform3d placement)
        {
            var d = element as DisplayableElement;
            if (d == null)
                return;
            processor.AnnounceElementDisplayParameters(new ElementDisplayParameters { Level = d.LevelId });
            if (d.Symbology != null)
                processor.AnnounceElementMatSymbology(d.Symbology);
            bool placed = !placement.Equals(DTransform3d.Identity);
            if (d.Transform.HasValue || placed)
                processor.AnnounceTransform(placement * (d.Transform ?? DTransform3d.Identity));
            else
                processor.AnnounceIdentityTransform();
            var options = processor.GetFacetOptions();
            foreach (var facets in d.Facets)
                if (processor.ProcessAsFacets(true))
                    processor.ProcessFacets(facets.Triangulated(options.MaxPerFace), d.IsFilled);
        }
    }
}

namespace Bentley.DgnPlatformNET.Elements
{
    public class Element
    {
        public DgnModel DgnModel { get; internal set; }
        public ElementId ElementId { get; internal set; }
        public MSElementType ElementType { get; set; }
        public string TypeName { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>An element with graphics: its facets in its own coordinates, placed by its transform.</summary>
    public class DisplayableElement : Element
    {
        public LevelId LevelId { get; set; }
        public ElementMatSymbology Symbology { get; set; }
        public DTransform3d? Transform { get; set; }
        public bool IsFilled { get; set; } = true;
        public readonly List<PolyfaceHeader> Facets = new List<PolyfaceHeader>();

        internal IEnumerable<DPoint3d> WorldPoints()
        {
            var t = Transform ?? DTransform3d.Identity;
            return Facets.SelectMany(f => f.Point).Select(p => t.MultiplyPoint(p.X, p.Y, p.Z));
        }

        public StatusInt CalcElementRange(out DRange3d range)
        {
            var points = WorldPoints().ToList();
            range = DRange3d.FromPoints(points);
            return points.Count > 0 ? StatusInt.Success : StatusInt.Error;
        }
    }

    /// <summary>A complex element (cell, drawing boundary) that holds components.</summary>
    public class Type2Element : DisplayableElement
    {
        public Type2Element() { ElementType = MSElementType.CellHeader; }
    }
}
