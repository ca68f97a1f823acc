/*
 * Merges, versions, packs and reads SMarker data. from() merges another marker field by field,
 * using per-field timestamps and the incoming fromJsonFields mask. GetState() builds on from(): it
 * copies the marker, then walks Differences comments backwards to rebuild an earlier state. The
 * comment helpers match comments by GUID and keep them ordered by id. toStorage and fromStorage
 * move selections (10 or more) and clash data into storage objects and back, so the live fields
 * are null between the two calls. ToLocal, ToWorld and ConvertPositioning rewrite camera, sheet
 * and section-cut coordinates in place, and the nested Vector2 reads x and y from protocol-buffer
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using amazon;
using LitJson;

namespace vim
{
    //------------------------------------------------------------------------
    public partial class SMarker
    {
        //-----------------------------------------------------------------------------------------
        public void fromWebDefaults(SMarker s)
        {
            // Only the assignee and its timestamp are taken from s, and only when the assignee
            // strings differ by ordinal comparison. If they are equal, a differing t_assigned in s
            // is not applied.
            if (!string.Equals(assigned, s.assigned))
            {
                assigned = s.assigned;
                t_assigned = s.t_assigned;
            }
        }

        //-----------------------------------------------------------------------------------------
        public List<Marker.Selection> getSelections()
        {
            // A null selections list yields null rather than an empty list. After toStorage has
            // packed 10 or more selections, selections is null, so this also returns null until
            // fromStorage restores them.
            if (selections != null)
            {
                // Each stored selection is wrapped in a new Marker.Selection, in the same order,
                // in a list separate from selections.
                var v = new List<Marker.Selection>(selections.Count);
                foreach (var cs in selections)
                    v.Add(new Marker.Selection(cs));
                return v;
            }
            else
                return null;
        }
        //-----------------------------------------------------------------------------------------
        public List<Marker.Plane> getSectioncuts(bool isValidBind, Transform_d bind, int version)
        {
            // Same as getSelections: null in, null out. Every plane is built with the same
            // isValidBind, bind and version, so the caller decides once how bind data is read for
            // the whole list.
            if (sectioncuts != null)
            {
                var v = new List<Marker.Plane>(sectioncuts.Count);
                foreach (var cs in sectioncuts)
                    v.Add(new Marker.Plane(isValidBind, bind, version, cs));
                return v;
            }
            else
                return null;
        }

        //-----------------------------------------------------------------------------------------
        public static void toStorage(List<SMarker.Comment> list)
        {
            // Packs the marker snapshots held by Differences comments into storage form; other
            // comment types are left alone. A null list is a no-op.
            if (list != null)
            {
                foreach (var c in list)
                {
                    if (c.type == SMarker.Comment.CommentType.Differences)
                    {
                        if (c.prev_marker != null)
                        {
                            // Selections are packed only from 10 entries upward; a list of 9 stays
                            // as it is. Clash data below is packed whenever it is present.
                            if (c.prev_marker.selections != null && c.prev_marker.selections.Count >= 10)
                            {
                                // The live field is cleared right after packing, so from here the
                                // data is reachable only through selections_storage until
                                // fromStorage runs.
                                c.prev_marker.selections_storage = new SelectionStorage(c.prev_marker.selections, true);
                                c.prev_marker.selections = null;
                            }
                            if (c.prev_marker.clash != null)
                            {
                                c.prev_marker.clash_storage = new ClashStorage(c.prev_marker.clash, true);
                                c.prev_marker.clash = null;
                            }
                        }

                        // new_marker gets the same treatment as prev_marker; each side is checked
                        // on its own, so either one may be null.
                        if (c.new_marker != null)
                        {
                            if (c.new_marker.selections != null && c.new_marker.selections.Count >= 10)
                            {
                                c.new_marker.selections_storage = new SelectionStorage(c.new_marker.selections, true);
                                c.new_marker.selections = null;
                            }
                            if (c.new_marker.clash != null)
                            {
                                c.new_marker.clash_storage = new ClashStorage(c.new_marker.clash, true);
                                c.new_marker.clash = null;
                            }
                        }
                    }
                }
            }
        }
        //---------------------------------------------
        public void toStorage()
        {
            // Same rule as for comment markers: 10 or more selections go into selection_storage
            // and selections is cleared, and clash is packed whenever set. The comments' markers
            // are packed afterwards, so one call covers the marker and its history.
            if (selections != null && selections.Count >= 10)
            {
                selection_storage = new SelectionStorage(selections, true);
                selections = null;
            }
            if (clash != null)
            {
                clash_storage = new ClashStorage(clash, true);
                clash = null;
            }
            toStorage(comments);
        }
        //-----------------------------------------------------------------------------------------
        public static void fromStorage(List<SMarker.Comment> list)
        {
            // Reverses the static toStorage: any storage object found is unpacked back into the
            // live field and dropped. A second call then finds no storage and changes nothing.
            if (list != null)
            {
                foreach (var c in list)
                {
                    if (c.type == SMarker.Comment.CommentType.Differences)
                    {
                        if (c.prev_marker != null)
                        {
                            // Unpacking depends on the storage object alone, not on the count that
                            // was used when packing.
                            if (c.prev_marker.selections_storage != null)
                            {
                                c.prev_marker.selections = c.prev_marker.selections_storage.GetSelection();
                                c.prev_marker.selections_storage = null;
                            }
                            if (c.prev_marker.clash_storage != null)
                            {
                                c.prev_marker.clash = c.prev_marker.clash_storage.GetClash();
                                c.prev_marker.clash_storage = null;
                            }
                        }

                        if (c.new_marker != null)
                        {
                            if (c.new_marker.selections_storage != null)
                            {
                                c.new_marker.selections = c.new_marker.selections_storage.GetSelection();
                                c.new_marker.selections_storage = null;
                            }
                            if (c.new_marker.clash_storage != null)
                            {
                                c.new_marker.clash = c.new_marker.clash_storage.GetClash();
                                c.new_marker.clash_storage = null;
                            }
                        }
                    }
                }
            }
        }
        //---------------------------------------------
        public void fromStorage()
        {
            // Restores this marker's own selections and clash first, then those in every
            // Differences comment. Fields without a storage object keep their current value.
            if (selection_storage != null)
            {
                selections = selection_storage.GetSelection();
                selection_storage = null;
            }
            if (clash_storage != null)
            {
                clash = clash_storage.GetClash();
                clash_storage = null;
            }
            fromStorage(comments);
        }
        //-----------------------------------------------------------------------------------------
        public bool from(SMarker s, bool onlyChanges, bool includeUndears, bool includeComments = false)
        {
            // Changed records whether any field was overwritten and is the return value.
            bool Changed = false;
            // Check tests the incoming marker's fromJsonFields mask. A set bit makes a field count
            // even when its timestamp in s is MinValue.
            Func<SMarker.Field, bool> Check = (fieldBit) =>
            {
                return (s.fromJsonFields & fieldBit) != 0;
            };
            // The timestamps are compared by plain inequality, so an older incoming timestamp also
            // counts as a change and overwrites the local value.
            Func<DateTime, DateTime, bool> IsDateChanged = (current, newVal) =>
            {
                return newVal != current;
            };

            // The scalar identity fields share one rule. With onlyChanges, an empty value in s (0,
            // null, an empty string or MinValue) is ignored; without onlyChanges, s is copied as
            // it is. Example: onlyChanges = true and s.id = 0 leave id unchanged.
            if (s.id != 0 || !onlyChanges) if (id != s.id) { id = s.id; Changed = true; }
            if (!System.String.IsNullOrEmpty(s.author) || !onlyChanges) if (author != s.author) { author = s.author; Changed = true; }
            // guid and GUID are copied together, but only the guid string is compared, so a
            // differing GUID with an equal string is not copied.
            if (!String.IsNullOrEmpty(s.guid) || !onlyChanges)
            {
                if (guid != s.guid)
                {
                    guid = s.guid;
                    GUID = s.GUID;
                    Changed = true;
                }
            }
            if (s.version != 0 || !onlyChanges)
            {
                if (version != s.version)
                {
                    version = s.version;
                    Changed = true;
                }
            }

            if (s.created != System.DateTime.MinValue || !onlyChanges) if (created != s.created) { created = s.created; Changed = true; }

            //Camera
            if (!(s.t_camera == System.DateTime.MinValue && onlyChanges) || Check(Field.Camera))
                if (IsDateChanged(t_camera, s.t_camera))
                {
                    // A field is considered when s has a real timestamp, when onlyChanges is
                    // false, or when its bit is set in fromJsonFields, and it is then applied only
                    // if the timestamps differ; every timestamped field below follows this gate.
                    // The value and its timestamp are always taken together, so merging the same s
                    // again is a no-op. Example: with onlyChanges = true, s.t_camera = MinValue
                    // and no Camera bit, camera is skipped.
                    camera = s.camera; t_camera = s.t_camera; Changed = true;
                }

            //Bind3d
            if (!(s._t_bind3d == System.DateTime.MinValue && onlyChanges) || Check(Field.Bind3d))
                if (IsDateChanged(_t_bind3d, s._t_bind3d))
                {
                    bind3d = s.bind3d; _t_bind3d = s._t_bind3d; Changed = true;
                }
            //Snapshot
            if (!(s.t_snapshot == System.DateTime.MinValue && onlyChanges) || Check(Field.Snapshot))
                if (!SMarker.Snapshot.IsEquals(snapshot, s.snapshot))
                {
                    // Snapshot is the exception: it is compared by content through
                    // Snapshot.IsEquals, not by timestamp. A newer t_snapshot with equal content
                    // is therefore not copied and does not set Changed.
                    snapshot = s.snapshot; t_snapshot = s.t_snapshot; Changed = true;
                }
            //Selections
            if (!(s.t_selections == System.DateTime.MinValue && onlyChanges) || Check(Field.Selections))
                if (IsDateChanged(t_selections, s.t_selections))
                {
                    // Selections are rebuilt entry by entry, copying only authoring_tool_id and
                    // unique_evvirel_id; no other member of an incoming Selection is carried over.
                    // A null list in s clears the local one.
                    if (s.selections != null)
                    {
                        selections = new List<Selection>(s.selections.Count);
                        foreach (var cs in s.selections)
                            selections.Add(new Selection { authoring_tool_id = cs.authoring_tool_id, unique_evvirel_id = cs.unique_evvirel_id });
                    }
                    else
                        selections = null;

                    t_selections = s.t_selections;
                    Changed = true;
                }
            //Sectioncuts
            if (!(s.t_sectioncuts == System.DateTime.MinValue && onlyChanges) || Check(Field.Sectioncuts))
                if (IsDateChanged(t_sectioncuts, s.t_sectioncuts))
                {
                    if (s.sectioncuts != null)
                    {
                        // A new list is built, so later adds or removals on s.sectioncuts do not
                        // touch this marker's list. The Plane elements are placed in it as they
                        // are.
                        sectioncuts = new List<Plane>(s.sectioncuts.Count);
                        foreach (var cs in s.sectioncuts)
                            sectioncuts.Add(cs);
                    }
                    else
                        sectioncuts = null;

                    t_sectioncuts = s.t_sectioncuts;
                    Changed = true;
                }
            //Sheet
            if (!(s.t_sheet == System.DateTime.MinValue && onlyChanges) || Check(Field.Sheet))
                if (IsDateChanged(t_sheet, s.t_sheet))
                {
                    sheet = s.sheet; t_sheet = s.t_sheet; Changed = true;
                }
            //CompareSheet
            if (!(s.t_compare_sheet == System.DateTime.MinValue && onlyChanges) || Check(Field.CompareSheet))
                if (IsDateChanged(t_compare_sheet, s.t_compare_sheet))
                {
                    compare_sheet = s.compare_sheet; t_compare_sheet = s.t_compare_sheet; Changed = true;
                }
            //Clash
            if (!(s.t_clash == System.DateTime.MinValue && onlyChanges) || Check(Field.Clash))
                if (IsDateChanged(t_clash, s.t_clash))
                {
                    clash = s.clash; t_clash = s.t_clash; Changed = true;
                }
            //VisSelect
            if (!(s.t_vis_select == System.DateTime.MinValue && onlyChanges) || Check(Field.VisSelect))
                if (IsDateChanged(t_vis_select, s.t_vis_select))
                {
                    // The three selection filters are taken through clone(), and a null in s stays
                    // null.
                    vis_select = s.vis_select != null ? s.vis_select.clone() : null; t_vis_select = s.t_vis_select; Changed = true;
                }
            //ColorSelect
            if (!(s.t_color_select == System.DateTime.MinValue && onlyChanges) || Check(Field.ColorSelect))
                if (IsDateChanged(t_color_select, s.t_color_select))
                {
                    color_select = s.color_select != null ? s.color_select.clone() : null; t_color_select = s.t_color_select; Changed = true;
                }
            //PhaseSelect
            if (!(s.t_phase_select == System.DateTime.MinValue && onlyChanges) || Check(Field.PhaseSelect))
                if (IsDateChanged(t_phase_select, s.t_phase_select))
                {
                    phase_select = s.phase_select != null ? s.phase_select.clone() : null; t_phase_select = s.t_phase_select; Changed = true;
                }
            //Markups
            if (!(s.t_markups == System.DateTime.MinValue && onlyChanges) || Check(Field.Markups))
                if (IsDateChanged(t_markups, s.t_markups))
                {
                    if (s.markups != null)
                    {
                        // The markup list is rebuilt here. markups_comment_GUID and
                        // markups_comment_guid move under the same t_markups gate, so the owning
                        // comment reference stays paired with the copied list.
                        markups = new List<Markup>(s.markups.Count);
                        foreach (var cs in s.markups)
                            markups.Add(cs);
                    }
                    else
                        markups = null;
                    t_markups = s.t_markups;
                    markups_comment_GUID = s.markups_comment_GUID;
                    markups_comment_guid = s.markups_comment_guid;
                    Changed = true;
                }
            // The unread flags have no timestamp and ignore onlyChanges. They are compared and
            // copied only when includeUndears is true, as GetState requests.
            if (includeUndears)
            {
                if (unread != s.unread || unread_comments != s.unread_comments)
                {
                    unread = s.unread;
                    unread_comments = s.unread_comments;
                    Changed = true;
                }
            }
            //Reporter
            if (!(s.t_reporter == System.DateTime.MinValue && onlyChanges) || Check(Field.Reporter))
            {
                if (IsDateChanged(t_reporter, s.t_reporter))
                {
                    reporter = s.reporter; t_reporter = s.t_reporter; Changed = true;
                }
            }
            //Lines
            if (!(s.t_lines == System.DateTime.MinValue && onlyChanges) || Check(Field.Lines))
            {
                if (IsDateChanged(t_lines, s.t_lines))
                {
                    lines = s.lines; t_lines = s.t_lines; Changed = true;
                }
            }
            //Title
            if (!(s.t_title == System.DateTime.MinValue && onlyChanges) || Check(Field.Title))
            {
                if (IsDateChanged(t_title, s.t_title))
                {
                    title = s.title; t_title = s.t_title; Changed = true;
                }
            }
            //Status
            if (!(s.t_status == System.DateTime.MinValue && onlyChanges) || Check(Field.Status))
            {
                if (IsDateChanged(t_status, s.t_status))
                {
                    status = s.status; t_status = s.t_status; Changed = true;
                }
            }
            //Priority
            if (!(s.t_priority == System.DateTime.MinValue && onlyChanges) || Check(Field.Priority))
            {
                if (IsDateChanged(t_priority, s.t_priority))
                {
                    priority = s.priority; t_priority = s.t_priority; Changed = true;
                }
            }
            //Assigned
            if (!(s.t_assigned == System.DateTime.MinValue && onlyChanges) || Check(Field.Assigned))
            {
                if (IsDateChanged(t_assigned, s.t_assigned))
                {
                    assigned = s.assigned; t_assigned = s.t_assigned; Changed = true;
                }
            }
            //Watchers
            if (!(s.t_watchers == System.DateTime.MinValue && onlyChanges) || Check(Field.WatcherS))
            {
                if (IsDateChanged(t_watchers, s.t_watchers))
                {
                    watchers = s.watchers; t_watchers = s.t_watchers; Changed = true;
                }
            }
            //Visibility
            if (!(s.t_visibility == System.DateTime.MinValue && onlyChanges) || Check(Field.Visibility))
            {
                if (IsDateChanged(t_visibility, s.t_visibility))
                {
                    visibility = s.visibility; t_visibility = s.t_visibility; Changed = true;
                }
            }
            //Tags
            if (!(s.t_tags == System.DateTime.MinValue && onlyChanges) || Check(Field.Tags))
            {
                if (IsDateChanged(t_tags, s.t_tags))
                {
                    tags = s.tags; t_tags = s.t_tags; Changed = true;
                }
            }
            //Deadline
            if (!(s.t_deadline == System.DateTime.MinValue && onlyChanges) || Check(Field.Deadline))
            {
                if (IsDateChanged(t_deadline, s.t_deadline))
                {
                    deadline = s.deadline; t_deadline = s.t_deadline; Changed = true;
                }
            }
            //internal_properties
            if (!(s.t_internal_properties == System.DateTime.MinValue && onlyChanges) || Check(Field.InternalProperties))
            {
                if (IsDateChanged(t_internal_properties, s.t_internal_properties))
                {
                    // internal_properties is rebuilt through its copy constructor instead of being
                    // shared with s; a null in s clears it.
                    if (s.internal_properties != null)
                        internal_properties = new InternalProperties(s.internal_properties);
                    else
                        internal_properties = null;
                    t_internal_properties = s.t_internal_properties;
                    Changed = true;
                }
            }
            //StampColor
            if (!(s.t_stamp_color == System.DateTime.MinValue && onlyChanges) || Check(Field.StampColor))
            {
                if (IsDateChanged(t_stamp_color, s.t_stamp_color))
                {
                    stamp_color = s.stamp_color; t_stamp_color = s.t_stamp_color; Changed = true;
                }
            }
            //StampAbbr
            if (!(s.t_stamp_abbr == System.DateTime.MinValue && onlyChanges) || Check(Field.StampAbbr))
            {
                if (IsDateChanged(t_stamp_abbr, s.t_stamp_abbr))
                {
                    stamp_abbr = s.stamp_abbr; t_stamp_abbr = s.t_stamp_abbr; Changed = true;
                }
            }
            //StampScale
            if (!(s.t_stamp_scale == System.DateTime.MinValue && onlyChanges) || Check(Field.StampScale))
            {
                if (IsDateChanged(t_stamp_scale, s.t_stamp_scale))
                {
                    stamp_scale = s.stamp_scale; t_stamp_scale = s.t_stamp_scale; Changed = true;
                }
            }
            //Pin
            if (!(s.t_pin == System.DateTime.MinValue && onlyChanges) || Check(Field.Pin))
            {
                if (IsDateChanged(t_pin, s.t_pin))
                {
                    // pin goes through clone(), like the selection filters.
                    pin = s.pin != null ? s.pin.clone() : null; t_pin = s.t_pin; Changed = true;
                }
            }
            //Procore
            if (!(s.t_procore == System.DateTime.MinValue && onlyChanges) || Check(Field.Procore))
            {
                if (IsDateChanged(t_procore, s.t_procore))
                {
                    procore = s.procore; t_procore = s.t_procore; Changed = true;
                }
            }
            //ZENROVEXLinks
            if (!(s.t_zenrovex_links == System.DateTime.MinValue && onlyChanges) || Check(Field.ZENROVEXLinks))
            {
                if (IsDateChanged(t_zenrovex_links, s.t_zenrovex_links))
                {
                    zenrovex_links = s.zenrovex_links; t_zenrovex_links = s.t_zenrovex_links; Changed = true;
                }
            }
            // Comments are replaced as a whole list, not merged, and this does not set Changed, so
            // the return value reports field changes only. With onlyChanges, a null list in s
            // keeps the local comments.
            if (includeComments)
            {
                if (s.comments != null || !onlyChanges)
                {
                    comments = s.comments;
                }
            }
            // last_order_comments uses the same rule as id and version: zero means absent.
            if (s.last_order_comments != 0 || !onlyChanges)
            {
                if (last_order_comments != s.last_order_comments)
                {
                    last_order_comments = s.last_order_comments;
                    Changed = true;
                }
            }
            return Changed;
        }
        //-----------------------------------------------------------------------------------------
        private void reorderComment(int indx)
        {
            // Takes the comment out and re-inserts it before the first comment with a larger id or
            // with id 0, so zero-id comments stay after the positive ids. Example: ids [1, 3, 0,
            // 2] with indx = 3 become [1, 3, 0], then [1, 2, 3, 0].
            var c = comments[indx];
            comments.RemoveAt(indx);

            for (int i = 0; i < comments.Count; i++)
            {
                var c2 = comments[i];
                if (c.id < c2.id || c2.id == 0)
                {
                    comments.Insert(i, c);
                    return;
                }
            }
            // No larger or zero id was found, so the comment belongs at the end.
            comments.Add(c);
        }
        //-----------------------------------------------------------------------------------------
        private void checkOrderComment(int indx)
        {
            var c = comments[indx];
            // Comments with an id of 0 or below are never moved by this check.
            if (c.id <= 0)
                return;

            // Only one neighbour is checked: the previous one when indx > 0, otherwise the next
            // one. Example: ids [5, 2] with indx = 1 see 5 > 2, and reorderComment turns them into
            // [2, 5].
            if (indx > 0)
            {
                var c1 = comments[indx - 1];
                if (c1.id == 0 || c1.id > c.id)
                {
                    reorderComment(indx);
                    return;
                }
            }
            else if (indx < comments.Count - 1)
            {
                // At the head of the list the comment moves only when the next id is positive and
                // smaller; a zero-id successor is already where reorderComment would leave it.
                var c1 = comments[indx + 1];
                if (c1.id != 0 && c1.id < c.id)
                {
                    reorderComment(indx);
                    return;
                }
            }
        }
        //-----------------------------------------------------------------------------------------
        public int insertComments(List<SMarker.Comment> scomments)
        {
            // count is the number of comments appended; merged comments are not counted.
            int count = 0;
            if (comments == null)
                comments = new List<SMarker.Comment>();
            // scomments itself must not be null; null entries inside it are skipped.
            foreach (var cs in scomments)
            {
                if (cs == null)
                    continue;
                SMarker.Comment f = null;
                int i = 0;
                // Linear GUID search. After the loop, i is either the match's index or
                // comments.Count, which is exactly the index the appended comment gets below, so
                // checkOrderComment receives the right position in both cases.
                for (; i < comments.Count; i++)
                {
                    var c = comments[i];
                    if (c.GUID == cs.GUID)
                    {
                        f = c;
                        break;
                    }
                }
                if (f == null)
                {
                    // A duplicate GUID later in scomments then finds this entry and is merged into
                    // it instead of being appended twice.
                    comments.Add(cs);
                    count++;
                }
                else
                {
                    // An existing comment is updated in place through its own from() and keeps its
                    // list position until the order check.
                    f.from(cs);
                }
                // Runs for appended and merged comments alike, so any comment whose id is out of
                // order is moved.
                checkOrderComment(i);
            }
            return count;
        }
        //-----------------------------------------------------------------------------------------
        public SMarker.Comment getComment(System.Guid GUID)
        {
            if (comments != null)
            {
                // Returns the first comment with a matching GUID, or null when none matches or
                // comments is null.
                foreach (var c in comments)
                {
                    if (c.GUID == GUID)
                    {
                        return c;
                    }
                }
            }
            return null;
        }
        //-----------------------------------------------------------------------------------------
        protected internal void removeComments(List<SMarker.Comment> _comments)
        {
            // Matching is by GUID, not by reference, so a copy of a comment removes the stored
            // instance. Only the first match is removed for each entry, and comments must already
            // exist.
            foreach (var cr in _comments)
            {
                SMarker.Comment cf = null;
                foreach (var c in comments)
                {
                    if (c.GUID == cr.GUID)
                    {
                        cf = c;
                        break;
                    }
                }
                if (cf != null)
                {
                    comments.Remove(cf);
                }
            }
        }
        //-----------------------------------------------------------------------------------------
        protected internal void removeComment(SMarker.Comment cs)
        {
            // A null argument is ignored. Otherwise the first comment with the same GUID is
            // removed, and a GUID that is not present leaves the list unchanged.
            if (cs == null)
                return;
            SMarker.Comment cf = null;
            foreach (var c in comments)
            {
                if (c.GUID == cs.GUID)
                {
                    cf = c;
                    break;
                }
            }
            if (cf != null)
            {
                comments.Remove(cf);
            }
        }
        //-----------------------------------------------------------------------------------------
        /// <summary>
        /// Проверка доступности маркера для текущего пользователя
        /// </summary>
        public bool isAvailable(bool IsEnableViewPublic)
        {
            // Public visibility grants access only when the caller enables it.
            if (visibility == SMarker.VisibilityEnum.All && IsEnableViewPublic)
                return true;
            // A marker with no author is visible to everyone.
            if (String.IsNullOrEmpty(author))
                return true;

            // The remaining checks compare the current user's e-mail with the author, the assignee
            // and each watcher, using exact, case-sensitive string equality.
            String user = UserInfo.CurrentUserEMail;
            if (String.Equals(author, user))
                return true;
            if (String.Equals(assigned, user))
                return true;
            if (watchers != null)
            {
                foreach (var w in watchers)
                    if (String.Equals(w, user))
                        return true;
            }

            return false;
        }
        //-------------------------------------------------------------------------------------------
        public SMarker ToLocal()
        {
            // Converts in place and returns this for chaining. Positions go through PointToLocal
            // and directions through VectorToLocal, so forward and up stay directions. No flag
            // records the conversion, so a second call converts again; ToWorld is the inverse.
            if (camera != null)
            {
                camera.position = Marker.api.PointToLocal(camera.position);
                camera.forward = Marker.api.VectorToLocal(camera.forward);
                camera.up = Marker.api.VectorToLocal(camera.up);
                camera.target = Marker.api.PointToLocal(camera.target);
            }
            if (sheet != null)
            {
                sheet.position3d = Marker.api.PointToLocal(sheet.position3d);
            }
            if (sectioncuts != null)
            {
                // The converted section cuts go into a new list that replaces the old one.
                List<Plane> list = new List<Plane>(sectioncuts.Count);
                foreach (Plane p in sectioncuts)
                    list.Add(Marker.api.PlaneToLocal(p));
                sectioncuts = list;
            }

            return this;
        }
        //-------------------------------------------------------------------------------------------
        public SMarker ToWorld()
        {
            if (camera != null)
            {
                // Inverse of ToLocal, with the same in-place rules and the same absence of a done
                // flag.
                camera.position = Marker.api.PointToWorld(camera.position);
                camera.forward = Marker.api.VectorToWorld(camera.forward);
                camera.up = Marker.api.VectorToWorld(camera.up);
                camera.target = Marker.api.PointToWorld(camera.target);
            }
            if (sheet != null)
            {
                sheet.position3d = Marker.api.PointToWorld(sheet.position3d);
            }
            if (sectioncuts != null)
            {
                List<Plane> list = new List<Plane>(sectioncuts.Count);
                foreach (Plane p in sectioncuts)
                    list.Add(Marker.api.PlaneToWorld(p));
                sectioncuts = list;
            }

            return this;
        }
        //-------------------------------------------------------------------------------------------
        public SMarker GetState(int iComment)
        {
            // s starts as a full copy of the current marker: onlyChanges = false lets every field
            // through, the unread flags are included, and comments are left out.
            SMarker s = new SMarker();
            s.from(this, false, true, false);
            // With no comments, or with iComment at or past the last comment, the current state is
            // the answer. In that case markups keep their copied value and are not rebuilt below.
            if( comments == null || comments.Count == 0 || (iComment>=comments.Count-1) ) return s;
            // Values below -1 are treated as -1, meaning the state before every comment.
            if (iComment < -1) iComment = -1;
            //find differences in later comments, and set fields to that comment's state
            Func<SMarker.Field, SMarker.Field, bool> IsChanged = (diff, field) =>
            {
                return (diff & field) != 0;
            };
            // Walks from the newest comment down to iComment + 1 and undoes each Differences
            // comment by restoring prev_marker values for the fields flagged in its differences
            // mask. Older comments are visited last, so their values win. Example: with 5 comments
            // and iComment = 1, comments 4, 3 and 2 are undone; if 3 and 2 both changed the title,
            // comment 2's prev title remains.
            for (int i = comments.Count - 1; i > iComment; --i)
            {
                var comment = comments[i];
                if (comment.type == SMarker.Comment.CommentType.Differences)
                { 
                    // A Differences comment is expected to carry a prev_marker. If toStorage
                    // packed its selections or clash, those fields read as null here until
                    // fromStorage runs.
                    if(IsChanged(comment.differences,Field.Reporter))
                    {
                        s.reporter = comment.prev_marker.reporter;
                    }
                    if (IsChanged(comment.differences, Field.Lines))
                    {
                        s.lines = comment.prev_marker.lines;
                    }
                    if (IsChanged(comment.differences, Field.Title))
                    {
                        s.title = comment.prev_marker.title;
                    }
                    if (IsChanged(comment.differences, Field.Status))
                    {
                        s.status = comment.prev_marker.status;
                    }
                    if (IsChanged(comment.differences, Field.Priority))
                    {
                        s.priority = comment.prev_marker.priority;
                    }
                    if (IsChanged(comment.differences, Field.WatcherS))
                    {
                        s.watchers = comment.prev_marker.watchers;
                    }
                    if (IsChanged(comment.differences, Field.Visibility))
                    {
                        s.visibility = comment.prev_marker.visibility;
                    }
                    if (IsChanged(comment.differences, Field.Tags))
                    {
                        s.tags = comment.prev_marker.tags;
                    }
                    if (IsChanged(comment.differences, Field.Deadline))
                    {
                        s.deadline = comment.prev_marker.deadline;
                    }
                    if (IsChanged(comment.differences, Field.Assigned))
                    {
                        s.assigned = comment.prev_marker.assigned;
                    }
                    if (IsChanged(comment.differences, Field.Camera))
                    {
                        s.camera = comment.prev_marker.camera;
                    }
                    if (IsChanged(comment.differences, Field.Bind3d))
                    {
                        s.bind3d = comment.prev_marker.bind3d;
                    }
                    if (IsChanged(comment.differences, Field.Snapshot))
                    {
                        s.snapshot = comment.prev_marker.snapshot;
                    }
                    if (IsChanged(comment.differences, Field.Selections))
                    {
                        s.selections = comment.prev_marker.selections;
                    }
                    if (IsChanged(comment.differences, Field.Sectioncuts))
                    {
                        s.sectioncuts = comment.prev_marker.sectioncuts;
                    }
                    if (IsChanged(comment.differences, Field.Sheet))
                    {
                        s.sheet = comment.prev_marker.sheet;
                    }
                    if (IsChanged(comment.differences, Field.CompareSheet))
                    {
                        s.compare_sheet = comment.prev_marker.compare_sheet;
                    }
                    if (IsChanged(comment.differences, Field.Clash))
                    {
                        s.clash = comment.prev_marker.clash;
                    }
                    if (IsChanged(comment.differences, Field.VisSelect))
                    {
                        s.vis_select = comment.prev_marker.vis_select;
                    }
                    if (IsChanged(comment.differences, Field.ColorSelect))
                    {
                        s.color_select = comment.prev_marker.color_select;
                    }
                    if (IsChanged(comment.differences, Field.PhaseSelect))
                    {
                        s.phase_select = comment.prev_marker.phase_select;
                    }
                    if (IsChanged(comment.differences, Field.InternalProperties))
                    {
                        s.internal_properties = comment.prev_marker.internal_properties;
                    }
                    if (IsChanged(comment.differences, Field.StampColor))
                    {
                        s.stamp_color = comment.prev_marker.stamp_color;
                    }
                    if (IsChanged(comment.differences, Field.StampAbbr))
                    {
                        s.stamp_abbr = comment.prev_marker.stamp_abbr;
                    }
                    if (IsChanged(comment.differences, Field.StampScale))
                    {
                        s.stamp_scale = comment.prev_marker.stamp_scale;
                    }
                    if (IsChanged(comment.differences, Field.Pin))
                    {
                        s.pin = comment.prev_marker.pin;
                    }
                    if (IsChanged(comment.differences, Field.Procore))
                    {
                        s.procore = comment.prev_marker.procore;
                    }
                    if (IsChanged(comment.differences, Field.ZENROVEXLinks))
                    {
                        s.zenrovex_links = comment.prev_marker.zenrovex_links;
                    }
                }
            }
            // Markups are not undone from differences. They come from the last Markups comment at
            // or before iComment, and stay null when there is none, for example when iComment =
            // -1.
            s.markups = null;
            s.markups_comment_guid = null;
            s.markups_comment_GUID = Guid.Empty;
            // The forward scan lets a later Markups comment override an earlier one.
            for (int i = 0; i <= iComment; ++i)
            {
                var comment = comments[i];
                if (comment.type == SMarker.Comment.CommentType.Markups)
                {
                    s.markups = comment.markups;
                    s.markups_comment_guid = comment.guid;
                    s.markups_comment_GUID = comment.GUID;
                }
            }
            return s;
        }
        //-------------------------------------------------------------------------------------------
        public void ConvertPositioning(ProjectLocation pl, bool fromWorld)
        {
            // Only markers with a positive version and a given ProjectLocation are converted;
            // otherwise nothing changes. Unlike ToLocal, this rewrites the bind fields.
            if (this.@version > 0)
            {
                if (pl != null)
                {
                    if (camera != null)
                    {
                        // Logs the bind camera position as JSON before and after the conversion.
                        amazon.lib.Log.Write("markerConvertPositioning fromWorld = {0} : marker campos:[{1}]", fromWorld, JsonMapper.ToJson( this.camera.position_bind) );
                        camera.position_bind = pl.PointConvert(camera.position_bind, fromWorld);
                        camera.up_bind = pl.VectorConvert(camera.up_bind, fromWorld);
                        camera.forward_bind = pl.VectorConvert(camera.forward_bind, fromWorld);
                        amazon.lib.Log.Write("  campos after transform:[{0}]", JsonMapper.ToJson(this.camera.position_bind));
                        if (fromWorld)
                            if( camera.exist_target )
                            camera.target_bind = pl.PointConvert(camera.target_bind, true);
                    }
                    if (sectioncuts != null)
                    {
                        var list = new List<Plane>(sectioncuts.Count);
                        foreach (SMarker.Plane p in sectioncuts)
                        {
                            // Every section cut is rebuilt from its bind normal and distance. The
                            // converted plane fills both the plain and the bind fields, with dist
                            // narrowed to float, and exist_bind is set; Plane members not listed
                            // here get their defaults.
                            Plane3d t = pl.PlaneConvert(new Plane3d { normal = p.normal_bind.ToVector3d(), dist = p.dist_bind }, fromWorld);
                            Plane np = new Plane { dist = (float)t.dist, normal = t.normal.ToVector3(), exist_bind = true, dist_bind = t.dist, normal_bind = t.normal.ToVector3() };
                            list.Add(np);
                        }
                        sectioncuts = list;
                    }
                }
            }
        }

        //-------------------------------------------------------------------------------------------
        public static DateTime dateZero = new DateTime(2000, 1, 1);
        static object[] empty_array = new object[0];

        //---------------------------------------------------------------------
        public partial struct Vector2
        {
            public float x { get; set; }

            public float y { get; set; }

            /// <summary>
            /// Reads a top-level message: the stream is read until it ends, so it must hold nothing
            /// after this Vector2. Fields missing from the data stay 0.
            /// </summary>
            public static Vector2 Deserialize(global::System.IO.Stream stream)
            {
                var instance = new Vector2();
                Deserialize(stream, ref instance);
                return instance;
            }

            /// <summary>
            /// For an embedded message: the data starts with a varint byte length, and reading
            /// stops exactly there.
            /// </summary>
            public static Vector2 DeserializeLengthDelimited(global::System.IO.Stream stream)
            {
                var instance = new Vector2();
                DeserializeLengthDelimited(stream, ref instance);
                return instance;
            }

            /// <summary>
            /// Like DeserializeLengthDelimited, except that the caller supplies the byte length
            /// instead of it being read from the stream.
            /// </summary>
            public static Vector2 DeserializeLength(global::System.IO.Stream stream, int length)
            {
                var instance = new Vector2();
                DeserializeLength(stream, length, ref instance);
                return instance;
            }

            /// <summary>
            /// Wraps buffer in a MemoryStream and reads it to the end, so the whole array must be
            /// one message.
            /// </summary>
            public static Vector2 Deserialize(byte[] buffer)
            {
                var instance = new Vector2();
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            /// <summary>
            /// Merges buffer into an existing instance: fields present in the data overwrite, and
            /// absent ones keep their old values. The result is both written through ref and
            /// returned.
            /// </summary>
            static public Vector2 Deserialize(byte[] buffer, ref Vector2 instance)
            {
                using (var ms = new global::System.IO.MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            public static Vector2 Deserialize(global::System.IO.Stream stream, ref Vector2 instance)
            {
                // The BinaryReader is not disposed, because disposing it would close stream.
                // ReadSingle reads four little-endian bytes, which matches the protobuf fixed32
                // layout of a float.
                var reader = new global::System.IO.BinaryReader(stream);
                while (true)
                {
                    // Each step reads one key byte; end of stream is the only normal exit here.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;

                    switch (keyByte)
                    {
                        // Key 13 is field 1 with wire type 5 (1 << 3 | 5), a 4-byte float for x;
                        // key 21 is field 2 (2 << 3 | 5) for y. If a field repeats, the later
                        // value wins.
                        case 13:
                            instance.x = reader.ReadSingle();
                            continue;
                        case 21:
                            instance.y = reader.ReadSingle();
                            continue;
                        // Any other byte, including the first byte of a multi-byte key, is decoded
                        // by ReadKey, and its value is skipped by SkipKey, so unknown fields do
                        // not stop parsing. Example: key byte 8 (field 1 as a varint) does not
                        // match 13 and is skipped, leaving x unchanged.
                        default:
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            // Field number 0 is not valid in the wire format and aborts reading
                            // with an IOException.
                            if (field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                return instance;
            }

            public static Vector2 DeserializeLengthDelimited(global::System.IO.Stream stream, ref Vector2 instance)
            {
                // stream must report Position, because the end is tracked as an absolute position.
                var reader = new global::System.IO.BinaryReader(stream);
                // The length prefix is turned into an absolute end position. Example: a prefix of
                // 10 read when Position reaches 5 gives a limit of 15.
                long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    // The loop stops exactly at limit. Having passed it means a field ran over the
                    // end of the message, and that throws.
                    if (stream.Position < limit)
                    {
                        // Not end of submessage
                    }
                    else if (stream.Position == limit)
                    {
                        break;
                    }
                    else
                    {
                        throw new System.InvalidOperationException("Read past max limit");
                    }

                    int keyByte = stream.ReadByte();
                    // Running out of data inside the declared length is an error here, unlike in
                    // the top-level Deserialize.
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 13:
                            instance.x = reader.ReadSingle();
                            continue;
                        case 21:
                            instance.y = reader.ReadSingle();
                            continue;
                        default:
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                return instance;
            }

            public static Vector2 DeserializeLength(global::System.IO.Stream stream, int length, ref Vector2 instance)
            {
                var reader = new global::System.IO.BinaryReader(stream);
                // The end is computed from the current position before anything is read. Example:
                // Position 20 and length 10 give a limit of 30; a Vector2 with both fields needs
                // exactly 10 bytes, one key byte plus four value bytes for each field.
                long limit = stream.Position + length;
                while (true)
                {
                    if (stream.Position < limit)
                    {
                        // Not end of submessage
                    }
                    else if (stream.Position == limit)
                    {
                        break;
                    }
                    else
                    {
                        throw new System.InvalidOperationException("Read past max limit");
                    }

                    // Key handling is the same as in Deserialize; only the end condition differs.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 13:
                            instance.x = reader.ReadSingle();
                            continue;
                        case 21:
                            instance.y = reader.ReadSingle();
                            continue;
                        default:
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }

                return instance;
            }

        }
    }
}
