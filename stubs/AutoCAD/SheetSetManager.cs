// Stand-in for the AutoCAD Sheet Set Manager's COM components (ACSMCOMPONENTS23Lib): the sheet sets open
// in this session, their subsets and sheets (each sheet names a layout of a drawing file). A sheet set
// file here is the stand-in's own XML (the real .dst format is not read):
//   <SheetSet name="..."><Subset name="..."><Sheet name="..." number="..." handle="..." layout="..." file="..."/></Subset></SheetSet>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace ACSMCOMPONENTS23Lib
{
    public interface IAcSmComponent
    {
        string GetTypeName();
        string GetName();
    }

    public interface IAcSmEnumComponent
    {
        IAcSmComponent Next();
    }

    public interface IAcSmEnumDatabase
    {
        AcSmDatabase Next();
        void Reset();
    }

    class ListEnumerator<T> : IAcSmEnumComponent, IAcSmEnumDatabase where T : class
    {
        readonly List<T> items;
        int next;
        public ListEnumerator(IEnumerable<T> items) { this.items = items.ToList(); }
        public T NextItem() { return next < items.Count ? items[next++] : null; }
        IAcSmComponent IAcSmEnumComponent.Next() { return NextItem() as IAcSmComponent; }
        AcSmDatabase IAcSmEnumDatabase.Next() { return NextItem() as AcSmDatabase; }
        public void Reset() { next = 0; }
    }

    /// <summary>The session's sheet set manager: every instance sees the same open sheet sets.</summary>
    public class AcSmSheetSetMgr
    {
        static readonly List<AcSmDatabase> open = new List<AcSmDatabase>();

        public IAcSmEnumDatabase GetDatabaseEnumerator()
        {
            lock (open) return new ListEnumerator<AcSmDatabase>(open);
        }

        public AcSmDatabase OpenDatabase(string filename, bool bFailIfAlreadyOpen = true)
        {
            string full = Path.GetFullPath(filename);
            lock (open)
            {
                var already = open.FirstOrDefault(d => string.Equals(d.GetFileName(), full, StringComparison.OrdinalIgnoreCase));
                if (already != null)
                {
                    if (bFailIfAlreadyOpen) throw new COMException("The sheet set is already open", unchecked((int)0x80004005));
                    return already;
                }
                var db = new AcSmDatabase(full, XElement.Load(full));
                open.Add(db);
                return db;
            }
        }

        public void Close(AcSmDatabase database)
        {
            lock (open) open.Remove(database);
        }
    }

    public class AcSmDatabase
    {
        readonly string file;
        readonly AcSmSheetSet sheetSet;
        internal AcSmDatabase(string file, XElement root) { this.file = file; sheetSet = new AcSmSheetSet(root); }
        public string GetFileName() { return file; }
        public string GetName() { return sheetSet.GetName(); }
        public AcSmSheetSet GetSheetSet() { return sheetSet; }
    }

    /// <summary>A sheet set or subset: a named list of subsets and sheets.</summary>
    public abstract class AcSmComponentList
    {
        readonly string name;
        readonly List<IAcSmComponent> items;

        internal AcSmComponentList(XElement e)
        {
            name = (string)e.Attribute("name") ?? "";
            items = e.Elements().Select(x => x.Name.LocalName == "Subset" ? (IAcSmComponent)new AcSmSubset(x) : new AcSmSheet(x)).ToList();
        }

        public string GetName() { return name; }
        public IAcSmEnumComponent GetSheetEnumerator() { return new ListEnumerator<IAcSmComponent>(items); }
    }

    public class AcSmSheetSet : AcSmComponentList
    {
        internal AcSmSheetSet(XElement e) : base(e) { }
    }

    public class AcSmSubset : AcSmComponentList, IAcSmComponent
    {
        internal AcSmSubset(XElement e) : base(e) { }
        public string GetTypeName() { return "AcSmSubset"; }
    }

    public class AcSmObjectId
    {
        readonly string handle;
        internal AcSmObjectId(string handle) { this.handle = handle; }
        public string GetHandle() { return handle; }
    }

    public class AcSmAcDbLayoutReference
    {
        readonly string name, file;
        internal AcSmAcDbLayoutReference(string name, string file) { this.name = name; this.file = file; }
        public string GetName() { return name; }
        public string GetFileName() { return file; }
    }

    public class AcSmSheet : IAcSmComponent
    {
        readonly XElement e;
        internal AcSmSheet(XElement e) { this.e = e; }
        public string GetTypeName() { return "AcSmSheet"; }
        public string GetName() { return (string)e.Attribute("name") ?? ""; }
        public string GetNumber() { return (string)e.Attribute("number") ?? ""; }
        public AcSmObjectId GetObjectId() { return new AcSmObjectId((string)e.Attribute("handle") ?? ""); }
        public AcSmAcDbLayoutReference GetLayout() { return new AcSmAcDbLayoutReference((string)e.Attribute("layout") ?? "", (string)e.Attribute("file") ?? ""); }
    }
}
