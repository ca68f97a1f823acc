using System;
using System.Collections.Generic;

namespace vim
{
    /// <summary>
    /// The forms of an issue the viewer works with: the view parts set together (Set), the date of the
    /// last comment, the links to files of connected services, and readable names of the nested parts'
    /// message fields.
    /// </summary>
    public partial class Marker
    {
        /// <summary>When the last comment was made; default when there is none.</summary>
        public DateTime Commented
        {
            get
            {
                var last = default(DateTime);
                if (orderComments != null)
                    foreach (var c in orderComments)
                        if (c.Created > last)
                            last = c.Created;
                return last;
            }
        }

        /// <summary>Sets the 3D view of the issue: scene binding, camera, section cuts and sheet; doNotify tells the listeners of issue changes.</summary>
        public void Set(Bind3d bind, CameraTransform camera, List<Plane> sectioncuts, Sheet sheet, bool doNotify)
        {
            bind3d = bind;
            Camera = camera;
            Sectioncuts = sectioncuts;
            this.sheet = sheet;
            if (doNotify)
                api.NotifyMarkerChanged(this, Field.Bind3d | Field.Camera | Field.Sectioncuts | Field.Sheet);
        }

        /// <summary>
        /// Links a file of a connected service to the issue, with the company and project of the
        /// project's connection to that service.
        /// </summary>
        public void AddZENROVEXLink(ralveto.Project project, string provider, string fileId, string name, string url)
        {
            string companyId = null, projectId = null;
            var links = project != null && project.Params != null ? project.Params.ExternalLinks : null;
            if (links != null)
            {
                if (provider == ralveto.Project.ZENROVEXLink.ProviderProcore && links.procore != null)
                {
                    companyId = links.procore.externalCompanyId.ToString();
                    projectId = links.procore.relatedId.ToString();
                }
                else if (provider == ralveto.Project.ZENROVEXLink.ProviderForge && links.forge != null)
                {
                    companyId = links.forge.externalCompanyIdString;
                    projectId = links.forge.relatedIdString;
                }
            }
            if (zenrovex_links == null)
                zenrovex_links = new ZENROVEXLinks(new SMarker.ZENROVEXLinks());
            zenrovex_links.items.Add(new ZENROVEXLink(provider, fileId, companyId, projectId, name, url));
        }

        /// <summary>
        /// The issue with the given fields taken from source and the rest from target (the issue as it was
        /// before a change: target with the change record's previous values).
        /// </summary>
        public static Marker WithFields(Marker target, Marker source, Field fields)
        {
            SMarker s = target.create(false), from = source.create(false);
            foreach (var f in dataFields)
                if ((fields & f) != 0)
                    copyField(s, from, f);
            var m = new Marker { GUID = target.GUID, Id = target.Id, Author = target.Author, Created = target.Created, Updated = target.Updated, Version = target.Version };
            m.setData(s, AllData);
            m.orderComments = target.orderComments;
            return m;
        }

        public void RemoveZENROVEXLink(string provider, string fileId)
        {
            if (zenrovex_links != null)
                zenrovex_links.items.RemoveAll(l => l.Provider == provider && l.FileId == fileId);
        }

        public partial class ZENROVEXLink
        {
            public ZENROVEXLink(string provider, string fileId, string companyId, string projectId, string name, string url)
            {
                Provider = provider;
                FileId = fileId;
                CompanyId = companyId;
                ProjectId = projectId;
                Name = name;
                Url = url;
            }
        }

        public partial class Sheet
        {
            /// <summary>The sheet's UUID: of its document, or of its revision's sheet when linked by revision.</summary>
            public string UUID { get { return data.uuid ?? data.revision?.uuid; } }
            public string Guid { get { return data.guid; } }
            public string PortId { get { return data.portId; } }
            public SMarker.Vector2 ViewMarker { get { return data.viewMarker; } }
            public SMarker.Vector2 ViewCenter { get { return data.viewCenter; } }
            public float ViewScale { get { return data.viewScale; } }
            public Vector3 Position3d { get { return data.position3d; } }
        }

        public partial class CompareSheet
        {
            /// <summary>A comparison with the given sheet: mode and its parameter, and the offset of the compared sheet.</summary>
            public CompareSheet(ralveto.Project.Sheet sheet, int mode, int modeParam1, SMarker.Vector2 offset)
            {
                data = new SMarker.CompareSheet
                {
                    revision = new SMarker.SheetRevision { uuid = sheet.UUID },
                    mode = mode,
                    mode_param1 = modeParam1,
                    offset = offset,
                };
            }

            public SMarker.SheetRevision Revision { get { return data.revision; } }
            public int Mode { get { return data.mode; } }
            public int modeParam1 { get { return data.mode_param1; } }
            public SMarker.Vector2 offset { get { return data.offset; } }
        }

        public partial class Plane
        {
            public Vector3 normal { get { return Normal; } }
            public float dist { get { return Dist; } }
        }

        public partial class Selection
        {
            /// <summary>The objects the selection names: itself, by its object id.</summary>
            public List<Selection> items { get { return new List<Selection> { this }; } }
            public long? object_id { get { return unique_evvirel_id; } }
            /// <summary>Index into objects_info; a selection named by object id has none.</summary>
            public int? object_relative_index { get { return null; } }
            public List<ObjectInfo> objects_info { get { return new List<ObjectInfo>(); } }
        }

        /// <summary>The identities of a selected object in the applications that know it.</summary>
        public class ObjectInfo
        {
            public List<ObjectIdentependent> identependents = new List<ObjectIdentependent>();
        }

        /// <summary>One application's identity of an object; compat_id is its numeric id where it has one.</summary>
        public class ObjectIdentependent
        {
            public object compat_id;
        }

        public partial class VisSelect
        {
            public int sceneVisibility { get { return data.sceneVisibility; } }
            public int discipline { get { return data.discipline; } }
            public VisGroup group { get { return data.group; } }
        }

        public partial class ColorSelect
        {
            public ColorGroup group { get { return data.group; } }
        }

        public partial class PhaseSelect
        {
            public int sceneState { get { return data.sceneState; } }
            public int filter { get { return data.filter; } }
            public string activeName { get { return data.activeName; } }
        }

        public partial class Procore
        {
            public string status { get { return data.status; } }
        }

        public abstract partial class BaseAttachmentComment
        {
            /// <summary>The kinds of Mime, by index.</summary>
            public enum MimeEnum { Binary = 0, Jpeg = 1, Png = 2 }
        }

        public partial class ClashItem
        {
            public Clash.NavisworksClashStatus navisworks_status { get { return (Clash.NavisworksClashStatus)data.navisworks_status; } }
        }
    }

    public partial class MarkerAPI
    {
        /// <summary>Tells the listeners of issue changes that fields of marker changed here.</summary>
        internal void NotifyMarkerChanged(Marker marker, Marker.Field fields)
        {
            postOnMarkerChanged(marker, fields);
        }
    }
}
