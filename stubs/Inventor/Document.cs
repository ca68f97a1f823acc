// Stand-in for Inventor's documents (parts, assemblies, drawings), their component definitions,
// occurrences, surface bodies with faceted faces, appearances, properties, attributes, views and
// cameras: plain in-memory objects a test builds. Only the members the Inventor add-in (028) calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Inventor
{
    /// <summary>
    /// Plain in-memory objects that a test fills in to imitate Inventor's document model: part and
    /// assembly documents each create one component definition, whose surface bodies hold faces
    /// with stored facets; occurrences share their definition's bodies and sub-occurrences; and
    /// views and drawing sheets carry cameras whose ViewToWorld matrix is computed from the eye,
    /// target and up vector.
    /// </summary>
    public enum ObjectTypeEnum
    {
        kPartDocumentObject = 12290, kAssemblyDocumentObject = 12291, kDrawingDocumentObject = 12292,
        kComponentOccurrenceObject = 67113776, kViewObject = 50332160,
    }

    public enum ValueTypeEnum { kIntegerType = 100, kDoubleType = 101, kStringType = 104, kByteArrayType = 105 }

    public enum AppearanceSourceTypeEnum
    {
        kPartAppearance = 99329, kBodyAppearance = 99330, kFeatureAppearance = 99331, kOverrideAppearance = 99332,
        kComponentOccurrenceAppearance = 99333, kMaterialAppearance = 99334,
    }

    public class Document
    {
        public Application Application { get; set; }
        public string DisplayName { get; set; }
        public string FullFileName { get; set; }
        public string FullDocumentName => FullFileName;
        public PropertySets PropertySets { get; } = new PropertySets();
        public Views Views { get; } = new Views();
        public List<Document> AllReferencedDocuments { get; } = new List<Document>();

        public void Close(bool SkipSave = false) { Application?.Closed(this); }
    }

    public class PartDocument : Document
    {
        public PartDocument() { ComponentDefinitions.Add(new ComponentDefinition { Document = this }); }
        public List<ComponentDefinition> ComponentDefinitions { get; } = new List<ComponentDefinition>();
        public ComponentDefinition ComponentDefinition => ComponentDefinitions[0];
    }

    public class AssemblyDocument : Document
    {
        public AssemblyDocument() { ComponentDefinitions.Add(new ComponentDefinition { Document = this }); }
        public List<ComponentDefinition> ComponentDefinitions { get; } = new List<ComponentDefinition>();
        public ComponentDefinition ComponentDefinition => ComponentDefinitions[0];
    }

    public class DrawingDocument : Document
    {
        public Sheets Sheets { get; } = new Sheets();
    }

    public class ComponentDefinition
    {
        public Document Document { get; set; }
        public List<SurfaceBody> SurfaceBodies { get; } = new List<SurfaceBody>();
        public List<ComponentOccurrence> Occurrences { get; } = new List<ComponentOccurrence>();
    }

    /// <summary>A part or sub-assembly placed in an assembly; its bodies are its definition's.</summary>
    public class ComponentOccurrence
    {
        public string Name { get; set; }
        public string _DisplayName => Name;
        public ObjectTypeEnum Type => ObjectTypeEnum.kComponentOccurrenceObject;
        public ComponentDefinition Definition { get; set; }
        public AttributeSets AttributeSets { get; } = new AttributeSets();
        public Asset Appearance { get; set; }
        public List<SurfaceBody> SurfaceBodies => Definition.SurfaceBodies;
        public List<ComponentOccurrence> SubOccurrences => Definition.Occurrences;
    }

    /// <summary>A solid: its faces carry the facets Inventor computed for them at a tolerance.</summary>
    public class SurfaceBody
    {
        public string Name { get; set; }
        public AttributeSets AttributeSets { get; } = new AttributeSets();
        public Asset Appearance { get; set; }
        public List<Face> Faces { get; } = new List<Face>();
        public double FacetTolerance = 0.01;

        public void GetExistingFacetTolerances(out int ToleranceCount, out double[] ExistingTolerances)
        {
            ExistingTolerances = Faces.Count > 0 ? new[] { FacetTolerance } : new double[0];
            ToleranceCount = ExistingTolerances.Length;
        }
    }

    /// <summary>A face with its facets: vertex coordinates (cm), normals, UVs and 1-based triangle indexes.</summary>
    public class Face
    {
        public Asset Appearance { get; set; }
        public AppearanceSourceTypeEnum AppearanceSourceType { get; set; } = AppearanceSourceTypeEnum.kBodyAppearance;
        public double[] Coordinates = new double[0], Normals = new double[0], TextureCoordinates = new double[0];
        public int[] Indexes = new int[0];

        public void GetExistingFacetsAndTextureMap(double Tolerance, out int VertexCount, out int FacetCount, out double[] VertexCoordinates,
            out double[] NormalVectors, out int[] VertexIndices, out double[] TextureCoordinates)
        {
            // The Tolerance argument is ignored, so the stored facets come back whatever value is
            // asked for, unlike Inventor, which returns only the facets it has already computed at
            // that tolerance.
            VertexCount = Coordinates.Length / 3;
            FacetCount = Indexes.Length / 3;
            VertexCoordinates = Coordinates;
            NormalVectors = Normals;
            VertexIndices = Indexes;
            TextureCoordinates = this.TextureCoordinates.Length > 0 ? this.TextureCoordinates : new double[VertexCount * 2];
        }
    }

    public class PropertySets : List<PropertySet> { }

    public class PropertySet : List<Property>
    {
        public string DisplayName { get; set; }
    }

    public class Property
    {
        public string DisplayName { get; set; }
        public object Value { get; set; }
    }

    /// <summary>An object's attribute sets (enumerated as sets, as Inventor's collection).</summary>
    public class AttributeSets : IEnumerable
    {
        public readonly List<AttributeSet> Sets = new List<AttributeSet>();
        public IEnumerator GetEnumerator() => Sets.GetEnumerator();
    }

    public class AttributeSet : List<Attribute>
    {
        public string Name { get; set; }
    }

    public class Attribute
    {
        public string Name { get; set; }
        public ValueTypeEnum ValueType { get; set; }
        public object Value { get; set; }
    }

    // ---- appearances

    public enum AssetValueTypeEnum
    {
        kAssetValueTypeBoolean = 1, kAssetValueTypeChoice, kAssetValueTypeColor, kAssetValueTypeFilename, kAssetValueTypeFloat,
        kAssetValueTypeInteger, kAssetValueTypeReference, kAssetValueTypeString, kAssetValueTextureType,
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red, Green, Blue;
        public double Opacity { get; set; } = 1;
    }

    /// <summary>An appearance: a named list of values (colours, floats, textures).</summary>
    public class Asset : List<AssetValue>
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string CategoryName { get; set; } = "";
    }

    public class AssetValues : List<AssetValue> { }
    public class AssetTexture : List<AssetValue> { }

    public abstract class AssetValue
    {
        public string Name { get; set; }
        public abstract AssetValueTypeEnum ValueType { get; }
    }

    public class ColorAssetValue : AssetValue
    {
        public Color Value { get; set; }
        public AssetTexture ConnectedTexture { get; set; }
        public override AssetValueTypeEnum ValueType => AssetValueTypeEnum.kAssetValueTypeColor;
    }

    public class FloatAssetValue : AssetValue
    {
        public double Value { get; set; }
        public override AssetValueTypeEnum ValueType => AssetValueTypeEnum.kAssetValueTypeFloat;
    }

    public class BooleanAssetValue : AssetValue
    {
        public bool Value { get; set; }
        public override AssetValueTypeEnum ValueType => AssetValueTypeEnum.kAssetValueTypeBoolean;
    }

    public class FilenameAssetValue : AssetValue
    {
        public string Value { get; set; }
        public override AssetValueTypeEnum ValueType => AssetValueTypeEnum.kAssetValueTypeFilename;
    }

    public class TextureAssetValue : AssetValue
    {
        public AssetValues Value { get; set; } = new AssetValues();
        public override AssetValueTypeEnum ValueType => AssetValueTypeEnum.kAssetValueTextureType;
    }

    // ---- views and cameras

    public class Point { public double X, Y, Z; public Point(double x, double y, double z) { X = x; Y = y; Z = z; } }
    public class Point2d { public double X, Y; public Point2d(double x, double y) { X = x; Y = y; } }
    public class UnitVector { public double X, Y, Z; public UnitVector(double x, double y, double z) { double l = Math.Sqrt(x * x + y * y + z * z); X = x / l; Y = y / l; Z = z / l; } }

    /// <summary>A 4x4 matrix, cells 1-based as Inventor's.</summary>
    public class Matrix
    {
        readonly double[,] cells = { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
        public double get_Cell(int Row, int Column) => cells[Row - 1, Column - 1];
        public void set_Cell(int Row, int Column, double Value) { cells[Row - 1, Column - 1] = Value; }
    }

    public class Camera
    {
        public Point Eye { get; set; } = new Point(10, -10, 10);
        public Point Target { get; set; } = new Point(0, 0, 0);
        public UnitVector UpVector { get; set; } = new UnitVector(0, 0, 1);
        public bool Perspective { get; set; } = true;
        public double PerspectiveAngle { get; set; } = 0.8;

        /// <summary>Columns: the view's right, up and backward axes and the eye (cm).</summary>
        public Matrix ViewToWorld
        {
            get
            {
                double bx = Eye.X - Target.X, by = Eye.Y - Target.Y, bz = Eye.Z - Target.Z, bl = Math.Sqrt(bx * bx + by * by + bz * bz);
                bx /= bl; by /= bl; bz /= bl;
                double rx = UpVector.Y * bz - UpVector.Z * by, ry = UpVector.Z * bx - UpVector.X * bz, rz = UpVector.X * by - UpVector.Y * bx, rl = Math.Sqrt(rx * rx + ry * ry + rz * rz);
                rx /= rl; ry /= rl; rz /= rl;
                double ux = by * rz - bz * ry, uy = bz * rx - bx * rz, uz = bx * ry - by * rx;
                var m = new Matrix();
                double[][] cols = { new[] { rx, ry, rz }, new[] { ux, uy, uz }, new[] { bx, by, bz }, new[] { Eye.X, Eye.Y, Eye.Z } };
                for (int c = 0; c < 4; c++)
                    for (int r = 0; r < 3; r++)
                        m.set_Cell(r + 1, c + 1, cols[c][r]);
                return m;
            }
        }
    }

    public class View
    {
        public ObjectTypeEnum Type => ObjectTypeEnum.kViewObject;
        public Camera Camera { get; set; } = new Camera();
        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;

        /// <summary>Saves the view as an image; the stand-in draws no model, the picture is the view's size in its background.</summary>
        public void SaveAsBitmap(string FullFileName, int Width = 0, int Height = 0)
        {
            using (var bmp = new Bitmap(Width > 0 ? Width : this.Width, Height > 0 ? Height : this.Height))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(System.Drawing.Color.White);
                bmp.Save(FullFileName, FullFileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
    }

    public class Views : List<View> { }

    // ---- drawings

    public class Sheets : List<Sheet>
    {
        public new Sheet this[int index] => base[index - 1];
    }

    public class Sheet
    {
        public string _DisplayName { get; set; }
        public string Revision { get; set; } = "";
        public double Width { get; set; }
        public double Height { get; set; }
        public List<DrawingView> DrawingViews { get; } = new List<DrawingView>();
    }

    public class DrawingView
    {
        public string Name { get; set; }
        public Point2d Center { get; set; } = new Point2d(0, 0);
        public double Width { get; set; }
        public double Height { get; set; }
        public double Scale { get; set; } = 1;
        public Camera Camera { get; set; } = new Camera();
    }
}
