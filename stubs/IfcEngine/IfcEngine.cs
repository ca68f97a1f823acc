// Stand-in for the IFC importer (src/ImportIFC)'s native IFC engine (the P/Invoke class IfcEngine.x86_64; no registry serves
// the engine): the calls the importer makes, over an IFC file read by StepModel. Handles are numbers:
// a model, an instance (its #id, with the model in the upper bits), an entity, an aggregate; strings come
// back as unmanaged UTF-16 strings, freed by cleanMemory or when the model closes. Geometry (Geometry.cs)
// is the triangles of a product's faceted breps, triangulated face sets, extruded profiles and mapped
// items, placed, in the file's length unit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace IfcEngine
{
    public static partial class x86_64
    {
        public const long sdaiAGGR = 2, sdaiINSTANCE = 6, sdaiINTEGER = 7, sdaiREAL = 9, sdaiUNICODE = 11;

        class Open
        {
            public StepModel Model;
            public List<IntPtr> Strings = new List<IntPtr>();
            public List<List<object>> Aggregates = new List<List<object>>();
            public List<string> Entities = new List<string>();
            public float[] Vertices;
            public int[] Indices;
        }

        static readonly Dictionary<long, Open> models = new Dictionary<long, Open>();
        static long nextModel = 1;
        const int ModelShift = 40;

        static string Name(byte[] unicode) => Encoding.Unicode.GetString(unicode).TrimEnd('\0');

        /// <summary>Opens an IFC file (the name in UTF-16); 0 when it cannot be read.</summary>
        public static long sdaiOpenModelBN(long repository, byte[] fileName, byte[] schemaName)
        {
            try
            {
                lock (models)
                {
                    long handle = nextModel++;
                    models[handle] = new Open { Model = StepModel.Read(Name(fileName)) };
                    return handle;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static void sdaiCloseModel(long model)
        {
            Open open;
            lock (models)
                if (models.TryGetValue(model, out open))
                {
                    cleanMemory(model, 0);
                    models.Remove(model);
                }
        }

        /// <summary>Frees the strings handed out for the model.</summary>
        public static void cleanMemory(long model, long mode)
        {
            Open open;
            if (!models.TryGetValue(model, out open)) return;
            foreach (var p in open.Strings) Marshal.FreeHGlobal(p);
            open.Strings.Clear();
        }

        static Open ModelOf(long handle) { Open open; return models.TryGetValue(handle >> ModelShift, out open) ? open : null; }
        static long Handle(long model, long id) => (model << ModelShift) | id;
        static StepInstance Instance(long handle) { var open = ModelOf(handle); StepInstance inst = null; open?.Model.Instances.TryGetValue(handle & ((1L << ModelShift) - 1), out inst); return inst; }

        static long Aggregate(long model, List<object> values)
        {
            var open = models[model];
            open.Aggregates.Add(values);
            return Handle(model, open.Aggregates.Count) | (1L << (ModelShift - 1));
        }

        static List<object> AggregateOf(long handle)
        {
            var open = ModelOf(handle);
            int i = (int)(handle & ((1L << (ModelShift - 1)) - 1)) - 1;
            return open != null && (handle & (1L << (ModelShift - 1))) != 0 && i >= 0 && i < open.Aggregates.Count ? open.Aggregates[i] : null;
        }

        /// <summary>The instances of an entity and of its subtypes.</summary>
        public static long sdaiGetEntityExtentBN(long model, byte[] entityName)
        {
            string entity = Name(entityName);
            var found = models[model].Model.Instances.Values.Where(i => StepModel.IsKindOf(StepModel.EntityName(i.Type), entity)).OrderBy(i => i.Id)
                .Select(i => (object)new StepRef { Id = i.Id }).ToList();
            return Aggregate(model, found);
        }

        public static long sdaiGetMemberCount(long aggregate) => AggregateOf(aggregate)?.Count ?? 0;

        public static void engiGetAggrElement(long aggregate, long index, long valueType, out long value)
        {
            var list = AggregateOf(aggregate);
            var r = list != null && index < list.Count ? list[(int)index] as StepRef : null;
            value = r == null ? 0 : Handle(aggregate >> ModelShift, r.Id);
        }

        public static void engiGetAggrElement(long aggregate, long index, long valueType, out double value)
        {
            var list = AggregateOf(aggregate);
            object v = list != null && index < list.Count ? list[(int)index] : null;
            value = v == null ? 0 : Convert.ToDouble(v is StepTyped ? ((StepTyped)v).Value : v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An attribute by name (explicit or inverse): an aggregate as sdaiAGGR, an instance as sdaiINSTANCE (handles),
        /// anything else as its text when asked as sdaiUNICODE (strings, numbers, enumerations without their dots,
        /// typed values as their value). Zero when it is unset or not of the kind asked for.
        /// </summary>
        public static void sdaiGetAttrBN(long instance, byte[] attributeName, long valueType, out IntPtr value)
        {
            value = IntPtr.Zero;
            var inst = Instance(instance);
            if (inst == null) return;
            long model = instance >> ModelShift;
            object v = inst.Model.Attribute(inst, Name(attributeName));
            if (v == null) return;
            if (v is List<object>) { if (valueType == sdaiAGGR) value = new IntPtr(Aggregate(model, (List<object>)v)); }
            else if (v is StepRef) { if (valueType == sdaiINSTANCE) value = new IntPtr(Handle(model, ((StepRef)v).Id)); }
            else if (valueType == sdaiUNICODE) value = String(model, Text(v));
        }

        static string Text(object v)
        {
            if (v is StepTyped) return Text(((StepTyped)v).Value);
            if (v is StepEnum) return ((StepEnum)v).Name;
            if (v is bool) return (bool)v ? "T" : "F";
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        static IntPtr String(long model, string s)
        {
            var p = Marshal.StringToHGlobalUni(s);
            models[model].Strings.Add(p);
            return p;
        }

        static long Entity(long model, string name)
        {
            var list = models[model].Entities;
            string canonical = StepModel.EntityName(name.ToUpperInvariant());
            int i = list.IndexOf(canonical);
            if (i < 0) { list.Add(canonical); i = list.Count - 1; }
            return Handle(model, i + 1);
        }

        public static long sdaiGetInstanceType(long instance)
        {
            var inst = Instance(instance);
            return inst == null ? 0 : Entity(instance >> ModelShift, inst.Type);
        }

        public static long sdaiGetEntity(long model, byte[] entityName) => Entity(model, Name(entityName));

        public static void engiGetEntityName(long entity, long valueType, out IntPtr name)
        {
            long model = entity >> ModelShift;
            name = String(model, models[model].Entities[(int)(entity & ((1L << ModelShift) - 1)) - 1]);
        }

        /// <summary>
        /// A header field: 0 description (by index), 1 implementation level, 2 file name, 3 time stamp,
        /// 4 author (by index), 5 organisation (by index), 6 preprocessor version, 7 originating system,
        /// 8 authorisation, 9 schema (by index). 0 when there is one, else 1.
        /// </summary>
        public static long GetSPFFHeaderItem(long model, long itemIndex, long itemSubIndex, long valueType, out IntPtr value)
        {
            value = IntPtr.Zero;
            var h = models[model].Model.Header;
            List<object> args;
            object v = null;
            switch (itemIndex)
            {
                case 0: if (h.TryGetValue("FILE_DESCRIPTION", out args)) v = Item(args, 0, itemSubIndex); break;
                case 1: if (h.TryGetValue("FILE_DESCRIPTION", out args)) v = Item(args, 1, -1); break;
                case 9: if (h.TryGetValue("FILE_SCHEMA", out args)) v = Item(args, 0, itemSubIndex); break;
                default:
                    if (h.TryGetValue("FILE_NAME", out args))
                    {
                        int field = new[] { -1, -1, 0, 1, 2, 3, 4, 5, 6 }[itemIndex];
                        v = Item(args, field, itemIndex == 4 || itemIndex == 5 ? itemSubIndex : -1);
                    }
                    break;
            }
            if (v == null) return 1;
            value = String(model, Text(v));
            return 0;
        }

        static object Item(List<object> args, int field, long sub)
        {
            object v = field < args.Count ? args[field] : null;
            if (sub < 0) return v;
            var list = v as List<object>;
            return list != null && sub < list.Count ? list[(int)sub] : null;
        }
    }
}
