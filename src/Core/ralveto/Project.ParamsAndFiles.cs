/*
 * ProjectFile builds and parses short text keys. A name and a revision are joined by '/', and a
 * name can be suffixed with '|' plus a date or a CRC. ProjectParams is the project settings
 * record. It is written as one JSON line by LitJson and read back from either that line or an
 * older three-line text form. Members marked Hidden are left out of the JSON through a skip hook
 * that the static constructor installs. SaveToStream removes empty misc-file groups before
 * serializing, so saving changes the instance it is called on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LitJson;
using vim;
using ralveto;
using ralveto.scene;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace ralveto
{
    public class ProjectFile
    {
        public string name;
        public string revision;

        const char SceneDelimiter = '/';    // In zip, the last character of a directory entry name must be a forward slash (/)
        const char Delimiter = '|';

        public ProjectFile() { }
        /// <summary>
        /// Parses "name/revision". It throws on null or empty input, and whenever the split gives
        /// anything other than exactly two parts. For example, "scene/3" gives name "scene" and
        /// revision "3", while "a/b/c" throws.
        /// </summary>
        public ProjectFile(string str)
        {
            if ( string.IsNullOrEmpty(str) )
                throw new ArgumentException("Invalid argument to create File for Revision Control!");
            string[] nameRevision = str.Split(SceneDelimiter);
            if ( nameRevision.Length != 2 )
                throw new ArgumentException("Invalid argument to create File for Revision Control!");
            name = nameRevision[0];
            revision = nameRevision[1];
        }

        public override string ToString()
        {
            return name + SceneDelimiter + revision;
        }

        /// <summary>
        /// extend project name by last modify date for detecting file change quickly.
        /// </summary>
        /// <param name="name">entry name without extender</param>
        /// <param name="date">last modify date in target system</param>
        public static string MakeNameDate(string name, DateTime date)
        {
            // The "s" format is the culture-independent sortable form yyyy-MM-ddTHH:mm:ss. Equal
            // timestamps therefore always yield equal keys, and fractions of a second are dropped.
            return name + Delimiter + date.ToString("s");
        }
        public static string MakeNameCrc(string name, long crc)
        {
            // MakeNameCrc("doc", 1234) gives "doc|1234".
            return name + Delimiter + crc;
        }

        public static string ExtractName(string fullName)
        {
            // The last '|' is tried first, then the last '/'. "doc|1234" gives "doc", and
            // "scene/3" gives "scene". Text holding neither character throws. Because the last
            // occurrence is used, any earlier '|' or '/' stays in the name.
            int p = fullName.LastIndexOf(Delimiter);
            if ( p < 0 ) {
                p = fullName.LastIndexOf(SceneDelimiter);
                if ( p < 0 ) throw new ArgumentException(
                    string.Format("Invalid argument to get project name for Revision Control: {0}", fullName)
                    );
            }
            return fullName.Substring(0, p);
        }
    }

    /// <summary>
    /// A type label with a list of items. The items list stays null until it is assigned, and
    /// SaveToStream drops groups whose items are null or empty.
    /// </summary>
    [System.Serializable]
    public class MiscFilesGroup
    {
        public string type;
        public List<string> items;
        public MiscFilesGroup()
        {
            type = "";
        }

        public MiscFilesGroup(string cat)
        {
            type = cat;
        }

        static MiscFilesGroup dummy = new MiscFilesGroup();
    }

    [System.Serializable]
    public class ProjectParams
    {
        [Hidden]
        public const string JalrinexDir = ".jalrinex/";
        [Hidden]
        public const string EntriesFileName = ".jalrinex/entries";

        /// <summary>
        /// A new instance takes the current ClassVersion. Reading JSON replaces it with the version
        /// stored in the file.
        /// </summary>
        public string version = ClassVersion;
        public string revision = "0";
        public int viewerRevision = -1;
        public int vimedRevision = -1;    // for updating .vimed
        public int skyRevision = -1;      // for updating .sky
        public int watermarkRevision = -1;    // for updating .wmk
        public int settingsRevision = -1;     // for updating .setting
        public string revisionBeforeDetaching = string.Empty;
        public string bucketNameBeforeDetaching = string.Empty;

        [System.Serializable]
        public class CloudStorage
        {
            public string api;  // google:google drive
            public string localDir;
        }

        /// <summary>
        /// Static and Hidden, so it is never written to JSON.
        /// </summary>
        [Hidden]
        public static string ClassVersion = "v2.02";   // 2.00: Json, 201: skip entry, 2.02 vimed,sky,wmk revision add
        /// <summary>
        /// Hidden, so it is not serialized. Create fills it from its date argument on the JSON
        /// path.
        /// </summary>
        [Hidden]
        public DateTime localDate;
        public long vimedCRC;
        public long skyCRC;
        public long watermarkCRC;
        public long settingsCRC;

        public string author;
        public string syncDate;
        public string lastScene;
        public string bucketName;

        public string revitFilePath;
        public bool incompleted;
        public string mainSceneSourceId;       // CAD document the main scene was exported from
        public List<string> sourceIdList;      // other CAD documents exported into this project
        public bool needCommit;


        public string title;


        public string campos;

        public string homeViewpointId;

        public CloudStorage cloudStorage;
        public List<MiscFilesGroup> miscFiles; // type, extensions;
        public vim.SPermissions Permissions;
        public int license_id;
        public vim.UserInfo.UserRole license_role;
        public List<string> markerTags;
        public vim.ProjectExternalLinks ExternalLinks;

        static ProjectParams()
        {
            // The hook is global to JsonMapper and is set only if no other hook exists. Once any
            // ProjectParams member has been touched, every type mapped by LitJson skips its Hidden
            // members.
            if ( JsonMapper.IsMemberSkiped == null )
                JsonMapper.IsMemberSkiped = info => Attribute.GetCustomAttribute(info, typeof(HiddenAttribute)) != null;
        }

        public string GetLocalStoragePath()
        {
            return cloudStorage == null ? null : cloudStorage.localDir;
        }

        public void SetLastScene(string sceneName, DateTime date)
        {
            // lastScene changes only when the date is strictly later than localDate. An equal or
            // earlier date is ignored.
            if ( date <= this.localDate ) return;
            lastScene = sceneName;
        }

        [Hidden]
        public bool Empty { get { return string.IsNullOrEmpty(bucketName); } }

        /// <summary>
        /// for backup primary project.json
        /// </summary>
        /// <returns></returns>
        public ProjectParams Clone()
        {
            // The copy is a JSON round trip. Hidden members such as localDate are not carried over
            // and come back at their defaults.
            string s = JsonMapper.ToJson(this);
            return JsonMapper.ToObject<ProjectParams>(s);
        }

        /// <summary>
        /// for read project.json
        /// </summary>
        public static ProjectParams Create(System.IO.Stream stream, System.DateTime dt)
        {
            // With no stream, an empty record is returned that carries only the given localDate.
            if ( stream == null )
                return new ProjectParams() { localDate = dt };

            ProjectParams pp;
            StreamReader reader = new StreamReader(stream);
            // Only the first line decides the format. If it contains "version" it is parsed as
            // JSON. Otherwise it is the older form: revision, then author, then bucket name, one
            // per line.
            string s = reader.ReadLine();
            if ( s.Contains("version") ) {
                pp = JsonMapper.ToObject<ProjectParams>(s);
                pp.localDate = dt;
            } else {
                pp = new ProjectParams();
                pp.revision = s;
                pp.author = reader.ReadLine();
                pp.bucketName = reader.ReadLine();
                pp.syncDate = pp.localDate.ToString("s");
            }

            return pp;
        }

        /// <summary>
        /// for writing project.json
        /// </summary>
        public System.IO.Stream SaveToStream()
        {
            // Removes in place and steps i back so the next group is not skipped. For example,
            // with [A(empty), B], A is removed at index 0, i becomes -1, and the loop then checks
            // B at index 0.
            if ( miscFiles != null ) {
                for ( int i = 0; i < miscFiles.Count; i++ ) {
                    if ( miscFiles[i].items == null || miscFiles[i].items.Count == 0 ) {
                        miscFiles.RemoveAt(i);
                        i--;
                    }
                }
            }
            string s = JsonMapper.ToJson(this);

            // The writer is flushed but not disposed, which keeps the MemoryStream open. The
            // stream is rewound so the caller reads from the start, and the caller owns it.
            MemoryStream ms = new MemoryStream();
            StreamWriter writer = new StreamWriter(ms);
            writer.WriteLine(s);

            writer.Flush();
            ms.Position = 0;
            return ms;
        }
        /// <summary>
        /// Maps the extension of revitFilePath to a code, ignoring case: .rvt 1, .skp 2, .fbx 3,
        /// .nwc/.nwd/.nwf 4, .dwg 5, .ifc 6, .pla 7. A missing path or any other extension gives 0.
        /// </summary>
        public int MadeBy()
        {
            if ( string.IsNullOrEmpty(revitFilePath) ) return 0;
            if ( revitFilePath.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) ) return 1;
            if ( revitFilePath.EndsWith(".skp", StringComparison.OrdinalIgnoreCase) ) return 2;
            if ( revitFilePath.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase) ) return 3;
            string[] nws = { ".nwc", ".nwd", ".nwf" };
            foreach ( var nw in nws ) {
                if ( revitFilePath.EndsWith(nw, StringComparison.OrdinalIgnoreCase) ) return 4;
            }
            if ( revitFilePath.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ) return 5;
            if ( revitFilePath.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) ) return 6;
            if ( revitFilePath.EndsWith(".pla", StringComparison.OrdinalIgnoreCase) ) return 7;
            return 0;
        }

        [System.Serializable]
        public struct CamLoc
        {
            public Vector3 pos;
            public Vector3 dir;
            public Vector3 up;
            public static CamLoc Zero()
            {
                // The fallback pose sits at the origin, looking along +X with +Y up.
                return new CamLoc() { pos = new Vector3(0, 0, 0), dir = new Vector3(1, 0, 0), up = new Vector3(0, 1, 0) };
            }
        }

        /// <summary>
        /// Parses campos as JSON. On a parse exception, or when any of the three vectors comes back
        /// null, loc is set to CamLoc.Zero() and false is returned.
        /// </summary>
        public bool GetCameraLoc(out CamLoc loc)
        {
            try {
                loc = JsonMapper.ToObject<CamLoc>(campos);
                if ( loc.pos == null || loc.dir == null || loc.up == null ) {
                    loc = CamLoc.Zero();
                    return false;
                }
                return true;
            } catch {
                loc = CamLoc.Zero();
                return false;
            }
        }
    }
}
