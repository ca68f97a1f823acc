using System;
using ralveto.db;

namespace amazon.lib.db
{
    /// <summary>
    /// The rows of a project database as the web API carries them. A "...JsonTo" row is posted
    /// with a new revision (projectAdd...), a "...Json" row comes back from projectGet...: it also
    /// names the revision (and the document or part) it belongs to by uuid, because local row ids
    /// differ between machines. Locations travel as Base64.
    /// </summary>
    public class ContentJsonTo
    {
        public string uuid;
        public int content_type;
        public string location;

        public ContentJsonTo() { }

        public ContentJsonTo(Content c)
        {
            uuid = c.uuid;
            content_type = (int)c.content_type;
            location = Location.ToJson(c.location);
        }
    }

    public class ContentJson : ContentJsonTo
    {
        public string revision_uuid;

        public Content get()
        {
            return new Content { uuid = uuid, content_type = (ContentType)content_type, location = Location.FromJson(location) };
        }
    }

    public class DocumentJsonTo
    {
        public string uuid;
        public string external_uuid;
        public int type;

        public DocumentJsonTo() { }

        public DocumentJsonTo(Document d)
        {
            uuid = d.uuid;
            external_uuid = d.external_uuid;
            type = (int)d.type;
        }
    }

    public class DocumentJson : DocumentJsonTo
    {
        public string revision_uuid;

        public Document get()
        {
            return new Document { uuid = uuid, external_uuid = external_uuid, type = (DocumentType)type };
        }
    }

    public class DocumentContentJsonTo
    {
        public string uuid;
        public string document_uuid;
        public int type;
        public int sub_type;
        public string location;

        public DocumentContentJsonTo() { }

        public DocumentContentJsonTo(DocumentContent dc, string documentUuid)
        {
            uuid = dc.uuid;
            document_uuid = documentUuid;
            type = (int)dc.type;
            sub_type = (int)dc.sub_type;
            location = Location.ToJson(dc.location);
        }
    }

    public class DocumentContentJson : DocumentContentJsonTo
    {
        public string revision_uuid;

        public DocumentContent get()
        {
            return new DocumentContent
            {
                uuid = uuid, type = (DocumentContentType)type, sub_type = (DocumentContentSubType)sub_type, location = Location.FromJson(location),
            };
        }
    }

    public class DocumentPartJsonTo
    {
        public string uuid;
        public string external_uuid;
        public string document_uuid;
        public int type;

        public DocumentPartJsonTo() { }

        public DocumentPartJsonTo(DocumentPart dp, string documentUuid)
        {
            uuid = dp.uuid;
            external_uuid = dp.external_uuid;
            document_uuid = documentUuid;
            type = (int)dp.type;
        }
    }

    public class DocumentPartJson : DocumentPartJsonTo
    {
        public string revision_uuid;

        public DocumentPart get()
        {
            return new DocumentPart { uuid = uuid, external_uuid = external_uuid, type = (DocumentPartType)type };
        }
    }

    public class DocumentPartContentJsonTo
    {
        public string uuid;
        public string document_part_uuid;
        public int type;
        public int sub_type;
        public string location;

        public DocumentPartContentJsonTo() { }

        public DocumentPartContentJsonTo(DocumentPartContent dpc, string documentPartUuid)
        {
            uuid = dpc.uuid;
            document_part_uuid = documentPartUuid;
            type = (int)dpc.type;
            sub_type = (int)dpc.sub_type;
            location = Location.ToJson(dpc.location);
        }
    }

    public class DocumentPartContentJson : DocumentPartContentJsonTo
    {
        public string revision_uuid;

        public DocumentPartContent get()
        {
            return new DocumentPartContent
            {
                uuid = uuid, type = (DocumentContentType)type, sub_type = (DocumentContentSubType)sub_type, location = Location.FromJson(location),
            };
        }
    }

    /// <summary>
    /// A committed revision as projectGetRevisions lists it; created is a date text in UTC
    /// ("yyyy-MM-dd HH:mm:ss"), author names who committed it.
    /// </summary>
    public class ProjectRevJson
    {
        public class Author
        {
            public string fullname;
            public string email;
        }

        public string uuid;
        public int number;
        public Author author;
        public string created;
        public string notes;
        public string description;
        public string project_version;
        public string home_viewpoint_uuid;

        public ProjectRev get()
        {
            DateTime date;
            DateTime.TryParse(created, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out date);
            return new ProjectRev
            {
                uuid = uuid, number = number, author = author == null ? null : author.email ?? author.fullname, notes = notes,
                description = description, project_version = project_version, home_viewpoint_uuid = home_viewpoint_uuid,
                created = date,
            };
        }
    }

    static class Location
    {
        public static string ToJson(byte[] location)
        {
            return location == null ? null : Convert.ToBase64String(location);
        }

        public static byte[] FromJson(string location)
        {
            return location == null ? null : Convert.FromBase64String(location);
        }
    }
}
