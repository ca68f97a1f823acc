/*
 * Converts an issue to and from its message form and keeps its comment list in order. Compare
 * yields a bit for each data field whose values differ between two messages. setData copies the
 * chosen fields into the issue as new objects and records each field's change time in fieldTimes.
 * create builds a message from the issue, and stampTimes writes those recorded times back into it.
 * from compares the message with create(false), taken before anything changes, then copies in just
 * the fields that differ. Every comment insert or add re-sorts orderComments: server-numbered
 * comments by id first, then local ones by creation time.
 */
using System;
using System.Collections.Generic;

namespace vim
{
    public partial class Marker
    {
        #region SMarker <-> Marker

        /// <summary>The fields whose values differ between two messages (the header aside).</summary>
        public static Field Compare(SMarker a, SMarker b)
        {
            // f starts empty and gains one bit per differing field. The id, author, version and
            // created values are not compared here; from() checks them itself and adds
            // Field.Header.
            Field f = Field.None;
            // EPS is used only for stamp_scale. For example, 1.0 and 1.000004 count as equal,
            // while 1.0 and 1.0001 set StampScale.
            const double EPS = 1e-5;
            if (!string.Equals(a.reporter, b.reporter)) f |= Field.Reporter;
            if (!Line.IsEquals(a.lines, b.lines)) f |= Field.Lines;
            if (!string.Equals(a.title, b.title)) f |= Field.Title;
            if (a.status != b.status) f |= Field.Status;
            if (!string.Equals(a.assigned, b.assigned)) f |= Field.Assigned;
            if (!IsEquals(a.watchers, b.watchers)) f |= Field.Watchers;
            if (a.visibility != b.visibility) f |= Field.Visibility;
            if (!IsEquals(a.tags, b.tags)) f |= Field.Tags;
            if (a.deadline != b.deadline) f |= Field.Deadline;
            // Each camera message is wrapped in a CameraTransform so that type's IsEquals decides.
            // A missing camera is passed as null rather than wrapped.
            if (!CameraTransform.IsEquals(a.camera != null ? new CameraTransform(false, null, 0, a.camera) : null,
                                          b.camera != null ? new CameraTransform(false, null, 0, b.camera) : null)) f |= Field.Camera;
            if (!Snapshot.IsEquals(a.snapshot, b.snapshot, true)) f |= Field.Snapshot;
            if (!Selection.IsEquals(a.selections, b.selections)) f |= Field.Selections;
            if (!Plane.IsEquals(a.sectioncuts, b.sectioncuts)) f |= Field.Sectioncuts;
            if (!SMarker.Sheet.IsEquals(a.sheet, b.sheet)) f |= Field.Sheet;
            if (!Clash.IsEquals(a.clash != null ? new Clash(a.clash) : null, b.clash != null ? new Clash(b.clash) : null, false)) f |= Field.Clash;
            if (!SMarker.VisSelect.IsEquals(a.vis_select, b.vis_select)) f |= Field.VisSelect;
            if (!SMarker.ColorSelect.IsEquals(a.color_select, b.color_select)) f |= Field.ColorSelect;
            if (!SMarker.PhaseSelect.IsEquals(a.phase_select, b.phase_select)) f |= Field.PhaseSelect;
            if (a.priority != b.priority) f |= Field.Priority;
            if (!Bind3d.IsEquals(a.bind3d, b.bind3d)) f |= Field.Bind3d;
            if (!SMarker.InternalProperties.isEquals(a.internal_properties, b.internal_properties)) f |= Field.InternalProperties;
            if (a.stamp_color != b.stamp_color) f |= Field.StampColor;
            if (!string.Equals(a.stamp_abbr, b.stamp_abbr)) f |= Field.StampAbbr;
            if (Math.Abs(a.stamp_scale - b.stamp_scale) > EPS) f |= Field.StampScale;
            // For this field only the id is compared, so a change to any other part of the value
            // is not reported. A null value counts as a null id.
            if (!string.Equals(a.procore != null ? a.procore.id : null, b.procore != null ? b.procore.id : null)) f |= Field.Procore;
            if (!SMarker.Pin.IsEquals(a.pin, b.pin)) f |= Field.Pin;
            // The links are compared item by item through zenrovexEquals below.
            if (!zenrovexEquals(a.zenrovex_links, b.zenrovex_links)) f |= Field.ZENROVEXLinks;
            // Only presence counts here: two different non-null compare sheets are not reported as
            // a change.
            if ((a.compare_sheet == null) != (b.compare_sheet == null)) f |= Field.CompareSheet;
            // Markups are compared only through the GUID of the comment they come from; the markup
            // contents themselves are not compared.
            if (a.markups_comment_GUID != b.markups_comment_GUID) f |= Field.Markups;
            return f;
        }

        static bool zenrovexEquals(SMarker.ZENROVEXLinks a, SMarker.ZENROVEXLinks b)
        {
            // A null object and a null items list both count as zero items. So null compared with
            // an empty list gives 0 and 0, and the result is equal.
            int na = a == null || a.items == null ? 0 : a.items.Count, nb = b == null || b.items == null ? 0 : b.items.Count;
            if (na != nb) return false;
            // Items are matched by position, so the same links in a different order count as
            // different.
            for (int i = 0; i < na; i++)
                if (!string.Equals(a.items[i].file_id, b.items[i].file_id) || !string.Equals(a.items[i].url, b.items[i].url))
                    return false;
            return true;
        }

        /// <summary>Copies the given fields of s (local coordinates taken as they are) into this issue.</summary>
        void setData(SMarker s, Field fields)
        {
            // has tells whether a bit is in the requested mask; fields outside the mask keep their
            // current values and times.
            Func<Field, bool> has = bit => (fields & bit) != 0;
            // The message's version goes into the camera, section planes and sheet built below.
            // Compare builds its camera wrappers with false and 0 instead.
            int v = s.version;
            // A time is recorded only for a requested field that carries one. DateTime.MinValue
            // marks a missing time, and then the earlier recorded time is kept.
            foreach (var f in dataFields)
                if (has(f) && getTime(s, f) != DateTime.MinValue) fieldTimes[f] = getTime(s, f);
            if (has(Field.Reporter)) Reporter = s.reporter;
            // Each list is rebuilt as a new list of new items, so later changes to the message's
            // list do not reach the issue.
            if (has(Field.Lines)) Lines = s.lines == null ? null : s.lines.ConvertAll(l => new Line(l));
            if (has(Field.Title)) Title = s.title;
            // Status keeps its own t_Status field as well as its entry in fieldTimes, and create
            // sends that field back out.
            if (has(Field.Status)) { Status = (StatusEnum)s.status; t_Status = s.t_status; }
            if (has(Field.Assigned)) Assigned = s.assigned;
            if (has(Field.Watchers)) { Watchers = s.watchers == null ? null : new List<string>(s.watchers); }
            if (has(Field.Visibility)) Visibility = (VisibilityEnum)s.visibility;
            if (has(Field.Tags)) { Tags = s.tags == null ? null : new List<string>(s.tags); }
            if (has(Field.Deadline)) Deadline = s.deadline;
            if (has(Field.Camera)) Camera = s.camera == null ? null : new CameraTransform(true, null, v, s.camera);
            // Snapshot, like internal properties below, also keeps a separate time field that
            // create copies into the message.
            if (has(Field.Snapshot)) { snapshot = Snapshot.New(s.snapshot); t_snapshot = s.t_snapshot; }
            if (has(Field.Selections)) Selections = s.selections == null ? null : s.selections.ConvertAll(x => new Selection(x));
            if (has(Field.Sectioncuts)) Sectioncuts = s.sectioncuts == null ? null : s.sectioncuts.ConvertAll(x => new Plane(true, null, v, x));
            if (has(Field.Sheet)) sheet = s.sheet == null ? null : new Sheet(true, null, v, s.sheet);
            if (has(Field.CompareSheet)) compare_sheet = s.compare_sheet == null ? null : new CompareSheet(s.compare_sheet);
            if (has(Field.Clash)) clash = s.clash == null ? null : new Clash(s.clash);
            // The select values are cloned before they are wrapped, so the issue does not hold the
            // message's objects.
            if (has(Field.VisSelect)) visSelect = s.vis_select == null ? null : new VisSelect(s.vis_select.clone());
            if (has(Field.ColorSelect)) colorSelect = s.color_select == null ? null : new ColorSelect(s.color_select.clone());
            if (has(Field.PhaseSelect)) phaseSelect = s.phase_select == null ? null : new PhaseSelect(s.phase_select.clone());
            if (has(Field.Priority)) Priority = (PriorityEnum)s.priority;
            if (has(Field.Bind3d)) bind3d = s.bind3d == null ? null : new Bind3d(s.bind3d);
            if (has(Field.InternalProperties))
            {
                // Internal properties carry their own time, which is set together with the value.
                internal_properties = s.internal_properties == null ? null : new SMarker.InternalProperties(s.internal_properties);
                t_internal_properties = s.t_internal_properties;
            }
            if (has(Field.StampColor)) StampColor = s.stamp_color;
            if (has(Field.StampAbbr)) StampAbbr = s.stamp_abbr;
            if (has(Field.StampScale)) StampScale = s.stamp_scale;
            if (has(Field.Procore)) procore = s.procore == null ? null : new Procore(s.procore);
            if (has(Field.Pin)) pin = s.pin == null ? null : new Pin(s.pin.clone());
            if (has(Field.ZENROVEXLinks)) zenrovex_links = s.zenrovex_links == null ? null : new ZENROVEXLinks(s.zenrovex_links);
            // Only the GUID of the markups comment is taken here. from() rebuilds the markups
            // themselves.
            if (has(Field.Markups)) markups_comment_GUID = s.markups_comment_GUID;
        }

        /// <summary>
        /// (Field)(-1) has every bit set. Clearing Header leaves every data field, which FromDiff
        /// uses to copy all of them.
        /// </summary>
        const Field AllData = (Field)(-1) & ~Field.Header;

        /// <summary>The time each field was last set, as the messages carry it.</summary>
        readonly Dictionary<Field, DateTime> fieldTimes = new Dictionary<Field, DateTime>();

        /// <summary>
        /// These are the fields that carry their own change time. stampTimes and setData walk this
        /// list. getTime and setTime send any field not named in their cases to the compare-sheet
        /// time.
        /// </summary>
        static readonly Field[] dataFields = {
            Field.Reporter, Field.Lines, Field.Title, Field.Status, Field.Assigned, Field.Watchers, Field.Visibility, Field.Tags,
            Field.Deadline, Field.Markups, Field.Camera, Field.Snapshot, Field.Selections, Field.Sectioncuts, Field.Sheet, Field.Clash,
            Field.VisSelect, Field.ColorSelect, Field.PhaseSelect, Field.Priority, Field.Bind3d, Field.InternalProperties,
            Field.StampColor, Field.StampAbbr, Field.StampScale, Field.Procore, Field.Pin, Field.ZENROVEXLinks, Field.CompareSheet };

        /// <summary>The change time a message keeps for one field.</summary>
        static DateTime getTime(SMarker s, Field f)
        {
            // The default case serves CompareSheet, and it would also serve any other value passed
            // in.
            switch (f)
            {
                case Field.Reporter: return s.t_reporter;
                case Field.Lines: return s.t_lines;
                case Field.Title: return s.t_title;
                case Field.Status: return s.t_status;
                case Field.Assigned: return s.t_assigned;
                case Field.Watchers: return s.t_watchers;
                case Field.Visibility: return s.t_visibility;
                case Field.Tags: return s.t_tags;
                case Field.Deadline: return s.t_deadline;
                case Field.Markups: return s.t_markups;
                case Field.Camera: return s._t_camera;
                case Field.Snapshot: return s._t_snapshot;
                case Field.Selections: return s._t_selections;
                case Field.Sectioncuts: return s._t_sectioncuts;
                case Field.Sheet: return s._t_sheet;
                case Field.Clash: return s._t_clash;
                case Field.VisSelect: return s._t_vis_select;
                case Field.ColorSelect: return s._t_color_select;
                case Field.PhaseSelect: return s._t_phase_select;
                case Field.Priority: return s.t_priority;
                case Field.Bind3d: return s._t_bind3d;
                case Field.InternalProperties: return s.t_internal_properties;
                case Field.StampColor: return s.t_stamp_color;
                case Field.StampAbbr: return s.t_stamp_abbr;
                case Field.StampScale: return s.t_stamp_scale;
                case Field.Procore: return s.t_procore;
                case Field.Pin: return s.t_pin;
                case Field.ZENROVEXLinks: return s.t_zenrovex_links;
                default: return s.t_compare_sheet;
            }
        }

        /// <summary>
        /// Writes one field's time into the message. The mapping matches getTime case for case.
        /// </summary>
        static void setTime(SMarker s, Field f, DateTime t)
        {
            switch (f)
            {
                case Field.Reporter: s.t_reporter = t; break;
                case Field.Lines: s.t_lines = t; break;
                case Field.Title: s.t_title = t; break;
                case Field.Status: s.t_status = t; break;
                case Field.Assigned: s.t_assigned = t; break;
                case Field.Watchers: s.t_watchers = t; break;
                case Field.Visibility: s.t_visibility = t; break;
                case Field.Tags: s.t_tags = t; break;
                case Field.Deadline: s.t_deadline = t; break;
                case Field.Markups: s.t_markups = t; break;
                case Field.Camera: s._t_camera = t; break;
                case Field.Snapshot: s._t_snapshot = t; break;
                case Field.Selections: s._t_selections = t; break;
                case Field.Sectioncuts: s._t_sectioncuts = t; break;
                case Field.Sheet: s._t_sheet = t; break;
                case Field.Clash: s._t_clash = t; break;
                case Field.VisSelect: s._t_vis_select = t; break;
                case Field.ColorSelect: s._t_color_select = t; break;
                case Field.PhaseSelect: s._t_phase_select = t; break;
                case Field.Priority: s.t_priority = t; break;
                case Field.Bind3d: s._t_bind3d = t; break;
                case Field.InternalProperties: s.t_internal_properties = t; break;
                case Field.StampColor: s.t_stamp_color = t; break;
                case Field.StampAbbr: s.t_stamp_abbr = t; break;
                case Field.StampScale: s.t_stamp_scale = t; break;
                case Field.Procore: s.t_procore = t; break;
                case Field.Pin: s.t_pin = t; break;
                case Field.ZENROVEXLinks: s.t_zenrovex_links = t; break;
                default: s.t_compare_sheet = t; break;
            }
        }

        /// <summary>The value of one field of src put into dst.</summary>
        static void copyField(SMarker dst, SMarker src, Field f)
        {
            // Values are assigned, not copied, so dst and src then share the same lists and
            // objects.
            switch (f)
            {
                case Field.Reporter: dst.reporter = src.reporter; break;
                case Field.Lines: dst.lines = src.lines; break;
                case Field.Title: dst.title = src.title; break;
                case Field.Status: dst.status = src.status; break;
                case Field.Assigned: dst.assigned = src.assigned; break;
                case Field.Watchers: dst.watchers = src.watchers; break;
                case Field.Visibility: dst.visibility = src.visibility; break;
                case Field.Tags: dst.tags = src.tags; break;
                case Field.Deadline: dst.deadline = src.deadline; break;
                // The markups and both forms of their comment GUID move together, so the message
                // stays consistent with itself.
                case Field.Markups:
                    dst.markups = src.markups;
                    dst.markups_comment_GUID = src.markups_comment_GUID;
                    dst.markups_comment_guid = src.markups_comment_guid;
                    break;
                case Field.Camera: dst.camera = src.camera; break;
                case Field.Snapshot: dst.snapshot = src.snapshot; break;
                case Field.Selections: dst.selections = src.selections; break;
                case Field.Sectioncuts: dst.sectioncuts = src.sectioncuts; break;
                case Field.Sheet: dst.sheet = src.sheet; break;
                case Field.Clash: dst.clash = src.clash; break;
                case Field.VisSelect: dst.vis_select = src.vis_select; break;
                case Field.ColorSelect: dst.color_select = src.color_select; break;
                case Field.PhaseSelect: dst.phase_select = src.phase_select; break;
                case Field.Priority: dst.priority = src.priority; break;
                case Field.Bind3d: dst.bind3d = src.bind3d; break;
                case Field.InternalProperties: dst.internal_properties = src.internal_properties; break;
                case Field.StampColor: dst.stamp_color = src.stamp_color; break;
                case Field.StampAbbr: dst.stamp_abbr = src.stamp_abbr; break;
                case Field.StampScale: dst.stamp_scale = src.stamp_scale; break;
                case Field.Procore: dst.procore = src.procore; break;
                case Field.Pin: dst.pin = src.pin; break;
                case Field.ZENROVEXLinks: dst.zenrovex_links = src.zenrovex_links; break;
                // CompareSheet, and any field not named above, takes this branch.
                default: dst.compare_sheet = src.compare_sheet; break;
            }
        }

        /// <summary>Each field that holds a value gets the time it was set (the update time when not known).</summary>
        void stampTimes(SMarker s)
        {
            // Comparing with a blank message marks just the fields that hold a value. For example,
            // a message with only a title set gets only t_title stamped.
            Field set = Compare(new SMarker(), s);
            foreach (var f in dataFields)
            {
                if ((set & f) == 0) continue;
                DateTime t;
                // When no time was recorded for a field, the issue's Updated is used, or Created
                // if Updated is unknown.
                if (!fieldTimes.TryGetValue(f, out t)) t = Updated != DateTime.MinValue ? Updated : Created;
                setTime(s, f, t);
            }
        }

        /// <summary>The issue as a message. With withComments its comments go along, in order.</summary>
        public SMarker create(bool withComments = true)
        {
            // The data values come from the change record built from this issue, while the header
            // values come straight from the issue's properties.
            SMarker.Diff d = SMarker.Diff.create(this);
            var s = new SMarker
            {
                GUID = GUID, id = Id, author = Author, created = Created, last_changes = Updated, version = Version,
                unread = Unread, unread_comments = UnreadComments,
                last_order_comments = LastOrderComments, last_request_order_comments = LastRequestOrderComments,
                reporter = d.reporter, lines = d.lines, title = d.title, status = d.status, t_status = t_Status,
                assigned = d.assigned, watchers = d.watchers, visibility = d.visibility, tags = d.tags, deadline = d.deadline,
                camera = d.camera, snapshot = d.snapshot, t_snapshot = t_snapshot, selections = d.selections,
                sectioncuts = d.sectioncuts, sheet = d.sheet, compare_sheet = d.compare_sheet, clash = d.clash,
                vis_select = d.vis_select, color_select = d.color_select, phase_select = d.phase_select,
                priority = d.priority, bind3d = d.bind3d, internal_properties = d.internal_properties,
                t_internal_properties = t_internal_properties, stamp_color = d.stamp_color, stamp_abbr = d.stamp_abbr,
                stamp_scale = d.stamp_scale, pin = d.pin, procore = d.procore, zenrovex_links = d.zenrovex_links,
                markups_comment_GUID = markups_comment_GUID,
            };
            s.update_guid();
            // The text form of the GUID is set only when a markups comment is linked; otherwise
            // that field keeps its default value.
            if (markups_comment_GUID != Guid.Empty) s.markups_comment_guid = markups_comment_GUID.ToString();
            // Times are stamped after every data field is filled in, because stampTimes decides
            // from which fields hold a value.
            stampTimes(s);
            // Markups are not part of the change record, so they are converted on their own.
            if (Markups != null) s.markups = Markup.Create(Markups);
            // Comments are sent in their current sorted order; create(false) leaves them out, as
            // from() does when it compares.
            if (withComments && orderComments != null)
                s.comments = orderComments.ConvertAll(c => c.create());
            return s;
        }

        /// <summary>
        /// Takes the state of s into this issue and returns the fields that changed. The header
        /// (id, author, created, version) follows s unless isIgnoreReadOnlyField; the unread
        /// counters only with includeUndears. isReplaceComments puts the comments of s in place
        /// of these, updateComments merges them in. The out_ flags concern the cache, which
        /// keeps the snapshot files and transactions itself.
        /// </summary>
        public Field from(SMarker s, bool out_noSaveSnapshot, bool out_noCommitTransaction, bool isReplaceComments,
            bool updateComments = false, bool isIgnoreReadOnlyField = false, bool includeUndears = false)
        {
            // The current state is captured before anything is changed, so changes holds
            // old-versus-new differences. Comments are not part of that comparison.
            Field changes = Compare(create(false), s);
            if (!isIgnoreReadOnlyField)
            {
                // created counts only when the message carries one. A message without it neither
                // sets Header nor clears Created.
                if (Id != s.id || !string.Equals(Author, s.author) || Version != s.version || (s.created != DateTime.MinValue && Created != s.created))
                    changes |= Field.Header;
                Id = s.id;
                Author = s.author;
                Version = s.version;
                if (s.created != DateTime.MinValue) Created = s.created;
            }
            // Updated only moves forward. For example, a message stamped earlier than the issue's
            // current Updated leaves Updated as it is.
            if (s.last_changes > Updated) Updated = s.last_changes;
            // The comment order counter is always taken from the message, whatever the flags say.
            LastOrderComments = s.last_order_comments;
            if (includeUndears)
            {
                Unread = s.unread;
                UnreadComments = s.unread_comments;
            }
            // Only fields that differ are copied. Unchanged fields keep their values and their
            // recorded times.
            setData(s, changes & ~Field.Header);
            // Markups are rebuilt when their comment GUID changed, or whenever the message carries
            // markups at all.
            if ((changes & Field.Markups) != 0 || s.markups != null)
                Markups = Markup.From(s.markups);

            if (isReplaceComments)
            {
                // Replacing starts from an empty list, so a message with no comments leaves the
                // issue with none.
                orderComments = new List<Comment>();
                if (s.comments != null) insertComments(s.comments);
            }
            else if (updateComments && s.comments != null)
                insertComments(s.comments);
            return changes;
        }

        /// <summary>An issue holding the values of a change record.</summary>
        public static Marker FromDiff(SMarker.Diff d)
        {
            // The message holds only the data values of the record. It carries no GUID, author or
            // dates, so those stay at their defaults.
            var s = new SMarker
            {
                reporter = d.reporter, lines = d.lines, title = d.title, status = d.status, assigned = d.assigned,
                watchers = d.watchers, visibility = d.visibility, tags = d.tags, deadline = d.deadline, camera = d.camera,
                snapshot = d.snapshot, selections = d.selections, sectioncuts = d.sectioncuts, sheet = d.sheet,
                compare_sheet = d.compare_sheet, clash = d.clash, vis_select = d.vis_select, color_select = d.color_select,
                phase_select = d.phase_select, version = d.version, priority = d.priority, bind3d = d.bind3d,
                internal_properties = d.internal_properties, stamp_color = d.stamp_color, stamp_abbr = d.stamp_abbr,
                stamp_scale = d.stamp_scale, procore = d.procore, pin = d.pin, zenrovex_links = d.zenrovex_links,
            };
            // The resulting issue has an empty GUID and the record's version, and it is not linked
            // to any stored issue.
            var m = new Marker { GUID = Guid.Empty, Version = d.version };
            // Every data field except Markups is copied. A change record carries no markups.
            m.setData(s, AllData & ~Field.Markups);
            return m;
        }

        #endregion

        #region comments

        /// <summary>
        /// Adds or updates (by GUID) the comments of the messages and returns them as they now stand
        /// in the issue. The list stays ordered: comments the server numbered by id, then the others
        /// by time.
        /// </summary>
        public List<Comment> insertComments(List<SMarker.Comment> scomments)
        {
            // The list is created on first use, so an issue that had no comments can still receive
            // them.
            if (orderComments == null) orderComments = new List<Comment>();
            var res = new List<Comment>();
            foreach (var sc in scomments)
            {
                if (sc == null) continue;
                var c = Comment.New(sc);
                // Comments are matched by GUID. A match is replaced by the new comment, but it
                // keeps its local isPosted flag, which the message does not set.
                int i = orderComments.FindIndex(x => x.GUID == c.GUID);
                if (i >= 0)
                {
                    c.isPosted = orderComments[i].isPosted;
                    orderComments[i] = c;
                }
                else
                    orderComments.Add(c);
                // The result keeps the input order and includes both replaced and new comments;
                // null entries are skipped.
                res.Add(c);
            }
            sortComments();
            return res;
        }

        /// <summary>Adds new comments (those already present by GUID are left) and returns how many were added.</summary>
        public int addComments(List<Comment> comments)
        {
            if (orderComments == null) orderComments = new List<Comment>();
            int added = 0;
            foreach (var c in comments)
            {
                // A GUID already present is skipped, even if it appeared earlier in the same input
                // list. So only the first of two duplicates is added.
                if (c == null || orderComments.Exists(x => x.GUID == c.GUID)) continue;
                orderComments.Add(c);
                added++;
            }
            sortComments();
            return added;
        }

        /// <summary>
        /// Each comment is removed by GUID; see removeComment.
        /// </summary>
        public void removeComments(List<SMarker.Comment> comments)
        {
            foreach (var c in comments) removeComment(c);
        }

        public void removeComment(SMarker.Comment c)
        {
            // Every entry with the same GUID is removed. A null comment or an issue with no
            // comments leaves everything as it is.
            if (c != null && orderComments != null)
                orderComments.RemoveAll(x => x.GUID == c.GUID);
        }

        void sortComments()
        {
            // An Id above zero marks a comment the server numbered; zero or a negative Id marks a
            // local one.
            var numbered = orderComments.FindAll(c => c.Id > 0);
            var local = orderComments.FindAll(c => c.Id <= 0);
            numbered.Sort((a, b) => a.Id.CompareTo(b.Id));
            // A stable order by time for the local ones: equal times keep their order.
            var ordered = new List<KeyValuePair<int, Comment>>();
            for (int i = 0; i < local.Count; i++) ordered.Add(new KeyValuePair<int, Comment>(i, local[i]));
            // The original index breaks ties. For example, two local comments created at the same
            // instant, at positions 0 and 1, stay in that order.
            ordered.Sort((a, b) => { int r = a.Value.Created.CompareTo(b.Value.Created); return r != 0 ? r : a.Key.CompareTo(b.Key); });
            // orderComments becomes a new list, with numbered comments first and local ones after
            // them.
            orderComments = numbered;
            foreach (var kv in ordered) orderComments.Add(kv.Value);
        }

        /// <summary>The markups shown on the issue become those of the comment.</summary>
        public void updateMarkups(MarkupsComment markupsComment)
        {
            // A null comment clears both the markups and the link to their comment.
            Markups = markupsComment != null ? markupsComment.Markups : null;
            markups_comment_GUID = markupsComment != null ? markupsComment.GUID : Guid.Empty;
        }

        /// <summary>A new markups comment takes a fresh GUID, and the issue points at it.</summary>
        public void updateMarkupsCommentGUID(MarkupsComment markupsComment)
        {
            // The comment's GUID is overwritten, so the comment must not be null and must not
            // already be referenced by that GUID elsewhere.
            markupsComment.GUID = Guid.NewGuid();
            markups_comment_GUID = markupsComment.GUID;
        }

        #endregion

        public bool IsExistClash() { return clash != null; }

        #region clash properties

        /// <summary>The distinct values of a clash property over the clash items (both sides of each).</summary>
        public List<string> getClashPropList(ClashProp prop)
        {
            // An issue without a clash yields an empty list.
            var res = new List<string>();
            if (clash == null) return res;
            // Null and empty values are skipped. Repeated values are kept once, in the order first
            // seen.
            Action<string> add = v => { if (!string.IsNullOrEmpty(v) && !res.Contains(v)) res.Add(v); };
            // The test value comes from the clash itself, and the items are not read.
            if (prop == ClashProp.test)
            {
                add(clash.Test);
                return res;
            }
            foreach (var item in clash.Items)
            {
                var i = item.data;
                switch (prop)
                {
                    // Each item adds the values of both clash sides. The disciplines are converted
                    // to text with ToString.
                    case ClashProp.discipline: add(i.discipline0.ToString()); add(i.discipline1.ToString()); break;
                    case ClashProp.category: add(i.category0); add(i.category1); break;
                    case ClashProp.src: add(i.src0); add(i.src1); break;
                    // Level, gridx and gridy take one value per item: gridx reads grid1 and gridy
                    // reads grid2. A prop with no case here adds nothing.
                    case ClashProp.level: add(i.level); break;
                    case ClashProp.gridx: add(i.grid1); break;
                    case ClashProp.gridy: add(i.grid2); break;
                }
            }
            return res;
        }

        /// <summary>The issue has one of the values.</summary>
        public bool IsExistOneOfClashProps(ClashProp prop, List<string> values)
        {
            var own = getClashPropList(prop);
            // An empty values list gives false.
            return values.Exists(v => own.Contains(v));
        }

        /// <summary>The issue has every one of the values.</summary>
        public bool IsExistAllClashProps(ClashProp prop, List<string> values)
        {
            var own = getClashPropList(prop);
            // An empty values list gives true, since TrueForAll holds over no elements.
            return values.TrueForAll(v => own.Contains(v));
        }

        #endregion
    }
}
