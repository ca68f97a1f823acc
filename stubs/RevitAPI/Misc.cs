// Stand-in for the rest of the Revit host's API that the plug-in calls (Autodesk.Revit.DB and its
// Architecture, PointClouds, Events, Structure/Mechanical/Plumbing namespaces, Autodesk.Revit.Exceptions):
// rooms with their boundary geometry, point clouds whose points a test gives, ray hits against element
// boxes, failure messages, type-copy handlers. Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Autodesk.Revit.DB
{
    public enum DuplicateTypeAction { Abort, UseDestinationTypes }

    public class DuplicateTypeNamesHandlerArgs
    {
        public IList<ElementId> TypeIds { get; } = new List<ElementId>();
    }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class Reference
    {
        public XYZ GlobalPoint { get; internal set; }
        public ElementId ElementId { get; internal set; }
    }

    public class ReferenceWithContext
    {
        readonly Reference reference;
        internal ReferenceWithContext(Reference r, double proximity) { reference = r; Proximity = proximity; }
        public double Proximity { get; }
        public Reference GetReference() => reference;
    }

    /// <summary>Casts rays in a 3D view against the model elements' bounding boxes.</summary>
    public class ReferenceIntersector
    {
        readonly View3D view;
        public ReferenceIntersector(View3D view) { this.view = view; }

        /// <summary>
        /// Only the elements' bounding boxes are hit here, so the proximity and GlobalPoint are
        /// where the ray enters a box, not a surface. Revit intersects the elements' actual
        /// geometry.
        /// </summary>
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            ReferenceWithContext best = null;
            foreach (var e in new FilteredElementCollector(view.Document, view.Id).ToElements())
            {
                var box = e.get_BoundingBox(view);
                if (box == null) continue;
                double? t = Hit(origin, direction, box.Min, box.Max);
                if (t.HasValue && (best == null || t.Value < best.Proximity))
                    best = new ReferenceWithContext(new Reference { GlobalPoint = origin + direction * t.Value, ElementId = e.Id }, t.Value);
            }
            return best;
        }

        static double? Hit(XYZ o, XYZ d, XYZ min, XYZ max)
        {
            double t0 = 0, t1 = double.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12) { if (o[i] < min[i] || o[i] > max[i]) return null; continue; }
                double a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i];
                t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
                if (t0 > t1) return null;
            }
            return t0;
        }
    }

    public class PointCloudType : ElementType { }

    /// <summary>A placed point cloud; its points (in the cloud's own coordinates) are given by a test.</summary>
    public class PointCloudInstance : Element
    {
        public List<PointClouds.CloudPoint> Points { get; } = new List<PointClouds.CloudPoint>();
        public Transform Transform { get; set; } = Transform.Identity;
        /// <summary>
        /// This is always true in this stub. Revit answers whether the cloud actually carries
        /// color.
        /// </summary>
        public bool HasColor() => true;
        public Transform GetTotalTransform() => Transform;
        /// <summary>
        /// averageDistance is ignored here, so the density depends only on the filter and the
        /// numPoints cap. Revit uses averageDistance to thin the points it returns.
        /// </summary>
        public PointClouds.PointCollection GetPoints(PointClouds.PointCloudFilter filter, double averageDistance, int numPoints) =>
            new PointClouds.PointCollection(Points.Where(p => filter == null || filter.Contains(p)).Take(numPoints).ToList());
    }

    public class SpatialElement : Element
    {
        public double Area { get; set; }
        public string Number { get; set; } = "";
        /// <summary>The room's boundary faces (what the geometry calculator returns).</summary>
        public Solid Shape { get; set; } = new Solid();
    }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }

    public class SpatialElementGeometryResults
    {
        readonly Solid solid;
        internal SpatialElementGeometryResults(Solid solid) { this.solid = solid; }
        public Solid GetGeometry() => solid;
    }

    public class SpatialElementGeometryCalculator
    {
        /// <summary>
        /// The options are ignored in this stub. Every boundary location yields the room's Shape
        /// unchanged, while Revit computes the geometry at the requested boundary location.
        /// </summary>
        public SpatialElementGeometryCalculator(Document doc, SpatialElementBoundaryOptions options) { }
        public static bool CanCalculateGeometry(SpatialElement e) => e.Shape != null && e.Shape.Faces.Count > 0;
        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement e) => new SpatialElementGeometryResults(e.Shape);
    }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public class FailureMessageAccessor
    {
        public FailureMessageAccessor(FailureSeverity severity, string text, IEnumerable<ElementId> failing)
        {
            Severity = severity; Text = text; Failing = new List<ElementId>(failing ?? new ElementId[0]);
        }
        internal FailureSeverity Severity;
        internal string Text;
        internal List<ElementId> Failing;
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Text;
        public ICollection<ElementId> GetFailingElementIds() => Failing;
    }

    public class FailuresAccessor
    {
        readonly Document doc;
        internal readonly List<FailureMessageAccessor> messages;
        public FailuresAccessor(Document doc, IEnumerable<FailureMessageAccessor> messages) { this.doc = doc; this.messages = messages.ToList(); }
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>(messages);
        public void DeleteWarning(FailureMessageAccessor m) { if (m.Severity != FailureSeverity.Error) messages.Remove(m); }
        public void DeleteElements(IList<ElementId> ids) { foreach (var id in ids) doc.Delete(id); }
        public Document GetDocument() => doc;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        readonly FailuresAccessor accessor;
        public FailuresProcessingEventArgs(FailuresAccessor accessor) { this.accessor = accessor; }
        public FailureProcessingResult ProcessingResult { get; private set; }
        public FailuresAccessor GetFailuresAccessor() => accessor;
        public void SetProcessingResult(FailureProcessingResult r) => ProcessingResult = r;
    }
}

namespace Autodesk.Revit.DB.PointClouds
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CloudPoint
    {
        public float X;
        public float Y;
        public float Z;
        public int Color;
        public CloudPoint(double x, double y, double z, int color) { X = (float)x; Y = (float)y; Z = (float)z; Color = color; }
        public static implicit operator XYZ(CloudPoint p) => new XYZ(p.X, p.Y, p.Z);
    }

    public class PointCloudFilter
    {
        readonly IList<Plane> planes;
        internal PointCloudFilter(IList<Plane> planes) { this.planes = planes; }
        /// <summary>A point passes when it is on the positive side of every plane.</summary>
        internal bool Contains(CloudPoint p) => planes.All(pl => (new XYZ(p.X, p.Y, p.Z) - pl.Origin).DotProduct(pl.Normal) >= -1e-9);
    }

    public static class PointCloudFilterFactory
    {
        public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes) => new PointCloudFilter(planes);
    }

    public class PointCollection : IEnumerable<CloudPoint>, IDisposable
    {
        readonly CloudPoint[] points;
        GCHandle handle;
        internal PointCollection(List<CloudPoint> points) { this.points = points.ToArray(); }
        public int Count => points.Length;
        public IntPtr GetPointBufferPointer()
        {
            if (!handle.IsAllocated) handle = GCHandle.Alloc(points, GCHandleType.Pinned);
            return handle.AddrOfPinnedObject();
        }
        public IEnumerator<CloudPoint> GetEnumerator() => ((IEnumerable<CloudPoint>)points).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => points.GetEnumerator();
        public void Dispose() { if (handle.IsAllocated) handle.Free(); }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public double UnboundedHeight { get; set; }
        public double Volume { get; set; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        public double UnboundedHeight { get; set; }
        public double Volume { get; set; }
    }
    public class Duct : Element { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : Element { }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : Exception { public ApplicationException(string m) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m) : base(m) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string m) : base(m) { } }
    public class FileNotFoundException : ApplicationException { public FileNotFoundException(string m) : base(m) { } }
    public class CentralModelException : ApplicationException { public CentralModelException(string m) : base(m) { } }
    public class InternalException : ApplicationException { public InternalException(string m) : base(m) { } }
}
