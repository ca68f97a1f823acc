/*
 * Maps issue comments between in-memory objects and SMarker.Comment messages. Comment holds the
 * header that every kind shares, and createBase and fromBase copy it. Each subclass adds its own
 * fields in create(), which builds a message, and in from(s), which fills an object from one. New
 * picks the subclass from the message's type, so a message goes through New and then from, and an
 * object goes back through create. Attachment and markup comments share their file data through
 * BaseAttachmentComment, and DiffComment stores a changed-field mask with the issue before and
 * after.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
    public partial class Marker
    {
        /// <summary>A comment of an issue: text, attachment, markups or the record of a change.</summary>
        public abstract class Comment
        {
            public Guid GUID { get; set; }
            public int Id { get; set; }
            public string Author { get; set; }
            public string Reporter { get; set; }
            /// <summary>
            /// Only settable inside the class; other code changes it through SetCreated.
            /// </summary>
            public DateTime Created { get; private set; }
            public SMarker.InternalProperties internal_properties;
            /// <summary>False while the comment waits in the operation log.</summary>
            public bool isPosted;

            /// <summary>
            /// Each new comment gets a fresh GUID and the current UTC time; fromBase overwrites
            /// both when the comment is read from a message.
            /// </summary>
            protected Comment()
            {
                GUID = Guid.NewGuid();
                Created = DateTime.UtcNow;
            }

            public void SetCreated(DateTime created) { Created = created; }

            public bool InternalPropertyTryGet(string key, out string value)
            {
                // The out value is set before the check so that a comment without properties
                // returns false with null.
                value = null;
                return internal_properties != null && internal_properties.tryGet(key, out value);
            }

            public bool InternalPropertyTryGet(string key, out Guid value)
            {
                // As above, a comment without properties returns false with Guid.Empty.
                value = Guid.Empty;
                return internal_properties != null && internal_properties.tryGet(key, out value);
            }

            public void InternalPropertySet(string key, string value)
            {
                // The property set is created on the first write, so comments that never set one
                // keep null and their messages carry none.
                if (internal_properties == null) internal_properties = new SMarker.InternalProperties();
                internal_properties.set(key, value);
            }

            public void InternalPropertySet(string key, Guid value)
            {
                if (internal_properties == null) internal_properties = new SMarker.InternalProperties();
                internal_properties.set(key, value);
            }

            /// <summary>The message of the comment.</summary>
            public abstract SMarker.Comment create();

            protected SMarker.Comment createBase(SMarker.Comment.CommentType type)
            {
                // The message gets its own InternalProperties object built from this comment's, so
                // a property added to one object afterwards is not added to the other.
                var s = new SMarker.Comment
                {
                    type = type,
                    GUID = GUID,
                    id = Id,
                    author = Author,
                    reporter = Reporter,
                    created = Created,
                    internal_properties = internal_properties != null ? new SMarker.InternalProperties(internal_properties) : null,
                };
                s.update_guid();
                return s;
            }

            protected void fromBase(SMarker.Comment s)
            {
                GUID = s.GUID;
                Id = s.id;
                Author = s.author;
                Reporter = s.reporter;
                Created = s.created;
                // As in createBase, the comment takes a separate InternalProperties object rather
                // than the message's.
                internal_properties = s.internal_properties != null ? new SMarker.InternalProperties(s.internal_properties) : null;
            }

            /// <summary>The comment for a message, of the class its type names.</summary>
            public static Comment create(SMarker.Comment s) { return New(s); }

            /// <summary>
            /// Attachment, Differences and Markups get their own classes. Text and any other type
            /// number fall to TextComment, whose null text is then replaced by from(s).
            /// </summary>
            public static Comment New(SMarker.Comment s)
            {
                switch (s.type)
                {
                    case SMarker.Comment.CommentType.Attachment: { var c = new AttachmentComment(); c.from(s); return c; }
                    case SMarker.Comment.CommentType.Differences: { var c = new DiffComment(); c.from(s); return c; }
                    case SMarker.Comment.CommentType.Markups: { var c = new MarkupsComment(); c.from(s); return c; }
                    default: { var c = new TextComment(null); c.from(s); return c; }
                }
            }
        }

        public class TextComment : Comment
        {
            public string Text { get; set; }

            public TextComment(string text) { Text = text; }

            public TextComment(string author, string text) : this(text)
            {
                // The author is also recorded as the reporter.
                Author = Reporter = author;
            }

            public void from(SMarker.Comment s)
            {
                fromBase(s);
                Text = s.text;
            }

            public override SMarker.Comment create()
            {
                var s = createBase(SMarker.Comment.CommentType.Text);
                s.text = Text;
                return s;
            }
        }

        public abstract partial class BaseAttachmentComment : Comment
        {
            /// <summary>The kinds of attached data: any file, a JPEG and a PNG image.</summary>
            public static readonly string[] Mime = { "application/octet-stream", "image/jpeg", "image/png" };

            public string Filename { get; set; }
            public string MimeType { get; set; }
            public long Size { get; set; }
            /// <summary>
            /// Data_original and Data_small are Stream references: from and create hand the same
            /// stream objects between comment and message, so reading through one moves the other's
            /// position.
            /// </summary>
            public Stream Data_original;
            public Stream Data_small;
            public Snapshot.LinksStruct Links;

            public bool Is360
            {
                // Only the exact string "true" reads as 360; a missing property or any other text
                // reads false. Setting false stores "false" rather than removing the key.
                get { string v; return InternalPropertyTryGet(SMarker.InternalProperties.Is360, out v) && v == "true"; }
                set { InternalPropertySet(SMarker.InternalProperties.Is360, value ? "true" : "false"); }
            }

            protected void fromAttachment(SMarker.Comment s)
            {
                fromBase(s);
                Filename = s.filename;
                MimeType = s.mime_type;
                Size = s.size;
                Data_original = s.data_original;
                Data_small = s.data_small;
                Links = new Snapshot.LinksStruct { Original = s.links.original, Small = s.links.small };
            }

            protected SMarker.Comment createAttachment(SMarker.Comment.CommentType type)
            {
                var s = createBase(type);
                s.filename = Filename;
                s.mime_type = MimeType;
                s.size = Size;
                s.data_original = Data_original;
                s.data_small = Data_small;
                s.links = new SMarker.Comment.LinksStruct { original = Links.Original, small = Links.Small };
                return s;
            }
        }

        public class AttachmentComment : BaseAttachmentComment
        {
            public AttachmentComment() { }

            public AttachmentComment(string author, string mime, long size, string filename, Stream data_original, Stream data_small, bool is360)
            {
                Author = Reporter = author;
                MimeType = mime;
                Size = size;
                Filename = filename;
                Data_original = data_original;
                Data_small = data_small;
                // The property is set only for 360 images, so other attachments made here carry no
                // internal properties.
                if (is360) Is360 = true;
            }

            public void from(SMarker.Comment s) { fromAttachment(s); }

            public override SMarker.Comment create() { return createAttachment(SMarker.Comment.CommentType.Attachment); }
        }

        /// <summary>Markups drawn over an image (the attachment data), naming the snapshot they belong to.</summary>
        public class MarkupsComment : BaseAttachmentComment
        {
            public List<Markup> Markups { get; set; }
            public string sub_markups { get; set; }
            public int sub_markups_type { get; set; }

            public MarkupsComment() { Markups = new List<Markup>(); }

            public MarkupsComment(string author, List<Markup> markups, string mime, long size, string filename,
                Stream data_original, Stream data_small, string sub_markups, int sub_markups_type)
            {
                Author = Reporter = author;
                Markups = markups;
                MimeType = mime;
                Size = size;
                this.sub_markups = sub_markups;
                Data_original = data_original;
                Data_small = data_small;
                Filename = filename;
                this.sub_markups_type = sub_markups_type;
            }

            public void from(SMarker.Comment s)
            {
                fromAttachment(s);
                // Markups is never null after reading: a message without markups gives an empty
                // list, as the parameterless constructor does.
                Markups = Markup.From(s.markups) ?? new List<Markup>();
                sub_markups = s.sub_markups;
                sub_markups_type = s.sub_markups_type;
            }

            public override SMarker.Comment create()
            {
                var s = createAttachment(SMarker.Comment.CommentType.Markups);
                // sub_markups and sub_markups_type are copied unchanged alongside the markup list.
                s.markups = Markup.Create(Markups);
                s.sub_markups = sub_markups;
                s.sub_markups_type = sub_markups_type;
                return s;
            }
        }

        /// <summary>The record of a change: the fields it touched, with their values before and after.</summary>
        public class DiffComment : Comment
        {
            public Field Fields { get; set; }
            public Marker Prev { get; set; }
            public Marker New { get; set; }

            public DiffComment() { }

            public void from(SMarker.Comment s)
            {
                fromBase(s);
                // Field and SMarker.Field are cast to each other bit for bit, so the mask keeps
                // the same numbers in both directions.
                Fields = (Field)s.differences;
                // A missing before or after state stays null here, and create writes it back as
                // null.
                Prev = s.prev_marker != null ? FromDiff(s.prev_marker) : null;
                New = s.new_marker != null ? FromDiff(s.new_marker) : null;
            }

            public override SMarker.Comment create()
            {
                var s = createBase(SMarker.Comment.CommentType.Differences);
                s.differences = (SMarker.Field)Fields;
                s.prev_marker = Prev != null ? SMarker.Diff.create(Prev) : null;
                s.new_marker = New != null ? SMarker.Diff.create(New) : null;
                return s;
            }
        }
    }
}
