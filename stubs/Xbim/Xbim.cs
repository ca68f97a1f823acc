// Stand-in for Xbim.Essentials (not served by any registry): the in-memory IFC model (IfcStore) with its
// entity collection, transactions and the writers of IFC files (STEP physical file, ISO 10303-21, and a
// plain ifcXML), for the members that the IFC exporter (src/ExportIFC) calls. Entities list their attributes in schema order
// (Ifc2x3.cs, Ifc4.cs); the writers walk them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xbim.Common;
using Xbim.Common.Step21;
using Xbim.IO;

namespace Xbim.Common
{
    /// <summary>A value of an EXPRESS defined type (IfcLabel, IfcLengthMeasure...).</summary>
    public interface IExpressValue
    {
        string TypeName { get; }
        object Value { get; }
    }

    public interface IRootEntity
    {
        string GlobalId { get; set; }
        void SetOwnerHistory(PersistEntity ownerHistory);
    }

    public interface IEntityFactory
    {
        string SchemaName { get; }
        PersistEntity NewOwnerHistory(Xbim.Ifc.IfcStore store, XbimEditorCredentials editor);
    }

    public interface IModel
    {
        IEntityCollection Instances { get; }
    }

    public interface IEntityCollection
    {
        T New<T>(Action<T> init = null) where T : PersistEntity, new();
        IEnumerable<T> OfType<T>();
        IEnumerable<T> Where<T>(Func<T, bool> condition);
        T FirstOrDefault<T>(Func<T, bool> condition);
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
    }

    /// <summary>Who writes the model: the owner history of its new roots names them.</summary>
    public class XbimEditorCredentials
    {
        public string ApplicationDevelopersName;
        public string ApplicationFullName;
        public string ApplicationIdentifier;
        public string ApplicationVersion;
        public string EditorsFamilyName;
        public string EditorsGivenName;
        public string EditorsOrganisationName;
    }

    /// <summary>A list attribute (SET/LIST) of an entity; GetAt makes the inner lists of a list of lists up to i.</summary>
    public class ItemSet<T> : List<T>
    {
        public T GetAt(int i)
        {
            while (Count <= i)
                Add(Activator.CreateInstance<T>());
            return this[i];
        }
    }

    /// <summary>An entity instance of a model: its label (#n) and its attributes in schema order.</summary>
    public abstract class PersistEntity
    {
        public int EntityLabel { get; internal set; }
        public IModel Model { get; internal set; }

        /// <summary>Appends the entity's explicit attributes, base entity's first.</summary>
        protected virtual void Attributes(List<object> a) { }

        /// <summary>A derived attribute ('*' in a STEP file).</summary>
        protected static readonly object Derived = new DerivedValue();
        /// <summary>An optional list: unset ('$') while empty.</summary>
        protected static object Optional<T>(ItemSet<T> list) { return list.Count == 0 ? null : list; }
        /// <summary>A value of a SELECT attribute: written with its type name, IFCLABEL('x').</summary>
        protected static object Typed(IExpressValue value) { return value == null ? null : new TypedValue { value = value }; }

        internal List<object> GetAttributes()
        {
            var a = new List<object>();
            Attributes(a);
            return a;
        }

        internal sealed class DerivedValue { }
        internal sealed class TypedValue { public IExpressValue value; }
    }
}

namespace Xbim.Common.Step21
{
    public enum XbimSchemaVersion { Ifc2X3, Ifc4 }
}

namespace Xbim.IO
{
    public enum XbimStoreType { InMemoryModel }

    public enum StorageType { Invalid = 0, Ifc = 2, IfcXml = 64 }
}

namespace Xbim.Ifc
{
    /// <summary>An IFC model held in memory, saved as an IFC (STEP) or ifcXML file.</summary>
    public class IfcStore : IModel, IEntityCollection, IDisposable
    {
        readonly List<PersistEntity> instances = new List<PersistEntity>();
        readonly IEntityFactory factory;
        readonly XbimEditorCredentials editor;
        PersistEntity ownerHistory;
        int nextLabel = 1;

        /// <summary>Seconds since 1970 (UTC) when the store was made: the creation date of its owner history.</summary>
        public readonly long CreationTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        IfcStore(XbimSchemaVersion schema, XbimEditorCredentials editor)
        {
            factory = schema == XbimSchemaVersion.Ifc4 ? (IEntityFactory)new Xbim.Ifc4.EntityFactoryIfc4() : new Xbim.Ifc2x3.EntityFactoryIfc2x3();
            this.editor = editor;
        }

        public static IfcStore Create(XbimEditorCredentials editorDetails, XbimSchemaVersion ifcVersion, XbimStoreType storageType)
        {
            return new IfcStore(ifcVersion, editorDetails);
        }

        public IEntityCollection Instances => this;
        /// <summary>The instances of this model and of the models it federates (none here).</summary>
        public IEntityCollection FederatedInstances => this;

        /// <summary>A new entity of the model; a root gets a new GlobalId and the editor's owner history.</summary>
        public T New<T>(Action<T> init = null) where T : PersistEntity, new()
        {
            var entity = new T { Model = this, EntityLabel = nextLabel++ };
            instances.Add(entity);
            var root = entity as IRootEntity;
            if (root != null)
            {
                root.GlobalId = NewGlobalId();
                if (ownerHistory == null && editor != null)
                    ownerHistory = factory.NewOwnerHistory(this, editor);
                if (ownerHistory != null)
                    root.SetOwnerHistory(ownerHistory);
            }
            init?.Invoke(entity);
            return entity;
        }

        public IEnumerable<T> OfType<T>() { return instances.OfType<T>(); }
        public IEnumerable<T> Where<T>(Func<T, bool> condition) { return instances.OfType<T>().Where(condition); }
        public T FirstOrDefault<T>(Func<T, bool> condition) { return instances.OfType<T>().FirstOrDefault(condition); }

        /// <summary>Entities made within a transaction that is disposed without Commit are removed again.</summary>
        public ITransaction BeginTransaction(string name)
        {
            return new Transaction(this);
        }

        class Transaction : ITransaction
        {
            readonly IfcStore store;
            readonly int start;
            bool done;

            public Transaction(IfcStore store)
            {
                this.store = store;
                start = store.instances.Count;
            }

            public void Commit() { done = true; }

            public void Dispose()
            {
                if (!done && store.instances.Count > start)
                    store.instances.RemoveRange(start, store.instances.Count - start);
            }
        }

        /// <summary>Writes the model; storageType IfcXml writes ifcXML, any other the STEP file.</summary>
        public void SaveAs(string fileName, StorageType? storageType = null)
        {
            using (var stream = new StreamWriter(fileName, false, new UTF8Encoding(false)))
            {
                if (storageType == StorageType.IfcXml)
                    WriteXml(stream);
                else
                    WriteStep(stream, Path.GetFileName(fileName));
            }
        }

        public void Dispose()
        {
            instances.Clear();
        }

        void WriteStep(TextWriter w, string name)
        {
            w.Write("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');\n");
            w.Write("FILE_NAME({0},{1},({2}),({3}),'Xbim stand-in',{4},'');\n", StepString(name),
                StepString(DateTimeOffset.FromUnixTimeSeconds(CreationTime).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                StepString(editor?.EditorsFamilyName ?? ""), StepString(editor?.EditorsOrganisationName ?? ""), StepString(editor?.ApplicationFullName ?? ""));
            w.Write("FILE_SCHEMA(('{0}'));\nENDSEC;\nDATA;\n", factory.SchemaName);
            foreach (var e in instances)
            {
                var sb = new StringBuilder();
                sb.Append('#').Append(e.EntityLabel).Append('=').Append(e.GetType().Name.ToUpperInvariant()).Append('(');
                var attrs = e.GetAttributes();
                for (int i = 0; i < attrs.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteStepValue(sb, attrs[i]);
                }
                w.Write(sb.Append(");\n").ToString());
            }
            w.Write("ENDSEC;\nEND-ISO-10303-21;\n");
        }

        static void WriteStepValue(StringBuilder sb, object v)
        {
            if (v == null) sb.Append('$');
            else if (v is PersistEntity.DerivedValue) sb.Append('*');
            else if (v is PersistEntity.TypedValue)
            {
                var t = ((PersistEntity.TypedValue)v).value;
                sb.Append(t.TypeName).Append('(');
                WriteStepValue(sb, t.Value);
                sb.Append(')');
            }
            else if (v is IExpressValue) WriteStepValue(sb, ((IExpressValue)v).Value);
            else if (v is PersistEntity) sb.Append('#').Append(((PersistEntity)v).EntityLabel);
            else if (v is string) sb.Append(StepString((string)v));
            else if (v is bool) sb.Append((bool)v ? ".T." : ".F.");
            else if (v is Enum) sb.Append('.').Append(v).Append('.');
            else if (v is double || v is float) sb.Append(StepReal(Convert.ToDouble(v)));
            else if (v is int || v is long) sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture));
            else if (v is System.Collections.IEnumerable)
            {
                sb.Append('(');
                bool first = true;
                foreach (var item in (System.Collections.IEnumerable)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteStepValue(sb, item);
                }
                sb.Append(')');
            }
            else throw new NotSupportedException("No STEP form for " + v.GetType());
        }

        /// <summary>A REAL always holds its decimal point: 1 is written "1.", 1E-05 "1.E-05".</summary>
        static string StepReal(double d)
        {
            string s = d.ToString("R", CultureInfo.InvariantCulture);
            if (s.IndexOf('.') >= 0) return s;
            int e = s.IndexOfAny(new[] { 'E', 'e' });
            return e < 0 ? s + "." : s.Insert(e, ".");
        }

        /// <summary>A STEP string: quotes doubled, backslashes doubled, characters past ASCII as \X2\hhhh\X0\.</summary>
        static string StepString(string s)
        {
            var sb = new StringBuilder("'");
            foreach (char c in s)
            {
                if (c == '\'') sb.Append("''");
                else if (c == '\\') sb.Append("\\\\");
                else if (c >= 32 && c < 127) sb.Append(c);
                else sb.AppendFormat("\\X2\\{0:X4}\\X0\\", (int)c);
            }
            return sb.Append('\'').ToString();
        }

        /// <summary>ifcXML: one element per entity (id "i&lt;label&gt;"), its attributes as child elements named by position.</summary>
        void WriteXml(TextWriter w)
        {
            using (var x = XmlWriter.Create(w, new XmlWriterSettings { Indent = true }))
            {
                x.WriteStartElement("ifcXML");
                x.WriteAttributeString("schema", factory.SchemaName);
                foreach (var e in instances)
                {
                    x.WriteStartElement(e.GetType().Name);
                    x.WriteAttributeString("id", "i" + e.EntityLabel);
                    var attrs = e.GetAttributes();
                    for (int i = 0; i < attrs.Count; i++)
                        if (attrs[i] != null && !(attrs[i] is PersistEntity.DerivedValue))
                            WriteXmlValue(x, "a" + i, attrs[i]);
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
        }

        static void WriteXmlValue(XmlWriter x, string name, object v)
        {
            x.WriteStartElement(name);
            if (v is PersistEntity.TypedValue)
            {
                var t = ((PersistEntity.TypedValue)v).value;
                x.WriteAttributeString("type", t.TypeName);
                v = t.Value;
            }
            if (v is IExpressValue) v = ((IExpressValue)v).Value;
            if (v is PersistEntity) x.WriteAttributeString("ref", "i" + ((PersistEntity)v).EntityLabel);
            else if (v is string || v is bool || v is Enum) x.WriteString(Convert.ToString(v, CultureInfo.InvariantCulture));
            else if (v is double || v is float) x.WriteString(StepReal(Convert.ToDouble(v)));
            else if (v is int || v is long) x.WriteString(Convert.ToString(v, CultureInfo.InvariantCulture));
            else foreach (var item in (System.Collections.IEnumerable)v) WriteXmlValue(x, "i", item);
            x.WriteEndElement();
        }

        const string GuidChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        /// <summary>A new IFC GlobalId: a GUID's 128 bits in 22 characters of IFC's base 64.</summary>
        static string NewGlobalId()
        {
            byte[] b = Guid.NewGuid().ToByteArray();
            // The GUID's bytes in its written order (the first three fields are little-endian in ToByteArray).
            byte[] n = { b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15] };
            var sb = new StringBuilder(22);
            sb.Append(GuidChars[n[0] >> 6]).Append(GuidChars[n[0] & 63]);
            for (int i = 1; i < 16; i += 3)
            {
                int v = (n[i] << 16) | (n[i + 1] << 8) | n[i + 2];
                sb.Append(GuidChars[(v >> 18) & 63]).Append(GuidChars[(v >> 12) & 63]).Append(GuidChars[(v >> 6) & 63]).Append(GuidChars[v & 63]);
            }
            return sb.ToString();
        }
    }
}
