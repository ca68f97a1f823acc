// Stand-in for AutoCAD's graphics interface (Autodesk.AutoCAD.GraphicsInterface): the drawing contexts
// an object draws itself into (WorldDraw/ViewportDraw and their geometry, traits, context, viewport),
// drawable types, texture mappers and material parts. Objects call these as the host's display would;
// nothing is rendered.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum DrawableType { Geometry = 0, DistantLight = 1, PointLight = 2, SpotLight = 3, AmbientLight = 4, SolidBackground = 5, WebLight = 11 }
    public enum ArcType { ArcSimple = 0, ArcSector = 1, ArcChord = 2 }
    public enum DeviationType { MaxDevForCircle = 0, MaxDevForCurve = 1, MaxDevForBoundary = 2, MaxDevForIsoline = 3, MaxDevForFacet = 4 }
    public enum RegenType { StandardDisplay = 2, HiddenLine = 3, FlatShaded = 4, GouraudShaded = 5, RenderCommand = 7 }
    public enum FillType { FillAlways = 1, FillNever = 2 }
    [Flags] public enum ShadowFlags { ShadowsCastAndReceive = 0, ShadowsDoesNotCast = 1, ShadowsDoesNotReceive = 2, ShadowsIgnore = 3 }
    public enum TransparencyMode { TransparencyOff = 0, Transparency1Bit = 1, Transparency8Bit = 2 }
    public enum OrientationBehavior { FollowViewDirection = 0, ScreenOrientation = 1, UseCurrentOrientation = 2 }
    public enum PositionBehavior { PositionInWorld = 0, PositionInScreen = 1 }
    public enum ScaleBehavior { ScaleWithView = 0, ScaleFixedScreen = 1 }
    public enum ImageOrg { KBgr = 1, KBgra = 2, KRgba = 3 }
    public enum ImageSource { FromDwg = 0, FromOleObject = 1, FromRender = 2 }
    public enum Method { UseCurrent = 0, Override = 1 }
    public enum Source { Scene = 0, File = 1, Procedural = 2 }
    public enum Projection { Planar = 1, Box = 2, Cylinder = 3, Sphere = 4 }
    public enum Tiling { InheritTiling = 0, Tile = 1, Crop = 2, Clamp = 3, Mirror = 4 }
    public enum AutoTransform { InheritAutoTransform = 0, None = 1, TransformObject = 2, TransformModel = 4 }

    /// <summary>Anything the display can draw: database objects draw themselves into a WorldDraw/ViewportDraw.</summary>
    public abstract class Drawable : Runtime.RXObject
    {
        /// <summary>Draws the view-independent part; false asks for ViewportDraw as well.</summary>
        public bool WorldDraw(WorldDraw wd) { return SubWorldDraw(wd); }
        public void ViewportDraw(ViewportDraw vd) { SubViewportDraw(vd); }
        protected virtual bool SubWorldDraw(WorldDraw wd) { return true; }
        protected virtual void SubViewportDraw(ViewportDraw vd) { }
    }

    public abstract class Context : Runtime.RXObject
    {
        public abstract Database Database { get; }
        public abstract bool IsBoundaryClipping { get; }
        public abstract bool IsPlotGeneration { get; }
        public abstract bool IsPostScriptOut { get; }
        public virtual bool IsNesting { get { return false; } }
    }

    public abstract class SubEntityTraits : Runtime.RXObject
    {
        public abstract short Color { get; set; }
        public abstract int DrawFlags { get; set; }
        public abstract Fill Fill { get; set; }
        public abstract FillType FillType { get; set; }
        public abstract ObjectId Layer { get; set; }
        public abstract ObjectId LineType { get; set; }
        public abstract double LineTypeScale { get; set; }
        public abstract LineWeight LineWeight { get; set; }
        public abstract Mapper Mapper { get; set; }
        public abstract ObjectId Material { get; set; }
        public abstract PlotStyleDescriptor PlotStyleDescriptor { get; set; }
        public abstract bool Sectionable { get; set; }
        public abstract bool SelectionOnlyGeometry { get; set; }
        public abstract ShadowFlags ShadowFlags { get; set; }
        public abstract double Thickness { get; set; }
        public abstract Transparency Transparency { get; set; }
        public abstract EntityColor TrueColor { get; set; }
        public abstract ObjectId VisualStyle { get; set; }
        public abstract void SetSelectionMarker(IntPtr markerId);
    }

    public abstract class Geometry : Runtime.RXObject
    {
        public abstract Matrix3d ModelToWorldTransform { get; }
        public abstract Matrix3d WorldToModelTransform { get; }
        public abstract bool Circle(Point3d center, double radius, Vector3d normal);
        public abstract bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint);
        public abstract bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType);
        public abstract bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType);
        public abstract bool Draw(Drawable value);
        public abstract bool Edge(Curve2dCollection e);
        public abstract bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType);
        public abstract bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v);
        public abstract bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, TransparencyMode transparencyMode);
        public abstract bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals);
        public abstract bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v);
        public abstract bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, EntityColorCollection outlineColors, LinetypeCollection outlineTypes, EntityColorCollection fillColors, TransparencyCollection fillOpacities);
        public abstract bool PolyPolyline(PolylineCollection polylineCollection);
        public abstract bool Polygon(Point3dCollection points);
        public abstract bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker);
        public abstract bool Polyline(Polyline polylineObj);
        public abstract bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments);
        public abstract bool Polypoint(Point3dCollection points, Vector3dCollection normals, IntPtrCollection subentityMarkers);
        public abstract void PopClipBoundary();
        public abstract bool PopModelTransform();
        public abstract bool PushClipBoundary(ClipBoundary boundary);
        public abstract bool PushModelTransform(Vector3d normal);
        public abstract bool PushModelTransform(Matrix3d matrix);
        public abstract Matrix3d PushOrientationTransform(OrientationBehavior behavior);
        public abstract Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset);
        public abstract Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset);
        public abstract Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents);
        public abstract Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents);
        public abstract bool Ray(Point3d point1, Point3d point2);
        public abstract bool RowOfDots(int count, Point3d start, Vector3d step);
        public abstract bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals);
        public abstract bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message);
        public abstract bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle);
        public abstract bool WorldLine(Point3d startPoint, Point3d endPoint);
        public abstract bool Xline(Point3d point1, Point3d point2);
    }

    public abstract class WorldGeometry : Geometry
    {
        public abstract void SetExtents(Extents3d extents);
        public abstract void StartAttributesSegment();
    }

    public abstract class ViewportGeometry : Geometry
    {
        public abstract bool DeviceContextPolygon(Point3dCollection points);
        public abstract bool DeviceContextPolyline(Point3dCollection points);
        public abstract bool DeviceContextRasterImage(Point3d origin, Vector3d u, Vector3d v, Matrix2d pixel, ObjectId entityId, ImageOrg imageOrg, int imageWidth, int imageHeight, short imageColorDepth, bool transparency, ImageSource source, Vector3d unRotated, ImageOrg originalImage, Matrix2d unRotatedPixel, int unRotatedImageWidth, int unRotatedImageHeight);
        public abstract bool PolygonEye(Point3dCollection points);
        public abstract bool PolylineEye(Point3dCollection points);
    }

    public abstract class CommonDraw : Runtime.RXObject
    {
        public abstract Context Context { get; }
        public abstract double Deviation(DeviationType deviationType, Point3d pointOnCurve);
        public abstract bool IsDragging { get; }
        public abstract int NumberOfIsolines { get; }
        public abstract Geometry RawGeometry { get; }
        public abstract bool RegenAbort { get; }
        public abstract RegenType RegenType { get; }
        public abstract SubEntityTraits SubEntityTraits { get; }
    }

    public abstract class WorldDraw : CommonDraw
    {
        public abstract WorldGeometry Geometry { get; }
    }

    public abstract class ViewportDraw : CommonDraw
    {
        public abstract ViewportGeometry Geometry { get; }
        public abstract Viewport Viewport { get; }
        public abstract ObjectId ViewportObjectId { get; }
        public abstract bool IsValidId(IntPtr id);
        public abstract int SequenceNumber { get; }
    }

    public abstract class Viewport : Runtime.RXObject
    {
        public abstract Matrix3d EyeToModelTransform { get; }
        public abstract Matrix3d EyeToWorldTransform { get; }
        public abstract Matrix3d ModelToEyeTransform { get; }
        public abstract Matrix3d WorldToEyeTransform { get; }
        public abstract FrontAndBackClipping FrontAndBackClipping { get; }
        public abstract Point2d GetNumPixelsInUnitSquare(Point3d givenWorldPoint);
        public abstract bool IsPerspective { get; }
        public abstract int AcadWindowId { get; }
        public abstract Point3d CameraLocation { get; }
        public abstract Point3d CameraTarget { get; }
        public abstract Vector3d CameraUpVector { get; }
        public abstract IntPtr ViewportId { get; }
        public abstract double LinetypeGenerationCriteria { get; }
        public abstract double LinetypeScaleMultiplier { get; }
        public abstract Extents2d DeviceContextViewportCorners { get; }
        public abstract Point3d DoPerspective(Point3d value);
        public abstract Point3d DoInversePerspective(Point3d value);
        public virtual Vector3d ViewDirection { get { return CameraTarget - CameraLocation; } }
    }

    public class FrontAndBackClipping
    {
        public bool ClipFront { get; }
        public bool ClipBack { get; }
        public double Front { get; }
        public double Back { get; }
        public FrontAndBackClipping(bool clipFront, bool clipBack, double front, double back) { ClipFront = clipFront; ClipBack = clipBack; Front = front; Back = back; }
    }

    /// <summary>How a material's texture is laid onto an object: projection, tiling and a transform.</summary>
    public class Mapper
    {
        public Projection Projection { get; }
        public Tiling UTiling { get; }
        public Tiling VTiling { get; }
        public AutoTransform AutoTransform { get; }
        public Matrix3d Transform { get; }
        public Mapper(Projection projection, Tiling uTiling, Tiling vTiling, AutoTransform autoTransform, Matrix3d transform)
        {
            Projection = projection; UTiling = uTiling; VTiling = vTiling; AutoTransform = autoTransform; Transform = transform;
        }
    }

    public abstract class MaterialTexture { }
    public class ImageFileTexture : MaterialTexture
    {
        public string SourceFileName { get; set; }
    }
    public abstract class ProceduralTexture : MaterialTexture { }
    public class WoodTexture : ProceduralTexture { }

    public class MaterialMap
    {
        public Source Source { get; }
        public MaterialTexture Texture { get; }
        public double BlendFactor { get; }
        public Mapper Mapper { get; }
        public MaterialMap(Source source, MaterialTexture texture, double blendFactor, Mapper mapper) { Source = source; Texture = texture; BlendFactor = blendFactor; Mapper = mapper; }
    }

    public class MaterialColor
    {
        public Method Method { get; }
        public double Factor { get; }
        public EntityColor Color { get; }
        public MaterialColor(Method method, double factor, EntityColor color) { Method = method; Factor = factor; Color = color; }
    }

    public class MaterialDiffuseComponent
    {
        public MaterialColor Color { get; }
        public MaterialMap Map { get; }
        /// <summary>A material always carries a diffuse map, without a texture when none is given.</summary>
        public MaterialDiffuseComponent(MaterialColor color, MaterialMap map) { Color = color; Map = map ?? new MaterialMap(Source.File, null, 0, null); }
    }

    public class MaterialOpacityComponent
    {
        public double Percentage { get; }
        public MaterialMap Map { get; }
        public MaterialOpacityComponent(double percentage, MaterialMap map) { Percentage = percentage; Map = map; }
    }

    /// <summary>
    /// These carry no members in this stub. AutoCAD's EdgeData, FaceData and VertexData take
    /// per-edge, per-face and per-vertex colors and other attributes through their setters.
    /// </summary>
    public class EdgeData { }
    public class FaceData { }
    public class VertexData { }
    public class Fill { }
    public class GdiDrawObject { }
    public class ClipBoundary { }
    public class TextStyle { }
    public class ImageBGRA32 { }
    public class Polyline { }
    public class PolylineCollection : List<Polyline> { }
    public class LinetypeCollection : List<ObjectId> { }
}
