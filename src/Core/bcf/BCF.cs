using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace bcf
{
    /// <summary>
    /// A BCF (BIM Collaboration Format 2.1) package: a zip with one folder per topic, named by the
    /// topic GUID, holding markup.bcf, its viewpoints (*.bcfv) and their snapshots (*.png).
    /// </summary>
    public class BCFFile
    {
        const string MarkupFile = "markup.bcf";
        const string DefaultViewpoint = "viewpoint.bcfv";
        const string DefaultSnapshot = "snapshot.png";
        const string VersionFile = "bcf.version";
        const string VersionXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Version VersionId=\"2.1\"><DetailedVersion>2.1</DetailedVersion></Version>";

        public List<Folder> folders;

        /// <summary>Reads the package; false (with what could be read) when it is missing or damaged.</summary>
        public bool Load(string file_name)
        {
            folders = new List<Folder>();
            try
            {
                using (var zip = ZipFile.OpenRead(file_name))
                {
                    var byName = new Dictionary<string, Folder>();
                    foreach (var entry in zip.Entries)
                    {
                        string[] parts = entry.FullName.Replace('\\', '/').Split('/');
                        if (parts.Length != 2 || parts[1].Length == 0)
                            continue;
                        Folder f;
                        if (!byName.TryGetValue(parts[0], out f))
                        {
                            f = new Folder { Name = parts[0] };
                            byName.Add(f.Name, f);
                            folders.Add(f);
                        }
                        string name = parts[1];
                        string ext = Path.GetExtension(name).ToLowerInvariant();
                        using (var s = entry.Open())
                        {
                            if (name.Equals(MarkupFile, StringComparison.OrdinalIgnoreCase))
                                f.markup = read<Markup>(s);
                            else if (ext == ".bcfv")
                            {
                                var vi = read<VisualizationInfo>(s);
                                f.viewpoints[name] = vi;
                                if (name == DefaultViewpoint) f.viewpoint = vi;
                            }
                            else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
                            {
                                var snap = new SnapShot { stream = new MemoryStream() };
                                s.CopyTo(snap.stream);
                                snap.stream.Position = 0;
                                f.snapshots[name] = snap;
                                if (name == DefaultSnapshot) f.snapshot = snap;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("BCFFile.Load {0}: {1}", file_name, ex.Message);
                return false;
            }
        }

        /// <summary>Writes a new package with these folders.</summary>
        public bool Save(string file_name)
        {
            try
            {
                if (File.Exists(file_name)) File.Delete(file_name);
                using (var zip = ZipFile.Open(file_name, ZipArchiveMode.Create))
                {
                    writeText(zip, VersionFile, VersionXml);
                    foreach (var f in folders)
                        writeFolder(zip, f);
                }
                return true;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("BCFFile.Save {0}: {1}", file_name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes these folders into an existing package: each folder's markup replaces the old one,
        /// its viewpoints and snapshots replace files of the same name, and the other files stay.
        /// </summary>
        public bool Update(string file_name)
        {
            try
            {
                using (var zip = ZipFile.Open(file_name, ZipArchiveMode.Update))
                {
                    foreach (var f in folders)
                    {
                        foreach (var name in folderFiles(f))
                        {
                            var old = zip.GetEntry(f.Name + "/" + name);
                            if (old != null) old.Delete();
                        }
                        writeFolder(zip, f);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("BCFFile.Update {0}: {1}", file_name, ex.Message);
                return false;
            }
        }

        static IEnumerable<string> folderFiles(Folder f)
        {
            if (f.markup != null) yield return MarkupFile;
            foreach (var name in f.viewpoints.Keys) yield return name;
            foreach (var name in f.snapshots.Keys) yield return name;
        }

        static void writeFolder(ZipArchive zip, Folder f)
        {
            if (f.markup != null)
                write(zip, f.Name + "/" + MarkupFile, f.markup);
            foreach (var v in f.viewpoints)
                write(zip, f.Name + "/" + v.Key, v.Value);
            foreach (var s in f.snapshots)
            {
                if (s.Value == null || s.Value.stream == null) continue;
                var entry = zip.CreateEntry(f.Name + "/" + s.Key);
                using (var o = entry.Open())
                {
                    s.Value.stream.Position = 0;
                    s.Value.stream.CopyTo(o);
                }
            }
        }

        static T read<T>(Stream s)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(s);
        }

        static void write<T>(ZipArchive zip, string name, T value)
        {
            var entry = zip.CreateEntry(name);
            using (var o = entry.Open())
            using (var w = XmlWriter.Create(o, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                new XmlSerializer(typeof(T)).Serialize(w, value);
        }

        static void writeText(ZipArchive zip, string name, string text)
        {
            var entry = zip.CreateEntry(name);
            using (var o = entry.Open())
            {
                var bytes = new UTF8Encoding(false).GetBytes(text);
                o.Write(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>A topic folder: its markup, viewpoints and snapshots by file name.</summary>
    public class Folder
    {
        public string Name;
        public Markup markup;
        /// <summary>The files named viewpoint.bcfv and snapshot.png (BCF 1 packages have only these).</summary>
        public VisualizationInfo viewpoint;
        public SnapShot snapshot;
        public Dictionary<string, VisualizationInfo> viewpoints = new Dictionary<string, VisualizationInfo>();
        public Dictionary<string, SnapShot> snapshots = new Dictionary<string, SnapShot>();
    }

    /// <summary>An image of a viewpoint.</summary>
    public class SnapShot
    {
        public Stream stream;
    }

    [XmlRoot("Markup")]
    public class Markup
    {
        public Header Header;
        public Topic Topic;
        [XmlElement("Comment")]
        public Comment[] Comment;
        [XmlElement("Viewpoints")]
        public ViewPoint[] Viewpoints;
    }

    public class Header
    {
        [XmlElement("File")]
        public HeaderFile[] File;
    }

    public class HeaderFile
    {
        [XmlAttribute] public string IfcProject;
        [XmlAttribute] public string IfcSpatialStructureElement;
        [XmlAttribute] public bool isExternal = true;
        public string Filename;
        public DateTime Date;
        public string Reference;
    }

    /// <summary>The topic of a markup (the BCF Topic element).</summary>
    public class topicType
    {
        [XmlAttribute] public string Guid;
        [XmlAttribute] public string TopicType;
        [XmlAttribute] public string TopicStatus;
        [XmlElement("ReferenceLink")] public string[] ReferenceLink;
        public string Title;
        public string Priority;
        public int Index;
        [XmlIgnore] public bool IndexSpecified;
        [XmlElement("Labels")] public string[] Labels;
        public DateTime CreationDate;
        public string CreationAuthor;
        public DateTime ModifiedDate;
        [XmlIgnore] public bool ModifiedDateSpecified;
        public string ModifiedAuthor;
        public DateTime DueDate;
        [XmlIgnore] public bool DueDateSpecified;
        public string AssignedTo;
        public string Stage;
        public string Description;
    }

    [XmlType("Topic")]
    public class Topic : topicType
    {
    }

    public class Comment
    {
        [XmlAttribute] public string Guid;
        public DateTime Date;
        public string Author;
        [XmlElement("Comment")] public string Comment1;
        public CommentViewpoint Viewpoint;
        public DateTime ModifiedDate;
        [XmlIgnore] public bool ModifiedDateSpecified;
        public string ModifiedAuthor;
    }

    public class CommentViewpoint
    {
        [XmlAttribute] public string Guid;
    }

    /// <summary>A viewpoint of the markup: its .bcfv and image file names.</summary>
    public class ViewPoint
    {
        [XmlAttribute] public string Guid;
        public string Viewpoint;
        public string Snapshot;
        public int Index;
        [XmlIgnore] public bool IndexSpecified;
    }

    [XmlRoot("VisualizationInfo")]
    public class VisualizationInfo
    {
        [XmlAttribute] public string Guid;
        public Components Components;
        public OrthogonalCamera OrthogonalCamera;
        public PerspectiveCamera PerspectiveCamera;
        [XmlArrayItem("Line")] public Line[] Lines;
        [XmlArrayItem("ClippingPlane")] public ClippingPlane[] ClippingPlanes;
    }

    public class Components
    {
        public ViewSetupHints ViewSetupHints;
        [XmlArrayItem("Component")] public Component[] Selection;
        public ComponentVisibility Visibility;
        [XmlArrayItem("Color")] public ComponentColoringColor[] Coloring;
    }

    public class ViewSetupHints
    {
        [XmlAttribute] public bool SpacesVisible;
        [XmlIgnore] public bool SpacesVisibleSpecified;
        [XmlAttribute] public bool SpaceBoundariesVisible;
        [XmlIgnore] public bool SpaceBoundariesVisibleSpecified;
        [XmlAttribute] public bool OpeningsVisible;
        [XmlIgnore] public bool OpeningsVisibleSpecified;
    }

    public class Component
    {
        [XmlAttribute] public string IfcGuid;
        public string OriginatingSystem;
        public string AuthoringToolId;
    }

    public class ComponentVisibility
    {
        [XmlAttribute] public bool DefaultVisibility;
        [XmlIgnore] public bool DefaultVisibilitySpecified;
        [XmlArrayItem("Component")] public Component[] Exceptions;
    }

    public class ComponentColoringColor
    {
        [XmlAttribute] public string Color;
        [XmlElement("Component")] public Component[] Component;
    }

    public class Point
    {
        public double X;
        public double Y;
        public double Z;
    }

    public class Direction
    {
        public double X;
        public double Y;
        public double Z;

        /// <summary>This direction scaled to length 1 (a zero direction stays zero).</summary>
        public Direction Normalise()
        {
            double len = Math.Sqrt(X * X + Y * Y + Z * Z);
            if (len > 0) { X /= len; Y /= len; Z /= len; }
            return this;
        }
    }

    public class OrthogonalCamera
    {
        public Point CameraViewPoint;
        public Direction CameraDirection;
        public Direction CameraUpVector;
        public double ViewToWorldScale;
    }

    public class PerspectiveCamera
    {
        public Point CameraViewPoint;
        public Direction CameraDirection;
        public Direction CameraUpVector;
        public double FieldOfView;
    }

    public class Line
    {
        public Point StartPoint;
        public Point EndPoint;
    }

    public class ClippingPlane
    {
        public Point Location;
        public Direction Direction;
    }
}
