/*
 * Builds small DWF packages on disk, each a header followed by a zip of XML entries. Each package
 * is parsed with dwf.DWFPackage into a SQLite database through dwf.ObjectDBWriter, and the
 * database is then queried. Properties and Parent read rows keyed by vim.Hash.Int of an element
 * id, so the checks cover property inheritance from referenced sets, shared sets, parent links and
 * the scene hierarchy. Variants of the entries cover a package found through relationship files,
 * skipped classes, nested shared sets, file handles being released, and a missing section entry
 * that leaves the database empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using Xunit;

namespace Core.Tests.Projects
{
    public class DwfTests
    {
        /// <summary>
        /// The manifest names its resources with a leading backslash, with no leading separator, or
        /// with a leading slash, and some use backslash separators. The entries are stored under
        /// plain forward-slash paths, so each spelling has to resolve to the same entry.
        /// </summary>
        const string Manifest =
            "<dwf:Manifest xmlns:dwf='DWF-Manifest:6.0' version='6.0' objectId='m1'>" +
            "<dwf:Contents><dwf:Content href='\\content.xml'/></dwf:Contents>" +
            "<dwf:Sections><dwf:Section type='com.autodesk.dwf.eModel' name='s1'><dwf:Toc>" +
            "<dwf:Resource role='descriptor' href='s1/descriptor.xml'/>" +
            "<dwf:Resource role='object definition' href='\\s1\\objectdefinition.xml'/>" +
            "<dwf:Resource role='content definition' href='/s1/contentdefinition.xml'/>" +
            "</dwf:Toc></dwf:Section></dwf:Sections></dwf:Manifest>";

        // Instance I2 comes before I1, which lists it as a child; O1 inherits P1's General/Phase, its own General/Name wins.
        const string ObjectDefinition =
            "<dwf:SpaceObjectDefinition xmlns:dwf='DWF-ObjectDefinition:7.0' version='7.0'>" +
            "<dwf:Properties id='P1'><dwf:Property category='Identity' name='Material' value='Steel'/>" +
            "<dwf:Property category='General' name='Phase' value='New'/><dwf:Property category='General' name='Name' value='Old'/></dwf:Properties>" +
            "<dwf:Objects><dwf:Object id='O1'><dwf:Properties refs='P1'>" +
            "<dwf:Property category='General' name='Name' value='Wall 1'/></dwf:Properties></dwf:Object></dwf:Objects>" +
            "<dwf:Instances><dwf:Instance id='I2' object='O1'/><dwf:Instance id='I1' object='O1' children='I2'/></dwf:Instances>" +
            "</dwf:SpaceObjectDefinition>";

        // G1 takes its entity's properties, and both take the shared set they refer to.
        const string GlobalContent =
            "<eCommon:Content xmlns:eCommon='DWF-Content:7.0' version='7.0'>" +
            "<eCommon:SharedProperties><eCommon:Properties id='S1'><eCommon:Property category='Shared' name='Fire' value='60'/></eCommon:Properties></eCommon:SharedProperties>" +
            "<eCommon:Entities><eCommon:Entity id='E1' refs='S1'><eCommon:Property category='Type' name='Family' value='Door'/></eCommon:Entity></eCommon:Entities>" +
            "<eCommon:Objects><eCommon:Object id='G1' entityRef='E1' refs='S1'><eCommon:Property category='Global' name='Level' value='L2'/></eCommon:Object></eCommon:Objects>" +
            "</eCommon:Content>";

        /// <summary>
        /// Instance R1 points at G1 as its renderable, which the tests read back as R1's parent
        /// properties.
        /// </summary>
        const string SectionContent =
            "<eModel:SectionContent xmlns:eModel='DWF-eModel:7.0' version='7.0'><eModel:Instances>" +
            "<eModel:Instance id='R1' renderableRef='G1'/></eModel:Instances></eModel:SectionContent>";

        /// <summary>
        /// Writes the header bytes first and the zip after them in the same file; the DWF6 tests
        /// pass a text header and the relationship test an empty one. Entry names are used as
        /// given.
        /// </summary>
        static string WritePackage(string dir, byte[] header, Dictionary<string, string> entries)
        {
            string path = Path.Combine(dir, "model.dwf");
            using (var file = File.Create(path))
            {
                file.Write(header, 0, header.Length);
                using (var zip = new ZipOutputStream(file))
                {
                    foreach (var e in entries)
                    {
                        zip.PutNextEntry(new ZipEntry(e.Key));
                        var bytes = Encoding.UTF8.GetBytes(e.Value);
                        zip.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// A fresh dictionary is built on each call, so a test can remove or replace entries
        /// without touching other tests.
        /// </summary>
        static Dictionary<string, string> Dwf6Entries() => new Dictionary<string, string>
        {
            ["manifest.xml"] = Manifest,
            ["s1/descriptor.xml"] = "<dwf:Space xmlns:dwf='DWF-eModel:7.0'/>",
            ["s1/objectdefinition.xml"] = ObjectDefinition,
            ["content.xml"] = GlobalContent,
            ["s1/contentdefinition.xml"] = SectionContent,
        };

        // What the viewer's property query (ralveto.Project.ViewerSceneProps, older schema) reads for one object.
        static List<string> Properties(SQLiteConnection db, string id) =>
            db.Query<Prop>("SELECT dk.Value as key, dv.Value as value, dgr.Value as 'group' FROM PropertyKeysValues pv " +
                "Inner join StringsDictionary dk on dk.Id = pv.KeyId Inner join StringsDictionary dv on dv.Id = pv.ValueId " +
                "Left join StringsDictionary dgr on dgr.Id = pv.GroupKeyId where pv.Id = ?", (long)vim.Hash.Int(id))
            .Select(p => p.group + "/" + p.key + "=" + p.value).OrderBy(s => s).ToList();

        /// <summary>
        /// Row type for Properties; sqlite-net fills it by matching the query's aliases key, value
        /// and group. A null group from the left join prints as an empty string before the slash,
        /// and the sorted strings keep the comparisons independent of row order.
        /// </summary>
        class Prop { public string key { get; set; } public string value { get; set; } public string group { get; set; } }

        /// <summary>
        /// Reads the parent-properties id stored for an element, again looked up by the hashed id;
        /// the tests compare it with Hash.Int of the element they expect as parent.
        /// </summary>
        static long Parent(SQLiteConnection db, string id) =>
            db.ExecuteScalar<long>("SELECT ParentProperties FROM ObjectPropertiesHierarchy WHERE Id = ?", (long)vim.Hash.Int(id));

        [Fact]
        public void DwfPackage_FillsObjectPropertyAndHierarchyTables()
        {
            var dir = TestDir.Create();
            string package = WritePackage(dir, Encoding.ASCII.GetBytes("(DWF V06.00)"), Dwf6Entries());
            string dbPath = Path.Combine(dir, "props.db");

            // Parses every object definition in the package straight into the database file.
            new dwf.DWFPackage(package).ParseAllObjectDefinitions(new dwf.ObjectDBWriter(dbPath));

            using (var db = new SQLiteConnection(dbPath, true))
            {
                // O1's own General/Name=Wall 1 replaces P1's Name=Old, while Phase and Material
                // come from P1.
                Assert.Equal(new[] { "General/Name=Wall 1", "General/Phase=New", "Identity/Material=Steel" }, Properties(db, "O1"));
                // G1 has its own Level, takes Family from entity E1 and Fire from S1; S1 is
                // referred to by both G1 and E1, yet Fire appears once.
                Assert.Equal(new[] { "Global/Level=L2", "Shared/Fire=60", "Type/Family=Door" }, Properties(db, "G1"));
                // Instance I1's properties come from object O1, and R1's come from G1.
                Assert.Equal((long)vim.Hash.Int("O1"), Parent(db, "I1"));
                Assert.Equal((long)vim.Hash.Int("G1"), Parent(db, "R1"));
                // Only the instances and the renderable object enter the scene table, not O1 or
                // E1. I2 is listed before I1, yet it gets I1 as parent through I1's children
                // attribute.
                var scene = db.Table<ralveto.db.ObjectsInSceneHierarchy>().ToList();
                Assert.Equal(new[] { "G1", "I1", "I2", "R1" }, scene.Select(o => o.Guid).OrderBy(s => s));
                Assert.Equal((long)vim.Hash.Int("I1"), scene.Single(o => o.Guid == "I2").ParentObject);
            }
        }

        [Fact]
        public void DwfxPackage_IsFoundThroughItsRelationships()
        {
            var dir = TestDir.Create();
            var entries = Dwf6Entries();
            // The manifest moves under dwf/ and is found only through the relationship chain. The
            // root .rels points to seq.xml as a document sequence, and seq.xml's rels point to the
            // manifest as a document; seq.xml itself is not an entry.
            entries.Remove("manifest.xml");
            entries["dwf/manifest.xml"] = Manifest;
            const string rels = "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'>" +
                "<Relationship Id='r' Type='{0}' Target='{1}'/></Relationships>";
            entries["_rels/.rels"] = string.Format(rels, dwf.DwfXml.RelationshipType_DocumentSequence, "/seq.xml");
            entries["_rels/seq.xml.rels"] = string.Format(rels, dwf.DwfXml.RelationshipType_Document, "/dwf/manifest.xml");
            // With no header, the file is a plain zip.
            string package = WritePackage(dir, new byte[0], entries);
            string dbPath = Path.Combine(dir, "props.db");

            new dwf.DWFPackage(package).ParseAllObjectDefinitions(new dwf.ObjectDBWriter(dbPath));

            using (var db = new SQLiteConnection(dbPath, true))
                Assert.Equal(new[] { "General/Name=Wall 1", "General/Phase=New", "Identity/Material=Steel" }, Properties(db, "O1"));
        }

        // G1 has no properties of its own and takes two shared sets; G2 takes only the first.
        [Fact]
        public void SharedSets_TakenTogether_StayApart()
        {
            var dir = TestDir.Create();
            var entries = Dwf6Entries();
            // G1 lists two set ids separated by a space; G2 lists one.
            entries["content.xml"] = "<eCommon:Content xmlns:eCommon='DWF-Content:7.0' version='7.0'><eCommon:SharedProperties>" +
                "<eCommon:Properties id='S1'><eCommon:Property category='Shared' name='Fire' value='60'/></eCommon:Properties>" +
                "<eCommon:Properties id='S2'><eCommon:Property category='Shared' name='Sound' value='40'/></eCommon:Properties></eCommon:SharedProperties>" +
                "<eCommon:Objects><eCommon:Object id='G1' refs='S1 S2'/><eCommon:Object id='G2' refs='S1'/></eCommon:Objects></eCommon:Content>";
            string package = WritePackage(dir, Encoding.ASCII.GetBytes("(DWF V06.00)"), entries);
            string dbPath = Path.Combine(dir, "props.db");

            new dwf.DWFPackage(package).ParseAllObjectDefinitions(new dwf.ObjectDBWriter(dbPath));

            using (var db = new SQLiteConnection(dbPath, true))
            {
                // G1 holds the properties of both sets while G2 holds only S1's, so taking S2 into
                // G1 does not carry it into S1.
                Assert.Equal(new[] { "Shared/Fire=60", "Shared/Sound=40" }, Properties(db, "G1"));
                Assert.Equal(new[] { "Shared/Fire=60" }, Properties(db, "G2"));
            }
        }

        // Classes are not read: their property sets are passed over and the objects after them are read.
        [Fact]
        public void SkippedClasses_WithPropertySets_LeaveTheRestRead()
        {
            var dir = TestDir.Create();
            var entries = Dwf6Entries();
            // A Classes block with its own property set is placed before the shared sets. The
            // result for G1 equals the first test's, with no Class/Kind row.
            entries["content.xml"] = GlobalContent.Replace("<eCommon:SharedProperties>",
                "<eCommon:Classes><eCommon:Class id='C1'><eCommon:Properties id='CP'>" +
                "<eCommon:Property category='Class' name='Kind' value='Door'/></eCommon:Properties></eCommon:Class></eCommon:Classes><eCommon:SharedProperties>");
            string package = WritePackage(dir, Encoding.ASCII.GetBytes("(DWF V06.00)"), entries);
            string dbPath = Path.Combine(dir, "props.db");

            new dwf.DWFPackage(package).ParseAllObjectDefinitions(new dwf.ObjectDBWriter(dbPath));

            using (var db = new SQLiteConnection(dbPath, true))
                Assert.Equal(new[] { "Global/Level=L2", "Shared/Fire=60", "Type/Family=Door" }, Properties(db, "G1"));
        }

        // A shared set without refs of its own takes the sets nested in it.
        [Fact]
        public void NestedSharedSets_AreTakenWithTheSetAroundThem()
        {
            var dir = TestDir.Create();
            var entries = Dwf6Entries();
            // G1 refers to SA, the middle set. Fire sits in SB, which is nested inside SA, and S0
            // around both is not referred to.
            entries["content.xml"] = "<eCommon:Content xmlns:eCommon='DWF-Content:7.0' version='7.0'><eCommon:SharedProperties>" +
                "<eCommon:Properties id='S0'><eCommon:Properties id='SA'><eCommon:Properties id='SB'>" +
                "<eCommon:Property category='Shared' name='Fire' value='60'/></eCommon:Properties></eCommon:Properties></eCommon:Properties>" +
                "</eCommon:SharedProperties><eCommon:Objects><eCommon:Object id='G1' refs='SA'/></eCommon:Objects></eCommon:Content>";
            string package = WritePackage(dir, Encoding.ASCII.GetBytes("(DWF V06.00)"), entries);
            string dbPath = Path.Combine(dir, "props.db");

            new dwf.DWFPackage(package).ParseAllObjectDefinitions(new dwf.ObjectDBWriter(dbPath));

            using (var db = new SQLiteConnection(dbPath, true))
                Assert.Equal(new[] { "Shared/Fire=60" }, Properties(db, "G1"));
        }

        // Once read, or refused as no package, the file is free to be written again.
        [Fact]
        public void Package_LeavesItsFileFree()
        {
            var dir = TestDir.Create();
            string package = WritePackage(dir, Encoding.ASCII.GetBytes("(DWF V06.00)"), Dwf6Entries());
            string notPackage = Path.Combine(dir, "notes.dwf");
            File.WriteAllText(notPackage, "plain text");

            // One package is fully parsed, and the other is built from a text file that is not a
            // package; neither constructor call throws.
            var read = new dwf.DWFPackage(package);
            read.ParseAllObjectDefinitions(new dwf.ObjectDBWriter(Path.Combine(dir, "props.db")));
            var refused = new dwf.DWFPackage(notPackage);

            // Opening each file for read-write with no sharing fails while any handle to it is
            // still open.
            foreach (var path in new[] { package, notPackage })
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            // Keeps both objects reachable until after the checks, so a handle that is closed only
            // when its object is collected cannot make the test pass.
            System.GC.KeepAlive(read);
            System.GC.KeepAlive(refused);
        }

        [Fact]
        public void MissingSectionEntry_CommitsNothing()
        {
            var dir = TestDir.Create();
            var entries = Dwf6Entries();
            // The section's content definition, named in the manifest, is left out of the zip.
            entries.Remove("s1/contentdefinition.xml");
            string package = WritePackage(dir, Encoding.ASCII.GetBytes("(DWF V06.00)"), entries);
            string dbPath = Path.Combine(dir, "props.db");

            new dwf.DWFPackage(package).ParseAllObjectDefinitions(new dwf.ObjectDBWriter(dbPath));

            using (var db = new SQLiteConnection(dbPath, true))
            {
                // Neither strings nor scene rows are in the database, even though the object
                // definition and global content entries are present.
                Assert.Equal(0, db.Table<ralveto.db.StringsDictionary>().Count());
                Assert.Equal(0, db.Table<ralveto.db.ObjectsInSceneHierarchy>().Count());
            }
        }
    }
}
