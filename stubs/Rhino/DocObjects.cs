// Stand-in for RhinoCommon's document objects (Rhino.DocObjects, Rhino.DocObjects.Tables, Rhino.Render):
// objects with attributes (layer, colour, material source, user strings), layers, materials with bitmap
// and bump textures, render materials with their fields, block definitions and instances, lights, and
// the tables that hold them, with selection and the visible-object filter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint { None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100, InstanceReference = 0x1000, Extrusion = 0x40000000 }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }

    public class ObjectAttributes
    {
        readonly NameValueCollection userStrings = new NameValueCollection();
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public bool Visible { get; set; } = true;
        /// <summary>
        /// A null value is stored against the key in this stub and true is always returned, whereas
        /// Rhino removes the key when the value is null.
        /// </summary>
        public bool SetUserString(string key, string value) { userStrings[key] = value; return true; }
        public string GetUserString(string key) => userStrings[key];
        public UserStrings GetUserStrings() => new UserStrings(userStrings);
    }

    /// <summary>The user strings of an object; enumerating it gives their keys.</summary>
    public class UserStrings : NameValueCollection
    {
        internal UserStrings(NameValueCollection c) : base(c) { }
        public new IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)AllKeys).GetEnumerator();
    }

    public class RhinoObject
    {
        internal bool selected;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public RhinoDoc Document { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
        public string Name { get => Attributes.Name; set => Attributes.Name = value; }
        public Rhino.Render.RenderMaterial RenderMaterial { get; set; }

        public virtual ObjectType ObjectType
        {
            get
            {
                if (Geometry is Brep) return ObjectType.Brep;
                if (Geometry is Mesh) return ObjectType.Mesh;
                if (Geometry is Extrusion) return ObjectType.Extrusion;
                if (Geometry is Curve) return ObjectType.Curve;
                return ObjectType.None;
            }
        }

        /// <summary>The material the object renders with: its own (by index) or its layer's, else the default material.</summary>
        public Material GetMaterial(bool frontMaterial)
        {
            int index = Attributes.MaterialIndex;
            if (Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer && Attributes.LayerIndex >= 0)
                index = Document.Layers[Attributes.LayerIndex].RenderMaterialIndex;
            return index >= 0 && index < Document.Materials.Count ? Document.Materials[index] : new Material();
        }

        public int Select(bool on)
        {
            if (selected == on) return 0;
            selected = on;
            RhinoDoc.OnSelection(this, on);
            return 1;
        }

        /// <summary>
        /// The checkSubObjects argument is ignored here, and every selected object reports 2,
        /// whereas Rhino distinguishes 1, 2 and 3 by how the object is selected and highlighted.
        /// </summary>
        public int IsSelected(bool checkSubObjects) => selected ? 2 : 0;
    }

    public class BrepObject : RhinoObject { }
    public class MeshObject : RhinoObject { }
    public class ExtrusionObject : RhinoObject { }

    public class InstanceObject : RhinoObject
    {
        public InstanceDefinition InstanceDefinition { get; internal set; }
        public Transform InstanceXform { get; internal set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
    }

    public class LightObject : RhinoObject
    {
        public Light LightGeometry => (Light)Geometry;
        public override ObjectType ObjectType => ObjectType.Light;
    }

    public class InstanceDefinition
    {
        internal RhinoObject[] objects;
        public Guid Id { get; } = Guid.NewGuid();
        public int Index { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public RhinoObject[] GetObjects() => objects.ToArray();
    }

    public class Layer
    {
        public string Name { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public int RenderMaterialIndex { get; set; } = -1;
        public Rhino.Render.RenderMaterial RenderMaterial { get; set; }
        public int Index { get; internal set; }
    }

    public class Texture
    {
        public string FileName { get; set; }
        public Transform UvwTransform { get; set; } = Transform.Identity;
    }

    public class Material
    {
        Texture bitmap, bump;
        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.FromArgb(128, 128, 128);
        public Color SpecularColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double Shine { get; set; }
        public bool SetBitmapTexture(string filename) { bitmap = new Texture { FileName = filename }; return true; }
        public bool SetBumpTexture(string filename) { bump = new Texture { FileName = filename }; return true; }
        public Texture GetBitmapTexture() => bitmap;
        public Texture GetBumpTexture() => bump;
    }

    public class ObjectEnumeratorSettings
    {
        public bool HiddenObjects { get; set; }
        public bool VisibleFilter { get; set; }
        public bool IncludeLights { get; set; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        public RhinoObject[] RhinoObjects { get; internal set; }
        public bool Selected { get; internal set; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        public RhinoDoc Document { get; internal set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        internal T Make<T>(GeometryBase geometry, ObjectAttributes attributes) where T : RhinoObject, new()
        {
            return new T { Document = doc, Geometry = geometry, Attributes = attributes ?? new ObjectAttributes() };
        }

        Guid Add(RhinoObject obj) { objects.Add(obj); return obj.Id; }

        public Guid AddBrep(Brep brep, ObjectAttributes attributes = null) => Add(Make<BrepObject>(brep, attributes));
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes = null) => Add(Make<MeshObject>(mesh, attributes));
        public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes = null) => Add(Make<ExtrusionObject>(extrusion, attributes));

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null)
        {
            var obj = Make<InstanceObject>(null, attributes);
            obj.InstanceDefinition = doc.InstanceDefinitions[instanceDefinitionIndex];
            obj.InstanceXform = instanceXform;
            return Add(obj);
        }

        public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id);

        public bool Select(Guid objectId) => FindId(objectId)?.Select(true) == 1;

        public int UnselectAll()
        {
            int n = 0;
            foreach (var o in objects.Where(o => o.selected)) { o.selected = false; n++; }
            RhinoDoc.OnDeselectAll(doc);
            return n;
        }

        bool Shown(RhinoObject o) => o.Attributes.Visible && (o.Attributes.LayerIndex < 0 || doc.Layers[o.Attributes.LayerIndex].IsVisible);

        /// <summary>
        /// The includeGrips argument is ignored in this stub.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            return objects.Where(o => o.selected && (includeLights || !(o is LightObject))).ToList();
        }

        /// <summary>The objects the settings ask for: hidden ones only with HiddenObjects, those on hidden layers left out with VisibleFilter.</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            return objects.Where(o => (settings.IncludeLights || !(o is LightObject))
                && (settings.HiddenObjects || o.Attributes.Visible)
                && (!settings.VisibleFilter || Shown(o))).ToList();
        }

        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void AddLight(LightObject light) => objects.Add(light);
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> layers = new List<Layer> { new Layer { Name = "Default" } };
        public int Count => layers.Count;
        public Layer this[int index] => layers[index];
        public int Add(Layer layer) { layer.Index = layers.Count; layers.Add(layer); return layer.Index; }
        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable
    {
        readonly List<Material> materials = new List<Material>();
        public int Count => materials.Count;
        public Material this[int index] => materials[index];
        public int Add(Material material) { materials.Add(material); return materials.Count - 1; }
    }

    public class InstanceDefinitionTable
    {
        readonly RhinoDoc doc;
        readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { this.doc = doc; }
        public InstanceDefinition this[int index] => definitions[index];
        public int Count => definitions.Count;

        /// <summary>A block definition of the geometry given, placed relative to basePoint.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var attrs = attributes?.ToList();
            var objs = geometry.Select((g, i) =>
            {
                var a = attrs != null && i < attrs.Count ? attrs[i] : new ObjectAttributes();
                if (g is Brep) return (RhinoObject)doc.Objects.Make<BrepObject>(g, a);
                if (g is Extrusion) return doc.Objects.Make<ExtrusionObject>(g, a);
                return doc.Objects.Make<MeshObject>(g, a);
            }).ToArray();
            var def = new InstanceDefinition { Name = name, Description = description, Index = definitions.Count, objects = objs };
            definitions.Add(def);
            return def.Index;
        }
    }

    public class LightTable : IEnumerable<LightObject>
    {
        readonly RhinoDoc doc;
        readonly List<LightObject> lights = new List<LightObject>();
        internal LightTable(RhinoDoc doc) { this.doc = doc; }
        public int Count => lights.Count;

        /// <summary>Adds a light; it is also one of the document's objects (enumerated only when lights are asked for).</summary>
        public int Add(Light light)
        {
            var obj = doc.Objects.Make<LightObject>(light, new ObjectAttributes { Name = light.Name });
            lights.Add(obj);
            doc.Objects.AddLight(obj);
            return lights.Count - 1;
        }

        public IEnumerator<LightObject> GetEnumerator() => lights.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Render.Fields
{
    /// <summary>A render content's named fields (colours, numbers, strings).</summary>
    public class FieldDictionary
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Set(string name, Color value) => values[name] = value;
        public void Set(string name, double value) => values[name] = value;
        public bool TryGetValue<T>(string fieldName, out T value)
        {
            object v;
            if (values.TryGetValue(fieldName, out v) && v is T)
            {
                value = (T)v;
                return true;
            }
            value = default(T);
            return false;
        }
    }
}

namespace Rhino.Render
{
    public class RenderMaterial
    {
        public string Name { get; set; }
        public Rhino.Render.Fields.FieldDictionary Fields { get; } = new Rhino.Render.Fields.FieldDictionary();
    }
}
