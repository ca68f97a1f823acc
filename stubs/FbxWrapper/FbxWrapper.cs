// Stand-in for FbxWrapper, the managed wrapper over the Autodesk FBX SDK that the FBX importer (src/ImportFBX) uses (no registry
// serves either): the members the importer calls, over an ASCII FBX (7.x) file that FbxNode reads. A scene's
// nodes are its models, joined by the file's connections; each has its local transform (translation, XYZ
// Euler rotation in degrees, scaling), its geometric transform, its mesh (control points, polygons
// triangulated as fans, a material index per triangle, UVs), materials with textures, and light.
// Matrices are row-vector ones: rows 0-2 are the axes, row 3 the translation. Binary FBX is not read.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;

namespace FbxWrapper
{
    public struct Vector3
    {
        public double X, Y, Z;
        public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public struct Vector
    {
        public double X, Y;
        public Vector(double x, double y) { X = x; Y = y; }
    }

    public class Matrix
    {
        public double m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        internal double this[int r, int c]
        {
            get { return (double)GetType().GetField("m" + r + c).GetValue(this); }
            set { GetType().GetField("m" + r + c).SetValue(this, value); }
        }

        internal static Matrix Product(Matrix a, Matrix b)
        {
            var m = new Matrix();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }

        /// <summary>Scaling, then rotation about X, Y, Z (degrees), then translation.</summary>
        internal static Matrix Compose(double[] t, double[] r, double[] s)
        {
            Func<int, double, Matrix> rot = (axis, deg) =>
            {
                double a = deg * Math.PI / 180, c = Math.Cos(a), n = Math.Sin(a);
                var m = Identity();
                int i = (axis + 1) % 3, j = (axis + 2) % 3;
                m[i, i] = c; m[i, j] = n; m[j, i] = -n; m[j, j] = c;
                return m;
            };
            var scale = Identity();
            scale.m00 = s[0]; scale.m11 = s[1]; scale.m22 = s[2];
            var result = Product(Product(Product(scale, rot(0, r[0])), rot(1, r[1])), rot(2, r[2]));
            result.m30 = t[0]; result.m31 = t[1]; result.m32 = t[2];
            return result;
        }

        internal static Matrix Identity() { return new Matrix { m00 = 1, m11 = 1, m22 = 1, m33 = 1 }; }
    }

    public class Polygon
    {
        public int[] Indices;
    }

    public enum LightType { Point = 0, Directional = 1, Spot = 2, Area = 3, Volume = 4 }

    public class Light
    {
        public LightType Type;
        public Vector3 Colour = new Vector3(1, 1, 1);
        /// <summary>FBX's intensity (100 = full).</summary>
        public double Intensity = 100;
        public double Range;
        public double OuterAngle = 45;
    }

    public class MaterialWrap
    {
        public string Name;
        public Vector3 Diffuse = new Vector3(0.8, 0.8, 0.8);
        public string DiffuseTexture;
        public string BumpTexture;
        public double BumpAmount = 1;
        public bool isNormalMap;
        public Vector Scale = new Vector(1, 1);
        public double Transparent;
    }

    public class Mesh
    {
        public Vector3[] Vertices;
        public Polygon[] Polygons;
        /// <summary>The material index of each triangle (all 0 when the mesh has one).</summary>
        public int[] MaterialIDs;
        // the UV of each triangle corner
        internal double[][] cornerUVs;

        public int GetMaterialId(int polygon)
        {
            return polygon < MaterialIDs.Length ? MaterialIDs[polygon] : 0;
        }

        /// <summary>
        /// Texture coordinates (u, v pairs) into uv or, as floats, into accessor: one per control point when
        /// toPolygon is -1 (the coordinate of its first corner), else one per corner of triangles
        /// fromPolygon..toPolygon-1. Answers how many coordinates there are.
        /// </summary>
        public long GetTexCoords(List<double> uv, MemoryMappedViewAccessor accessor, int fromPolygon, int toPolygon)
        {
            var coords = new List<double[]>();
            if (toPolygon < 0)
            {
                var byPoint = new double[Vertices.Length][];
                for (int p = 0; p < Polygons.Length; p++)
                    for (int k = 0; k < 3; k++)
                        if (byPoint[Polygons[p].Indices[k]] == null)
                            byPoint[Polygons[p].Indices[k]] = cornerUVs?[p * 3 + k];
                coords.AddRange(byPoint.Select(c => c ?? new double[2]));
            }
            else
                for (int c = fromPolygon * 3; c < toPolygon * 3; c++)
                    coords.Add(cornerUVs?[c] ?? new double[2]);
            if (uv != null)
                foreach (var c in coords) { uv.Add(c[0]); uv.Add(c[1]); }
            if (accessor != null)
                for (int i = 0; i < coords.Count; i++) { accessor.Write(i * 8L, (float)coords[i][0]); accessor.Write(i * 8L + 4, (float)coords[i][1]); }
            return coords.Count;
        }
    }

    public class SceneNode
    {
        public string Name;
        /// <summary>What the node is: "Mesh", "Light", "Camera", "Null"...</summary>
        public string AttributeType;
        /// <summary>The node's "Category" and "Family" user properties, where the exporting tool wrote them.</summary>
        public string CategoryName, FamilyName;
        public Mesh Mesh;
        public Light Light;
        public List<MaterialWrap> Materials = new List<MaterialWrap>();
        public List<SceneNode> ChildNodes = new List<SceneNode>();
        public SceneNode Parent;
        public Matrix Transform3D = Matrix.Identity();
        public Matrix GeometryTransform3D = Matrix.Identity();
        /// <summary>The node's transform in the scene: its own, then its parents'.</summary>
        public Matrix World3D => Parent == null ? Transform3D : Matrix.Product(Transform3D, Parent.World3D);
    }

    public class Scene
    {
        public SceneNode RootNode = new SceneNode { Name = "RootNode", AttributeType = "Null" };
        /// <summary>The file's unit: "centimeters", "meters", "millimeters", "inches", "feet", "miles" (FBX's unit scale).</summary>
        public string UnitType = "centimeters";

        /// <summary>Reads an ASCII FBX file; throws on a file that is not one.</summary>
        public static Scene Import(string path)
        {
            var doc = FbxNode.Read(path);
            var scene = new Scene();
            var global = doc.Child("GlobalSettings");
            double unit = Number(Property(global, "UnitScaleFactor"), 0, 1);
            var units = new Dictionary<double, string> { { 1, "centimeters" }, { 100, "meters" }, { 0.1, "millimeters" }, { 2.54, "inches" }, { 30.48, "feet" }, { 160934.4, "miles" } };
            scene.UnitType = units.FirstOrDefault(u => Math.Abs(u.Key - unit) < 1e-6 * u.Key).Value ?? "centimeters";

            var objects = new Dictionary<long, FbxNode>();
            foreach (var o in doc.Child("Objects")?.Children ?? new List<FbxNode>())
                if (o.Props.Count > 0) objects[Convert.ToInt64(o.Props[0])] = o;
            var links = (doc.Child("Connections")?.Children ?? new List<FbxNode>()).Where(c => c.Props.Count >= 3)
                .Select(c => new { child = Convert.ToInt64(c.Props[1]), parent = Convert.ToInt64(c.Props[2]), prop = c.Props.Count > 3 ? c.Props[3] as string : null }).ToList();
            Func<long, string, IEnumerable<FbxNode>> childrenOf = (id, kind) => links.Where(l => l.parent == id && objects.ContainsKey(l.child) && objects[l.child].Name == kind).Select(l => objects[l.child]);

            var nodes = new Dictionary<long, SceneNode> { { 0, scene.RootNode } };
            foreach (var model in objects.Values.Where(o => o.Name == "Model"))
            {
                long id = Convert.ToInt64(model.Props[0]);
                var node = new SceneNode
                {
                    Name = Name(model),
                    AttributeType = model.Props.Count > 2 ? model.Props[2] as string : null,
                    CategoryName = Property(model, "Category")?.Props.Last() as string,
                    FamilyName = Property(model, "Family")?.Props.Last() as string,
                    Transform3D = Matrix.Compose(Triple(model, "Lcl Translation", 0), Triple(model, "Lcl Rotation", 0), Triple(model, "Lcl Scaling", 1)),
                    GeometryTransform3D = Matrix.Compose(Triple(model, "GeometricTranslation", 0), Triple(model, "GeometricRotation", 0), Triple(model, "GeometricScaling", 1)),
                };
                var geometry = childrenOf(id, "Geometry").FirstOrDefault();
                if (geometry != null) node.Mesh = ReadMesh(geometry);
                var light = childrenOf(id, "NodeAttribute").FirstOrDefault(a => a.Props.Count > 2 && (a.Props[2] as string) == "Light");
                if (light != null)
                    node.Light = new Light
                    {
                        Type = (LightType)(int)Number(Property(light, "LightType"), 0, 0),
                        Colour = Color(Property(light, "Color"), new Vector3(1, 1, 1)),
                        Intensity = Number(Property(light, "Intensity"), 0, 100),
                        Range = Number(Property(light, "FarAttenuationEnd"), 0, 0),
                        OuterAngle = Number(Property(light, "OuterAngle"), 0, 45),
                    };
                foreach (var m in childrenOf(id, "Material"))
                {
                    long mid = Convert.ToInt64(m.Props[0]);
                    var mat = new MaterialWrap { Name = Name(m), Diffuse = Color(Property(m, "DiffuseColor") ?? Property(m, "Diffuse"), new Vector3(0.8, 0.8, 0.8)) };
                    var opacity = Property(m, "Opacity");
                    mat.Transparent = opacity != null ? 1 - Number(opacity, 0, 1) : Number(Property(m, "TransparencyFactor"), 0, 0);
                    mat.BumpAmount = Number(Property(m, "BumpFactor"), 0, 1);
                    foreach (var l in links.Where(l => l.parent == mid && objects.ContainsKey(l.child) && objects[l.child].Name == "Texture"))
                    {
                        var tex = objects[l.child];
                        string file = tex.Child("RelativeFilename")?.Props.FirstOrDefault() as string ?? tex.Child("FileName")?.Props.FirstOrDefault() as string;
                        if (l.prop == "DiffuseColor") { mat.DiffuseTexture = file; var s = Color(Property(tex, "Scaling"), new Vector3(1, 1, 1)); mat.Scale = new Vector(s.X, s.Y); }
                        else if (l.prop == "NormalMap" || l.prop == "Bump") { mat.BumpTexture = file; mat.isNormalMap = l.prop == "NormalMap"; }
                    }
                    node.Materials.Add(mat);
                }
                nodes[id] = node;
            }
            foreach (var pair in nodes.Where(n => n.Key != 0))
            {
                var link = links.FirstOrDefault(l => l.child == pair.Key && nodes.ContainsKey(l.parent));
                var parent = link == null ? scene.RootNode : nodes[link.parent];
                pair.Value.Parent = parent == scene.RootNode ? null : parent;
                parent.ChildNodes.Add(pair.Value);
            }
            return scene;
        }

        static string Name(FbxNode o)
        {
            string n = o.Props.Count > 1 ? o.Props[1] as string ?? "" : "";
            int i = n.IndexOf("::", StringComparison.Ordinal);
            return i >= 0 ? n.Substring(i + 2) : n;
        }

        /// <summary>The P entry of Properties70 with that name.</summary>
        static FbxNode Property(FbxNode o, string name)
        {
            return o?.Child("Properties70")?.Children.FirstOrDefault(p => p.Props.Count > 0 && (p.Props[0] as string) == name);
        }

        /// <summary>The index-th value after a P entry's name, type, label and flags.</summary>
        static double Number(FbxNode p, int index, double dflt)
        {
            return p != null && p.Props.Count > 4 + index ? Convert.ToDouble(p.Props[4 + index]) : dflt;
        }

        static Vector3 Color(FbxNode p, Vector3 dflt)
        {
            return p != null && p.Props.Count > 6 ? new Vector3(Number(p, 0, 0), Number(p, 1, 0), Number(p, 2, 0)) : dflt;
        }

        static double[] Triple(FbxNode model, string name, double dflt)
        {
            var p = Property(model, name);
            return new[] { Number(p, 0, dflt), Number(p, 1, dflt), Number(p, 2, dflt) };
        }

        /// <summary>Control points, polygons (ends marked by a negative index -i-1) as triangle fans, materials and UVs.</summary>
        static Mesh ReadMesh(FbxNode g)
        {
            var v = g.Array("Vertices");
            var mesh = new Mesh { Vertices = Enumerable.Range(0, v.Length / 3).Select(i => new Vector3(v[i * 3], v[i * 3 + 1], v[i * 3 + 2])).ToArray() };
            var index = g.Array("PolygonVertexIndex").Select(d => (int)d).ToArray();
            // Only the first LayerElementUV is read, so a mesh with several UV sets exposes just
            // that one, while the FBX SDK gives every set.
            var uvLayer = g.Child("LayerElementUV");
            var uv = uvLayer?.Array("UV");
            var uvIndex = uvLayer?.Array("UVIndex");
            // Any mapping other than ByControlPoint is indexed as if it were ByPolygonVertex.
            // ByPolygon or AllSame UV layers, which the FBX SDK maps per polygon or once for the
            // whole mesh, therefore read the wrong entries here.
            bool uvByPolygonVertex = (uvLayer?.Child("MappingInformationType")?.Props.FirstOrDefault() as string) != "ByControlPoint";
            bool uvIndexed = (uvLayer?.Child("ReferenceInformationType")?.Props.FirstOrDefault() as string) == "IndexToDirect";
            var matLayer = g.Child("LayerElementMaterial");
            var mats = matLayer?.Array("Materials");
            bool matByPolygon = (matLayer?.Child("MappingInformationType")?.Props.FirstOrDefault() as string) == "ByPolygon";

            var polys = new List<Polygon>();
            var matIds = new List<int>();
            var corners = new List<double[]>();
            int start = 0, polygon = 0;
            for (int i = 0; i < index.Length; i++)
            {
                if (index[i] >= 0) continue;
                // corner k of this polygon: control point and UV
                Func<int, int> point = k => start + k == i ? -index[i] - 1 : index[start + k];
                Func<int, double[]> cornerUV = k =>
                {
                    if (uv == null) return null;
                    int at = uvByPolygonVertex ? start + k : point(k);
                    if (uvIndexed) at = (int)uvIndex[at];
                    return new[] { uv[at * 2], uv[at * 2 + 1] };
                };
                for (int k = 1; k + 1 <= i - start; k++)
                {
                    polys.Add(new Polygon { Indices = new[] { point(0), point(k), point(k + 1) } });
                    matIds.Add(mats == null || mats.Length == 0 ? 0 : (int)mats[matByPolygon && polygon < mats.Length ? polygon : 0]);
                    corners.Add(cornerUV(0)); corners.Add(cornerUV(k)); corners.Add(cornerUV(k + 1));
                }
                start = i + 1;
                polygon++;
            }
            mesh.Polygons = polys.ToArray();
            mesh.MaterialIDs = matIds.ToArray();
            mesh.cornerUVs = uv == null ? null : corners.ToArray();
            return mesh;
        }
    }

    /// <summary>A node of an ASCII FBX file: "Name: value, value, ... { children }".</summary>
    class FbxNode
    {
        public string Name;
        public List<object> Props = new List<object>();
        public List<FbxNode> Children = new List<FbxNode>();

        public FbxNode Child(string name) => Children.FirstOrDefault(c => c.Name == name);

        /// <summary>The numbers of an array property ("Vertices: *24 { a: ... }"); empty when it has none.</summary>
        public double[] Array(string name) => (Child(name)?.Child("a")?.Props ?? new List<object>()).Select(Convert.ToDouble).ToArray();

        public static FbxNode Read(string path)
        {
            string text = File.ReadAllText(path);
            if (text.StartsWith("Kaydara FBX Binary", StringComparison.Ordinal))
                throw new InvalidDataException("Binary FBX is not read here: " + path);
            int p = 0;
            var root = new FbxNode { Name = "" };
            while (true)
            {
                var n = ReadNode(text, ref p);
                if (n == null) break;
                root.Children.Add(n);
            }
            if (root.Child("Objects") == null)
                throw new InvalidDataException("Not an ASCII FBX file: " + path);
            return root;
        }

        static void Skip(string s, ref int p, bool newLines)
        {
            while (p < s.Length)
            {
                if (s[p] == ';') { while (p < s.Length && s[p] != '\n') p++; }
                else if (s[p] == ' ' || s[p] == '\t' || s[p] == '\r' || (newLines && s[p] == '\n')) p++;
                else break;
            }
        }

        static FbxNode ReadNode(string s, ref int p)
        {
            Skip(s, ref p, true);
            if (p >= s.Length || s[p] == '}') return null;
            int colon = s.IndexOf(':', p);
            if (colon < 0) return null;
            var node = new FbxNode { Name = s.Substring(p, colon - p).Trim() };
            p = colon + 1;
            Skip(s, ref p, false);
            while (p < s.Length && s[p] != '{' && s[p] != '\n')
            {
                node.Props.Add(ReadValue(s, ref p));
                Skip(s, ref p, false);
                if (p < s.Length && s[p] == ',') { p++; Skip(s, ref p, true); }
            }
            if (p < s.Length && s[p] == '{')
            {
                p++;
                FbxNode child;
                while ((child = ReadNode(s, ref p)) != null) node.Children.Add(child);
                Skip(s, ref p, true);
                if (p < s.Length && s[p] == '}') p++;
            }
            return node;
        }

        static object ReadValue(string s, ref int p)
        {
            if (s[p] == '"')
            {
                int end = s.IndexOf('"', p + 1);
                string v = s.Substring(p + 1, end - p - 1).Replace("&quot;", "\"");
                p = end + 1;
                return v;
            }
            int b = p;
            while (p < s.Length && ",{\n\r".IndexOf(s[p]) < 0) p++;
            string t = s.Substring(b, p - b).Trim();
            if (t.StartsWith("*", StringComparison.Ordinal)) return t;
            long l;
            if (long.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out l))
                return l;
            double d;
            return double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? (object)d : t;
        }
    }
}
