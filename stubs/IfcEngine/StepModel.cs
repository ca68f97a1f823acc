// Part of the stand-in for the IFC importer (src/ImportIFC)'s native IFC engine (IfcEngine.x86_64): an IFC file (STEP physical
// file, ISO 10303-21) read into instances, with the attribute names of the IFC entities the importer asks
// for (the same order in IFC2x3 and IFC4 for these) and their inverse attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IfcEngine
{
    /// <summary>An entity instance: #Id=TYPE(Args).</summary>
    class StepInstance
    {
        public long Id;
        public string Type;
        public List<object> Args;
        public StepModel Model;
    }

    class StepRef { public long Id; }
    class StepEnum { public string Name; }
    class StepTyped { public string Type; public object Value; }

    class StepModel
    {
        public readonly Dictionary<long, StepInstance> Instances = new Dictionary<long, StepInstance>();
        /// <summary>FILE_DESCRIPTION, FILE_NAME, FILE_SCHEMA arguments.</summary>
        public readonly Dictionary<string, List<object>> Header = new Dictionary<string, List<object>>();

        // entity: (supertype, own attributes in order)
        static readonly Dictionary<string, string[]> Entities = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // inverse attribute: (entity holding the reference, its attribute)
        static readonly Dictionary<string, string[]> Inverses = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "IsDecomposedBy", new[] { "IfcRelAggregates", "RelatingObject" } },
            { "ContainsElements", new[] { "IfcRelContainedInSpatialStructure", "RelatingStructure" } },
            { "IsDefinedBy", new[] { "IfcRelDefinesByProperties", "RelatedObjects" } },
            { "StyledByItem", new[] { "IfcStyledItem", "Item" } },
        };

        static void Entity(string name, string super, string attrs)
        {
            Entities[name] = new[] { super }.Concat(attrs.Length == 0 ? new string[0] : attrs.Split(',')).ToArray();
        }

        /// <summary>
        /// The table names only the entities listed below, each with its supertype and its own
        /// attributes, while a full IFC schema defines every entity. A type missing from the table
        /// takes IfcElement's attribute order in AttributeIndex and counts as an element in
        /// IsKindOf.
        /// </summary>
        static StepModel()
        {
            Entity("IfcRoot", null, "GlobalId,OwnerHistory,Name,Description");
            Entity("IfcObjectDefinition", "IfcRoot", "");
            Entity("IfcObject", "IfcObjectDefinition", "ObjectType");
            Entity("IfcProduct", "IfcObject", "ObjectPlacement,Representation");
            Entity("IfcProject", "IfcObject", "LongName,Phase,RepresentationContexts,UnitsInContext");
            Entity("IfcSpatialStructureElement", "IfcProduct", "LongName,CompositionType");
            Entity("IfcSite", "IfcSpatialStructureElement", "RefLatitude,RefLongitude,RefElevation,LandTitleNumber,SiteAddress");
            Entity("IfcBuilding", "IfcSpatialStructureElement", "ElevationOfRefHeight,ElevationOfTerrain,BuildingAddress");
            Entity("IfcBuildingStorey", "IfcSpatialStructureElement", "Elevation");
            Entity("IfcSpace", "IfcSpatialStructureElement", "InteriorOrExteriorSpace,ElevationWithFlooring");
            Entity("IfcElement", "IfcProduct", "Tag");
            foreach (var e in new[] { "IfcBuildingElementProxy", "IfcWall", "IfcWallStandardCase", "IfcSlab", "IfcBeam", "IfcColumn", "IfcDoor", "IfcWindow",
                "IfcRoof", "IfcStair", "IfcStairFlight", "IfcRailing", "IfcCovering", "IfcPlate", "IfcMember", "IfcFooting", "IfcCurtainWall", "IfcRamp",
                "IfcFurnishingElement", "IfcFlowTerminal", "IfcFlowSegment", "IfcFlowFitting", "IfcElementAssembly", "IfcOpeningElement" })
                Entity(e, "IfcElement", "");
            Entity("IfcGrid", "IfcProduct", "UAxes,VAxes,WAxes");
            Entity("IfcAnnotation", "IfcProduct", "");
            Entity("IfcRelationship", "IfcRoot", "");
            Entity("IfcRelAggregates", "IfcRelationship", "RelatingObject,RelatedObjects");
            Entity("IfcRelContainedInSpatialStructure", "IfcRelationship", "RelatedElements,RelatingStructure");
            Entity("IfcRelDefinesByProperties", "IfcRelationship", "RelatedObjects,RelatingPropertyDefinition");
            Entity("IfcPropertySet", "IfcRoot", "HasProperties");
            Entity("IfcElementQuantity", "IfcRoot", "MethodOfMeasurement,Quantities");
            Entity("IfcPropertySingleValue", null, "Name,Description,NominalValue,Unit");
            foreach (var q in new[] { "Length", "Area", "Volume", "Count", "Weight", "Time" })
                Entity("IfcQuantity" + q, null, "Name,Description,Unit," + q + "Value");
            Entity("IfcUnitAssignment", null, "Units");
            Entity("IfcSIUnit", null, "Dimensions,UnitType,Prefix,Name");
            Entity("IfcConversionBasedUnit", null, "Dimensions,UnitType,Name,ConversionFactor");
            Entity("IfcLocalPlacement", null, "PlacementRelTo,RelativePlacement");
            Entity("IfcAxis2Placement3D", null, "Location,Axis,RefDirection");
            Entity("IfcAxis2Placement2D", null, "Location,RefDirection");
            Entity("IfcCartesianPoint", null, "Coordinates");
            Entity("IfcDirection", null, "DirectionRatios");
            Entity("IfcProductDefinitionShape", null, "Name,Description,Representations");
            Entity("IfcShapeRepresentation", null, "ContextOfItems,RepresentationIdentifier,RepresentationType,Items");
            Entity("IfcMappedItem", null, "MappingSource,MappingTarget");
            Entity("IfcRepresentationMap", null, "MappingOrigin,MappedRepresentation");
            Entity("IfcCartesianTransformationOperator3D", null, "Axis1,Axis2,LocalOrigin,Scale,Axis3");
            Entity("IfcCartesianTransformationOperator3DnonUniform", "IfcCartesianTransformationOperator3D", "Scale2,Scale3");
            Entity("IfcFacetedBrep", null, "Outer");
            Entity("IfcClosedShell", null, "CfsFaces");
            Entity("IfcFace", null, "Bounds");
            Entity("IfcFaceBound", null, "Bound,Orientation");
            Entity("IfcFaceOuterBound", "IfcFaceBound", "");
            Entity("IfcPolyLoop", null, "Polygon");
            Entity("IfcTriangulatedFaceSet", null, "Coordinates,Normals,Closed,CoordIndex,PnIndex");
            Entity("IfcCartesianPointList3D", null, "CoordList");
            Entity("IfcExtrudedAreaSolid", null, "SweptArea,Position,ExtrudedDirection,Depth");
            Entity("IfcRectangleProfileDef", null, "ProfileType,ProfileName,Position,XDim,YDim");
            Entity("IfcArbitraryClosedProfileDef", null, "ProfileType,ProfileName,OuterCurve");
            Entity("IfcPolyline", null, "Points");
            Entity("IfcStyledItem", null, "Item,Styles,Name");
            Entity("IfcPresentationStyleAssignment", null, "Styles");
            Entity("IfcSurfaceStyle", null, "Name,Side,Styles");
            Entity("IfcSurfaceStyleShading", null, "SurfaceColour,Transparency");
            Entity("IfcSurfaceStyleRendering", "IfcSurfaceStyleShading", "DiffuseColour");
            Entity("IfcColourRgb", null, "Name,Red,Green,Blue");
        }

        /// <summary>The schema's spelling of a type name written in capitals ("IFCWALL" is "IfcWall").</summary>
        public static string EntityName(string type)
        {
            var known = Entities.Keys.FirstOrDefault(k => string.Equals(k, type, StringComparison.OrdinalIgnoreCase));
            // A type missing from the table has only the letter after "Ifc" capitalised:
            // "IFCFLOWCONTROLLER" gives "IfcFlowcontroller", not the schema's "IfcFlowController".
            return known ?? "Ifc" + type.Substring(3, 1).ToUpperInvariant() + type.Substring(4).ToLowerInvariant();
        }

        public static bool IsKindOf(string type, string entity)
        {
            for (string t = type; t != null; t = Entities.TryGetValue(t, out var def) ? def[0] : null)
                if (string.Equals(t, entity, StringComparison.OrdinalIgnoreCase))
                    return true;
            // Products the table does not name are elements.
            return !Entities.ContainsKey(type) && IsKindOf("IfcElement", entity);
        }

        /// <summary>The position of a named explicit attribute in the instance's arguments; -1 when it has none.</summary>
        public static int AttributeIndex(string type, string name)
        {
            var chain = new List<string[]>();
            string t = Entities.ContainsKey(type) ? type : "IfcElement";
            for (; t != null; t = Entities[t][0])
                chain.Insert(0, Entities[t]);
            int i = 0;
            foreach (var def in chain)
                for (int a = 1; a < def.Length; a++, i++)
                    if (string.Equals(def[a], name, StringComparison.OrdinalIgnoreCase))
                        return i;
            return -1;
        }

        public object Attribute(StepInstance inst, string name)
        {
            int i = AttributeIndex(inst.Type, name);
            if (i >= 0)
                return i < inst.Args.Count ? inst.Args[i] : null;
            // Only the four names in Inverses are known as inverse attributes, where the IFC
            // schema defines many more. Any other name that is not an explicit attribute gives
            // null. Each inverse is found by scanning every instance on each call.
            string[] inverse;
            if (!Inverses.TryGetValue(name, out inverse))
                return null;
            // The instances of the named kind whose attribute refers to this one (directly or in its list).
            return Instances.Values.Where(r => IsKindOf(r.Type, inverse[0]) && Refers(Attribute(r, inverse[1]), inst.Id))
                .Select(r => (object)new StepRef { Id = r.Id }).ToList();
        }

        static bool Refers(object value, long id)
        {
            var r = value as StepRef;
            if (r != null) return r.Id == id;
            var list = value as List<object>;
            return list != null && list.Any(v => v is StepRef && ((StepRef)v).Id == id);
        }

        public StepInstance Get(object value)
        {
            var r = value as StepRef;
            StepInstance inst;
            return r != null && Instances.TryGetValue(r.Id, out inst) ? inst : null;
        }

        public StepInstance Ref(StepInstance inst, string name) => inst == null ? null : Get(Attribute(inst, name));
        public List<object> List(StepInstance inst, string name) => (inst == null ? null : Attribute(inst, name) as List<object>) ?? new List<object>();
        public double Real(StepInstance inst, string name, double dflt) { var v = inst == null ? null : Attribute(inst, name); return v == null ? dflt : Convert.ToDouble(v is StepTyped ? ((StepTyped)v).Value : v, CultureInfo.InvariantCulture); }

        /// <summary>Reads a STEP physical file; throws on a file that is not one.</summary>
        public static StepModel Read(string path)
        {
            var model = new StepModel();
            string text = File.ReadAllText(path);
            if (!text.TrimStart().StartsWith("ISO-10303-21", StringComparison.Ordinal))
                throw new InvalidDataException("Not a STEP file: " + path);
            foreach (string record in Records(text))
            {
                string r = record.Trim();
                int eq = r.IndexOf('=');
                int open = r.IndexOf('(');
                if (open < 0)
                    continue;
                if (r.StartsWith("#", StringComparison.Ordinal) && eq > 0 && eq < open)
                {
                    int p = open;
                    var inst = new StepInstance { Id = long.Parse(r.Substring(1, eq - 1).Trim(), CultureInfo.InvariantCulture), Type = r.Substring(eq + 1, open - eq - 1).Trim().ToUpperInvariant(), Model = model };
                    inst.Args = (List<object>)ParseValue(r, ref p);
                    model.Instances[inst.Id] = inst;
                }
                else
                {
                    int p = open;
                    model.Header[r.Substring(0, open).Trim().ToUpperInvariant()] = (List<object>)ParseValue(r, ref p);
                }
            }
            return model;
        }

        /// <summary>The file's records (up to each ';' outside a string), comments left out.</summary>
        static IEnumerable<string> Records(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'')
                {
                    int end = i + 1;
                    while (end < text.Length && !(text[end] == '\'' && (end + 1 >= text.Length || text[end + 1] != '\''))) end += text[end] == '\'' ? 2 : 1;
                    sb.Append(text, i, end - i + 1);
                    i = end;
                }
                else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 1;
                }
                else if (c == ';') { yield return sb.ToString(); sb.Clear(); }
                else sb.Append(c);
            }
        }

        static object ParseValue(string s, ref int p)
        {
            while (char.IsWhiteSpace(s[p])) p++;
            char c = s[p];
            if (c == '(')
            {
                var list = new List<object>();
                p++;
                while (true)
                {
                    while (char.IsWhiteSpace(s[p])) p++;
                    if (s[p] == ')') { p++; return list; }
                    list.Add(ParseValue(s, ref p));
                    while (char.IsWhiteSpace(s[p])) p++;
                    if (s[p] == ',') p++;
                }
            }
            if (c == '$' || c == '*') { p++; return null; }
            if (c == '#') { int b = ++p; while (char.IsDigit(s[p])) p++; return new StepRef { Id = long.Parse(s.Substring(b, p - b), CultureInfo.InvariantCulture) }; }
            // A LOGICAL unknown, written .U., is returned here as a StepEnum named U, not as a
            // logical value.
            if (c == '.') { int b = ++p; while (s[p] != '.') p++; p++; string e = s.Substring(b, p - b - 1); return e == "T" ? (object)true : e == "F" ? (object)false : new StepEnum { Name = e }; }
            if (c == '\'')
            {
                var sb = new StringBuilder();
                for (p++; ; p++)
                {
                    // Of the ISO 10303-21 string encodings, only \X2\…\X0\, doubled apostrophes
                    // and doubled backslashes are decoded. \X\, \X4\, \S\ and \P\ sequences stay
                    // in the text as written.
                    if (s[p] == '\'') { if (p + 1 < s.Length && s[p + 1] == '\'') { sb.Append('\''); p++; continue; } p++; break; }
                    if (s[p] == '\\' && string.CompareOrdinal(s, p, "\\X2\\", 0, 4) == 0)
                    {
                        p += 4;
                        while (string.CompareOrdinal(s, p, "\\X0\\", 0, 4) != 0) { sb.Append((char)Convert.ToInt32(s.Substring(p, 4), 16)); p += 4; }
                        p += 3;
                        continue;
                    }
                    if (s[p] == '\\' && p + 1 < s.Length && s[p + 1] == '\\') p++;
                    sb.Append(s[p]);
                }
                return sb.ToString();
            }
            if (char.IsLetter(c))
            {
                int b = p; while (char.IsLetterOrDigit(s[p]) || s[p] == '_') p++;
                string type = s.Substring(b, p - b);
                return new StepTyped { Type = type, Value = ((List<object>)ParseValue(s, ref p)).FirstOrDefault() };
            }
            {
                int b = p; while (p < s.Length && "+-.0123456789Ee".IndexOf(s[p]) >= 0) p++;
                string n = s.Substring(b, p - b);
                if (n.IndexOf('.') < 0 && n.IndexOf('E') < 0 && n.IndexOf('e') < 0) return long.Parse(n, CultureInfo.InvariantCulture);
                return double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }
    }
}
