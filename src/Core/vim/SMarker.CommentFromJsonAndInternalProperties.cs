/*
 * Turns LitJson data into SMarker.Comment objects and maintains a few SMarker members.
 * CommentFromJson reads one JSON object key by key. For a "diff" object it fills a pair of Diff
 * snapshots (old and new), and for each diff key found it ORs one SMarker.Field flag into
 * comment.differences. An "errors" array is mapped through str2field into per-field error flags.
 * The rest of the partial class does other upkeep: it syncs the string and Guid forms of the
 * marker ids, clears links and procore data, stores internal properties in a container that is
 * created on first use and dropped when empty, and provides t_* timestamps that fall back to
 * created.
 */
using System;
using System.Collections.Generic;
using LitJson;

namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// Builds one comment from a JSON object, handling every key on its own. A key that is
        /// missing or of another type leaves that member as the Comment constructor set it. Parse
        /// failures in dates, base64 and binary payloads are caught and skipped, so one bad value
        /// does not stop the others from being read.
        /// </summary>
        public static SMarker.Comment CommentFromJson(LitJson.JsonData json)
        {
            // The comment is created first and returned at the end whatever was found, so the
            // caller always gets an object, even for an empty JSON object.
            SMarker.Comment comment = new SMarker.Comment();
            // This string is reused as the out target for every string lookup, so each use is
            // overwritten by the next TryGetValue.
            string s;

            // The uuid string is assigned before update_GUID runs, so that call sees the new
            // value.
            if (json.TryGetValue("uuid", out s))
            {
                comment.guid = s;
                comment.update_GUID();
            }
            // If "type" is missing, the comment keeps its constructed type; the default below
            // applies only when the key is present.
            if (json.TryGetValue("type", out s))
            {
                // The mapping is "file" to Attachment, "markup" to Markups and "diff" to
                // Differences; any other string, such as "text" or an unknown "foo", becomes Text.
                if ("file".Equals(s))
                    comment.type = SMarker.Comment.CommentType.Attachment;
                else
                if ("markup".Equals(s))
                    comment.type = SMarker.Comment.CommentType.Markups;
                else
                if ("diff".Equals(s))
                    comment.type = SMarker.Comment.CommentType.Differences;
                else
                    comment.type = SMarker.Comment.CommentType.Text;
            }

            // Shared scratch values for typed lookups: i32 for integers, flt for floats.
            Int32 i32;
            float flt;
            // Despite its name, this JsonData is reused as scratch for the preview, markup, diff
            // and errors nodes as well as the author object.
            LitJson.JsonData author;
            if (json.TryGetValue("author", out author))
            {
                // Only the author's email is kept; other members of the author object are ignored.
                if (author.TryGetValue("email", out s))
                    comment.author = s;
            }
            if (json.TryGetValue("created", out s))
            {
                // A parse exception is swallowed, so a malformed created string leaves created at
                // its constructed value.
                try
                {
                    // Parsing uses invariant culture, so the result does not depend on the
                    // machine's locale.
                    comment.created = DateTime.Parse(s, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    // A parsed value equal to dateZero is normalised to DateTime.MinValue, so
                    // either spelling of "no date" ends up as MinValue.
                    if (comment.created == dateZero)
                        comment.created = DateTime.MinValue;
                }
                catch { }
            }
            if (json.TryGetValue("id", out i32))
            {
                comment.id = i32;
            }
            if (json.TryGetValue("reporter", out s))
            {
                comment.reporter = s;
            }
            if (json.TryGetValue("text", out s))
            {
                comment.text = s;
            }
            if (json.TryGetValue("filename", out s))
            {
                comment.filename = s;
            }
            if (json.TryGetValue("mimetype", out s))
            {
                comment.mime_type = s;
            }
            if (json.TryGetValue("size", out i32))
            {
                comment.size = i32;
            }
            // The preview node fills only the original and small links; any other entries in it
            // are ignored.
            if (json.TryGetValue("preview", out author))
            {
                if (author != null)
                {
                    if (author.TryGetValue("original", out s)) comment.links.original = s;
                    if (author.TryGetValue("small", out s)) comment.links.small = s;
                }
            }
            if (json.TryGetValue("markup", out author))
            {
                if (author != null)
                {
                    // The node is serialised back to a JSON string and mapped to List<Markup>. The
                    // as cast gives null if the mapper returns something else.
                    comment.markups = JsonMapper.TryToObject<List<Markup>>(JsonMapper.ToJson(author)) as List<Markup>;
                }
            }
            // The background string and backgroundType integer are stored unchanged as sub_markups
            // and sub_markups_type.
            if (json.TryGetValue("background", out s))
            {
                comment.sub_markups = s;
            }
            if (json.TryGetValue("backgroundType", out i32))
            {
                comment.sub_markups_type = i32;
            }
            // The value is a base64 string of serialized bytes. A bad base64 string or a failed
            // Deserialize is caught, and internal_properties keeps its prior value.
            if (json.TryGetValue("internalProperties", out s))
            {
                try
                {
                    comment.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(s));
                }
                catch { }
            }
            // Both Diff objects are created whenever "diff" is a non-null node, even if none of
            // the keys below appear. After a diff object is parsed, prev_marker and new_marker are
            // non-null.
            if (json.TryGetValue("diff", out author))
            {
                if (author != null)
                {
                    comment.prev_marker = new SMarker.Diff();
                    comment.new_marker = new SMarker.Diff();

                    JsonData jsonD;
                    // This pattern repeats for every key below. A non-null key node sets its flag
                    // even if it has neither "old" nor "new". For example {"reporter":{"new":"a"}}
                    // sets the Reporter flag, leaves prev_marker.reporter untouched and sets
                    // new_marker.reporter to "a".
                    if (author.TryGetValue("reporter", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Reporter;
                            if (jsonD.TryGetValue("old", out s)) comment.prev_marker.reporter = s;
                            if (jsonD.TryGetValue("new", out s)) comment.new_marker.reporter = s;
                        }
                    }
                    // jLines is a second scratch node, used for "old" and "new" values that are
                    // objects or arrays rather than plain scalars.
                    JsonData jLines;
                    if (author.TryGetValue("lines", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Lines;
                            // Each side is mapped separately, so old can be present while new is
                            // absent, or the reverse.
                            if (jsonD.TryGetValue("old", out jLines))
                                if (jLines != null)
                                    comment.prev_marker.lines = JsonMapper.TryToObject<List<SMarker.Line>>(JsonMapper.ToJson(jLines)) as List<SMarker.Line>;
                            if (jsonD.TryGetValue("new", out jLines))
                            if (jLines != null)
                                comment.new_marker.lines = JsonMapper.TryToObject<List<SMarker.Line>>(JsonMapper.ToJson(jLines)) as List<SMarker.Line>;
                        }
                    }
                    if (author.TryGetValue("title", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Title;
                            if (jsonD.TryGetValue("old", out s)) comment.prev_marker.title = s;
                            if (jsonD.TryGetValue("new", out s)) comment.new_marker.title = s;
                        }
                    }
                    if (author.TryGetValue("status", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Status;
                            // Status and priority strings go through toStatusEnum and
                            // toPriorityEnum rather than being stored as text.
                            if (jsonD.TryGetValue("old", out s)) comment.prev_marker.status = toStatusEnum(s);
                            if (jsonD.TryGetValue("new", out s)) comment.new_marker.status = toStatusEnum(s);
                        }
                    }
                    if (author.TryGetValue("priority", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Priority;
                            if (jsonD.TryGetValue("old", out s)) comment.prev_marker.priority = toPriorityEnum(s);
                            if (jsonD.TryGetValue("new", out s)) comment.new_marker.priority = toPriorityEnum(s);
                        }
                    }
                    // The JSON key "assignee" maps to Field.Assigned and the assigned member.
                    if (author.TryGetValue("assignee", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Assigned;
                            if (jsonD.TryGetValue("old", out s)) comment.prev_marker.assigned = s;
                            if (jsonD.TryGetValue("new", out s)) comment.new_marker.assigned = s;
                        }
                    }
                    if (author.TryGetValue("watchers", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.WatcherS;
                            // The watcher lists are mapped to List<String> through a JSON round
                            // trip, the same way as lines.
                            if (jsonD.TryGetValue("old", out jLines))
                            if (jLines != null)
                                comment.prev_marker.watchers = JsonMapper.TryToObject<List<String>>(JsonMapper.ToJson(jLines)) as List<String>;
                            if (jsonD.TryGetValue("new", out jLines))
                            if (jLines != null)
                                comment.new_marker.watchers = JsonMapper.TryToObject<List<String>>(JsonMapper.ToJson(jLines)) as List<String>;
                        }
                    }
                    if (author.TryGetValue("visibility", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Visibility;
                            // Visibility is an integer: 0 maps to Watchers, and any other value,
                            // such as 1 or -1, maps to All.
                            if (jsonD.TryGetValue("old", out i32))
                            {
                                if (i32 == 0)
                                    comment.prev_marker.visibility = SMarker.VisibilityEnum.Watchers;
                                else
                                    comment.prev_marker.visibility = SMarker.VisibilityEnum.All;
                            }
                            if (jsonD.TryGetValue("new", out i32))
                            {
                                if (i32 == 0)
                                    comment.new_marker.visibility = SMarker.VisibilityEnum.Watchers;
                                else
                                    comment.new_marker.visibility = SMarker.VisibilityEnum.All;
                            }
                        }
                    }
                    if (author.TryGetValue("tags", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Tags;
                            if (jsonD.TryGetValue("old", out jLines))
                            if (jLines != null)
                                comment.prev_marker.tags = JsonMapper.TryToObject<List<String>>(JsonMapper.ToJson(jLines)) as List<String>;
                            if (jsonD.TryGetValue("new", out jLines))
                            if (jLines != null)
                                comment.new_marker.tags = JsonMapper.TryToObject<List<String>>(JsonMapper.ToJson(jLines)) as List<String>;
                        }
                    }
                    // Deadlines use the same parse as created: invariant culture, dateZero becomes
                    // MinValue, and failures are ignored.
                    if (author.TryGetValue("deadline", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Deadline;
                            if (jsonD.TryGetValue("old", out s))
                            {
                                try
                                {
                                    comment.prev_marker.deadline = DateTime.Parse(s, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                                    if (comment.prev_marker.deadline == dateZero)
                                        comment.prev_marker.deadline = DateTime.MinValue;
                                }
                                catch { }
                            }
                            if (jsonD.TryGetValue("new", out s))
                            {
                                try
                                {
                                    comment.new_marker.deadline = DateTime.Parse(s, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                                    if (comment.new_marker.deadline == dateZero)
                                        comment.new_marker.deadline = DateTime.MinValue;
                                }
                                catch { }
                            }
                        }
                    }
                    if (author.TryGetValue("version", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            // The "version" key sets Field.Header, not a flag named after version,
                            // and copies the integer into version.
                            comment.differences |= SMarker.Field.Header;
                            if (jsonD.TryGetValue("old", out i32))
                            {
                                comment.prev_marker.version = i32;
                            }
                            if (jsonD.TryGetValue("new", out i32))
                            {
                                comment.new_marker.version = i32;
                            }
                        }
                    }
                    if (author.TryGetValue("bind3d", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Bind3d;
                            // bind3d is read only when the side is a JSON object, not an array. A
                            // Bind3dFromJson exception is logged with its message, and that side's
                            // bind3d stays unset.
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                try
                                {
                                    comment.prev_marker.bind3d = SMarker.Bind3dFromJson(jLines);
                                }
                                catch (Exception ex)
                                {
                                    amazon.lib.Log.Write("Error parsing prev Bind3d : {0}", ex.Message);
                                }
                            }
                            if (jsonD.TryGetValue("new", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                try
                                {
                                    comment.new_marker.bind3d = SMarker.Bind3dFromJson(jLines);
                                }
                                catch (Exception ex)
                                {
                                    amazon.lib.Log.Write("Error parsing new Bind3d : {0}", ex.Message);
                                }
                            }
                        }
                    }
                    // Camera, snapshot, sectioncuts, sheet and compareSheet need only a non-null
                    // node. Any JSON shape is handed to the mapper, and the as cast yields null on
                    // a type mismatch.
                    if (author.TryGetValue("camera", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Camera;
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null)
                                comment.prev_marker.camera = JsonMapper.TryToObject<CameraTransform>(JsonMapper.ToJson(jLines)) as CameraTransform;
                            if (jsonD.TryGetValue("new",  out jLines) && jLines != null)
                                comment.new_marker.camera = JsonMapper.TryToObject<CameraTransform>(JsonMapper.ToJson(jLines)) as CameraTransform;
                        }
                    }
                    if (author.TryGetValue("snapshot", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Snapshot;
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null)
                                comment.prev_marker.snapshot = JsonMapper.TryToObject<Snapshot>(JsonMapper.ToJson(jLines)) as Snapshot;
                            if (jsonD.TryGetValue("new", out jLines) && jLines != null)
                                comment.new_marker.snapshot = JsonMapper.TryToObject<Snapshot>(JsonMapper.ToJson(jLines)) as Snapshot;
                        }
                    }
                    if (author.TryGetValue("selections", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Selections;
                            // Selections come in two forms. A JSON array is mapped directly to
                            // List<Selection>. An object is read as Base64Wrap, and its
                            // protoBase64 bytes go through SelectionStorage.Deserialize and
                            // GetSelection.
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null)
                            {
                                if (jLines.IsArray)
                                {
                                    comment.prev_marker.selections = JsonMapper.TryToObject<List<Selection>>(JsonMapper.ToJson(jLines)) as List<Selection>;
                                }
                                else
                                {
                                    // protoBuff
                                    SMarker.Base64Wrap wrap = JsonMapper.TryToObject<SMarker.Base64Wrap>(JsonMapper.ToJson(jLines)) as SMarker.Base64Wrap;
                                    // A missing or empty protoBase64, or a failed decode, leaves
                                    // prev_marker.selections unset.
                                    if (wrap != null && !String.IsNullOrEmpty(wrap.protoBase64))
                                    {
                                        try
                                        {
                                            comment.prev_marker.selections = SelectionStorage.Deserialize(Convert.FromBase64String(wrap.protoBase64)).GetSelection();
                                        }
                                        catch { }
                                    }
                                }
                            }
                            // The same two forms apply to the new side, handled independently of
                            // the old side.
                            if (jsonD.TryGetValue("new", out jLines) && jLines != null)
                            {
                                if (jLines.IsArray)
                                {
                                    comment.new_marker.selections = JsonMapper.TryToObject<List<Selection>>(JsonMapper.ToJson(jLines)) as List<Selection>;
                                }
                                else
                                {
                                    // protoBuff
                                    SMarker.Base64Wrap wrap = JsonMapper.TryToObject<SMarker.Base64Wrap>(JsonMapper.ToJson(jLines)) as SMarker.Base64Wrap;
                                    if (wrap != null && !String.IsNullOrEmpty(wrap.protoBase64))
                                    {
                                        try
                                        {
                                            comment.new_marker.selections = SelectionStorage.Deserialize(Convert.FromBase64String(wrap.protoBase64)).GetSelection();
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                    if (author.TryGetValue("sectioncuts", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Sectioncuts;
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null)
                                comment.prev_marker.sectioncuts = JsonMapper.TryToObject<List<Plane>>(JsonMapper.ToJson(jLines)) as List<Plane>;
                            if (jsonD.TryGetValue("new",  out jLines) && jLines != null)
                                comment.new_marker.sectioncuts = JsonMapper.TryToObject<List<Plane>>(JsonMapper.ToJson(jLines)) as List<Plane>;
                        }
                    }
                    if (author.TryGetValue("sheet", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Sheet;
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null)
                                comment.prev_marker.sheet = JsonMapper.TryToObject<Sheet>(JsonMapper.ToJson(jLines)) as Sheet;
                            if (jsonD.TryGetValue("new",  out jLines) && jLines != null)
                                comment.new_marker.sheet = JsonMapper.TryToObject<Sheet>(JsonMapper.ToJson(jLines)) as Sheet;
                        }
                    }
                    if (author.TryGetValue("compareSheet", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.CompareSheet;
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null)
                                comment.prev_marker.compare_sheet = JsonMapper.TryToObject<CompareSheet>(JsonMapper.ToJson(jLines)) as CompareSheet;
                            if (jsonD.TryGetValue("new",  out jLines) && jLines != null)
                                comment.new_marker.compare_sheet = JsonMapper.TryToObject<CompareSheet>(JsonMapper.ToJson(jLines)) as CompareSheet;
                        }
                    }
                    if (author.TryGetValue("clashes", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Clash;
                            // Only objects are read here. If the object has a protoBase64 string,
                            // the binary path is used; if that decode fails, nothing is assigned,
                            // and there is no retry through the JSON mapper.
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                if (jLines.TryGetValue("protoBase64", out s))
                                {
                                    try
                                    {
                                        comment.prev_marker.clash = ClashStorage.Deserialize(Convert.FromBase64String(s)).GetClash();
                                    }
                                    catch { }
                                }
                                else
                                    comment.prev_marker.clash = JsonMapper.TryToObject<Clash>(JsonMapper.ToJson(jLines)) as Clash;
                            }
                            if (jsonD.TryGetValue("new", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                if (jLines.TryGetValue("protoBase64", out s))
                                {
                                    try
                                    {
                                        comment.new_marker.clash = ClashStorage.Deserialize(Convert.FromBase64String(s)).GetClash();
                                    }
                                    catch { }
                                }
                                else
                                    comment.new_marker.clash = JsonMapper.TryToObject<Clash>(JsonMapper.ToJson(jLines)) as Clash;
                            }
                        }
                    }
                    if (author.TryGetValue("visibilitySelection", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.VisSelect;
                            // The visibility, color and phase selection blocks use the same rule
                            // as clashes. A protoBase64 string selects the type's own Deserialize
                            // over the decoded bytes; otherwise the object is mapped directly.
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                if (jLines.TryGetValue("protoBase64", out s))
                                {
                                    try
                                    {
                                        comment.prev_marker.vis_select = VisSelect.Deserialize(Convert.FromBase64String(s));
                                    }
                                    catch { }
                                }
                                else
                                    comment.prev_marker.vis_select = JsonMapper.TryToObject<VisSelect>(JsonMapper.ToJson(jLines)) as VisSelect;
                            }
                            if (jsonD.TryGetValue("new",  out jLines) && jLines != null && !jLines.IsArray)
                            {
                                if (jLines.TryGetValue("protoBase64", out s))
                                {
                                    try
                                    {
                                        comment.new_marker.vis_select = VisSelect.Deserialize(Convert.FromBase64String(s));
                                    }
                                    catch { }
                                }
                                else
                                    comment.new_marker.vis_select = JsonMapper.TryToObject<VisSelect>(JsonMapper.ToJson(jLines)) as VisSelect;
                            }
                        }
                    }
                    if (author.TryGetValue("colorSelection", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.ColorSelect;
                            // The color selection follows the same object-only rule; arrays are
                            // skipped and leave color_select unset.
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                if (jLines.TryGetValue("protoBase64", out s))
                                {
                                    try
                                    {
                                        comment.prev_marker.color_select = ColorSelect.Deserialize(Convert.FromBase64String(s));
                                    }
                                    catch { }
                                }
                                else
                                    comment.prev_marker.color_select = JsonMapper.TryToObject<ColorSelect>(JsonMapper.ToJson(jLines)) as ColorSelect;
                            }
                            if (jsonD.TryGetValue("new",  out jLines) && jLines != null && !jLines.IsArray)
                            {
                                if (jLines.TryGetValue("protoBase64", out s))
                                {
                                    try
                                    {
                                        comment.new_marker.color_select = ColorSelect.Deserialize(Convert.FromBase64String(s));
                                    }
                                    catch { }
                                }
                                else
                                    comment.new_marker.color_select = JsonMapper.TryToObject<ColorSelect>(JsonMapper.ToJson(jLines)) as ColorSelect;
                            }
                        }
                    }
                    if (author.TryGetValue("phaseSelection", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.PhaseSelect;
                            // The phase selection follows the same object-only rule; arrays are
                            // skipped and leave phase_select unset.
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                if (jLines.TryGetValue("protoBase64", out s))
                                {
                                    try
                                    {
                                        comment.prev_marker.phase_select = PhaseSelect.Deserialize(Convert.FromBase64String(s));
                                    }
                                    catch { }
                                }
                                else
                                    comment.prev_marker.phase_select = JsonMapper.TryToObject<PhaseSelect>(JsonMapper.ToJson(jLines)) as PhaseSelect;
                            }
                            if (jsonD.TryGetValue("new", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                if (jLines.TryGetValue("protoBase64", out s))
                                {
                                    try
                                    {
                                        comment.new_marker.phase_select = PhaseSelect.Deserialize(Convert.FromBase64String(s));
                                    }
                                    catch { }
                                }
                                else
                                    comment.new_marker.phase_select = JsonMapper.TryToObject<PhaseSelect>(JsonMapper.ToJson(jLines)) as PhaseSelect;
                            }
                        }
                    }
                    // Inside a diff, internalProperties holds plain base64 strings for old and
                    // new, not protoBase64 wrappers.
                    if (author.TryGetValue("internalProperties", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.InternalProperties;
                            if (jsonD.TryGetValue("old", out s))
                            {
                                try
                                {
                                    comment.prev_marker.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(s));
                                }
                                catch { }
                            }
                            if (jsonD.TryGetValue("new", out s))
                            {
                                try
                                {
                                    comment.new_marker.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(s));
                                }
                                catch { }
                            }
                        }
                    }
                    // The three stamp entries are scalars: stampColor is read as an integer,
                    // stampAbbr as a string and stampScale as a float.
                    if (author.TryGetValue("stampColor", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.StampColor;
                            if (jsonD.TryGetValue("old", out i32)) comment.prev_marker.stamp_color = i32;
                            if (jsonD.TryGetValue("new", out i32)) comment.new_marker.stamp_color = i32;
                        }
                    }
                    if (author.TryGetValue("stampAbbr", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.StampAbbr;
                            if (jsonD.TryGetValue("old", out s)) comment.prev_marker.stamp_abbr = s;
                            if (jsonD.TryGetValue("new", out s)) comment.new_marker.stamp_abbr = s;
                        }
                    }
                    if (author.TryGetValue("stampScale", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.StampScale;
                            if (jsonD.TryGetValue("old", out flt)) comment.prev_marker.stamp_scale = flt;
                            if (jsonD.TryGetValue("new", out flt)) comment.new_marker.stamp_scale = flt;
                        }
                    }
                    if (author.TryGetValue("pin", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Pin;
                            // The pin and procore sides are mapped only when they are JSON
                            // objects; an array leaves the side unset even though the flag is
                            // still set.
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                comment.prev_marker.pin = JsonMapper.TryToObject<Pin>(JsonMapper.ToJson(jLines)) as Pin;
                            }
                            if (jsonD.TryGetValue("new", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                comment.new_marker.pin = JsonMapper.TryToObject<Pin>(JsonMapper.ToJson(jLines)) as Pin;
                            }
                        }
                    }
                    if (author.TryGetValue("procore", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.Procore;
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                comment.prev_marker.procore = JsonMapper.TryToObject<Procore>(JsonMapper.ToJson(jLines)) as Procore;
                            }
                            if (jsonD.TryGetValue("new", out jLines) && jLines != null && !jLines.IsArray)
                            {
                                comment.new_marker.procore = JsonMapper.TryToObject<Procore>(JsonMapper.ToJson(jLines)) as Procore;
                            }
                        }
                    }
                    if (author.TryGetValue("zenrovexLinks", out jsonD))
                    {
                        if (jsonD != null)
                        {
                            comment.differences |= SMarker.Field.ZENROVEXLinks;
                            // Unlike most entries, zenrovexLinks is read only when the value is a JSON
                            // array, and it is wrapped in a fresh ZENROVEXLinks container per side.
                            if (jsonD.TryGetValue("old", out jLines) && jLines != null && jLines.IsArray)
                            {
                                // A new container is made only when the side is an array, so a
                                // non-array side leaves zenrovex_links as it was.
                                comment.prev_marker.zenrovex_links = new SMarker.ZENROVEXLinks();
                                // fromWrap turns the mapped wrapper list into the container's
                                // items.
                                comment.prev_marker.zenrovex_links.items = ZENROVEXLinkWrap.fromWrap(JsonMapper.TryToObject<List<SMarker.ZENROVEXLinkWrap>>(JsonMapper.ToJson(jLines)) as List<SMarker.ZENROVEXLinkWrap>);
                            }
                            if (jsonD.TryGetValue("new", out jLines) && jLines != null && jLines.IsArray)
                            {
                                comment.new_marker.zenrovex_links = new SMarker.ZENROVEXLinks();
                                comment.new_marker.zenrovex_links.items = ZENROVEXLinkWrap.fromWrap(JsonMapper.TryToObject<List<SMarker.ZENROVEXLinkWrap>>(JsonMapper.ToJson(jLines)) as List<SMarker.ZENROVEXLinkWrap>);
                            }
                        }
                    }
                }
            }
            // errors is read only when it is an array. Each entry needs a "reason" of exactly
            // "time" or "permission" and a "field" name; entries with other reasons are skipped.
            if (json.TryGetValue("errors", out author) && author != null && author.IsArray)
            {
                for (int i = 0; i < author.Count; i++)
                {
                    LitJson.JsonData t = author[i];
                    if (t.TryGetValue("reason", out s))
                    {
                        if (s == "time" || s == "permission")
                        {
                            string fname;
                            if (t.TryGetValue("field", out fname))
                            {
                                // The field name is translated with the same vocabulary as the
                                // diff keys. For example {"reason":"time","field":"title"} ORs
                                // Title into errTime, and an unrecognised name gives None and is
                                // dropped.
                                Field fld = str2field(fname);
                                if (fld != SMarker.Field.None)
                                {
                                    // The flags accumulate, so two time errors for "title" and
                                    // "status" leave errTime with both bits set.
                                    if (s == "time")
                                        comment.errTime |= fld;
                                    else
                                        comment.errPermission |= fld;
                                }
                            }
                        }
                    }
                }
            }
            // The result is returned whether or not any key matched.
            return comment;
        }

        /// <summary>
        /// Maps a JSON field name to its Field flag, using the same spellings as the diff keys
        /// above, for example "version" to Header and "assignee" to Assigned. The match is exact
        /// and case-sensitive. Any unlisted string returns Field.None, which callers treat as
        /// "skip".
        /// </summary>
        static SMarker.Field str2field(string sfield)
        {
            switch(sfield)
            {
                case "reporter" : return SMarker.Field.Reporter;
                case "lines"    : return SMarker.Field.Lines;
                case "title"    : return SMarker.Field.Title;
                case "status"   : return SMarker.Field.Status;
                case "priority" : return SMarker.Field.Priority;
                case "assignee" : return SMarker.Field.Assigned;
                case "watchers" : return SMarker.Field.WatcherS;
                case "visibility": return SMarker.Field.Visibility;
                case "tags"     : return SMarker.Field.Tags;
                case "deadline" : return SMarker.Field.Deadline;
                case "version"  : return SMarker.Field.Header;
                case "bind3d"   : return SMarker.Field.Bind3d;
                case "camera"   : return SMarker.Field.Camera;
                case "snapshot" : return SMarker.Field.Snapshot;
                case "selections" : return SMarker.Field.Selections;
                case "sectioncuts" : return SMarker.Field.Sectioncuts;
                case "sheet"    : return SMarker.Field.Sheet;
                case "clashes"  : return SMarker.Field.Clash;
                case "visibilitySelection": return SMarker.Field.VisSelect;
                case "colorSelection": return SMarker.Field.ColorSelect;
                case "phaseSelection": return SMarker.Field.PhaseSelect;
                case "internalProperties": return SMarker.Field.InternalProperties;
                case "stampColor": return SMarker.Field.StampColor;
                case "stampAbbr": return SMarker.Field.StampAbbr;
                case "stampScale": return SMarker.Field.StampScale;
                case "pin": return SMarker.Field.Pin;
                case "procore": return SMarker.Field.Procore;
                case "zenrovexLinks": return SMarker.Field.ZENROVEXLinks;
                default         : break;
            }
            return SMarker.Field.None;
        }

        /// <summary>
        /// Parses a JSON array of comment objects in order, one CommentFromJson call per element.
        /// An empty array gives an empty list. A JSON value that is not an array returns null
        /// rather than an empty list, so callers must check for null.
        /// </summary>
        public static List<SMarker.Comment> CommentsFromJson(LitJson.JsonData json)
        {
            LitJson.JsonData data = json;
            if (data.IsArray)
            {
                int count = data.Count;
                // The list is pre-sized to the array length because exactly one comment is added
                // per element.
                List<SMarker.Comment> res = new List<SMarker.Comment>(count);
                for (int i = 0; i < count; i++)
                {
                    SMarker.Comment comment = CommentFromJson(data[i]);
                    res.Add(comment);
                }
                return res;
            }
            return null;
        }

        /// <summary>
        /// Copies the Guid form of the markups comment id into its string form. When the Guid is
        /// Empty, the string is left unchanged rather than cleared.
        /// </summary>
        public void update_markup_guid()
        {
            if (markups_comment_GUID != Guid.Empty)
                markups_comment_guid = markups_comment_GUID.ToString();
        }

        /// <summary>
        /// Copies GUID into the guid string when it is non-empty, then does the same for the
        /// markups id. This is the Guid-to-string direction, the reverse of update_GUID.
        /// </summary>
        public void update_guid()
        {
            if (GUID != Guid.Empty)
                guid = GUID.ToString();
            update_markup_guid();
        }

        /// <summary>
        /// Parses the markups comment id string into its Guid form. A null or empty string, or one
        /// the Guid constructor rejects, gives Guid.Empty.
        /// </summary>
        public void update_markup_GUID()
        {
            if (String.IsNullOrEmpty(markups_comment_guid))
            {
                markups_comment_GUID = Guid.Empty;
            }
            else
            {
                try
                {
                    // new Guid(string) throws on badly formatted input; the catch below turns that
                    // into Guid.Empty.
                    markups_comment_GUID = new Guid(markups_comment_guid);
                }
                catch
                {
                    markups_comment_GUID = Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Parses guid into GUID, giving Guid.Empty for empty or unparsable text, then refreshes
        /// the markups Guid the same way. This is the string-to-Guid direction.
        /// </summary>
        public void update_GUID()
        {
            if (String.IsNullOrEmpty(guid))
            {
                GUID = Guid.Empty;
            }
            else
            {
                try
                {
                    GUID = new Guid(guid);
                }
                catch
                {
                    GUID = Guid.Empty;
                }
            }
            update_markup_GUID();
        }

        /// <summary>
        /// Runs before the marker is written out, so the string ids hold the current Guid values.
        /// An Empty Guid does not wipe an existing string.
        /// </summary>
        public void BeforeSerialize()
        {
            // make sure the guid string is updated correctly
            update_guid();
        }


        /// <summary>
        /// Runs after the marker is read in, so GUID and the markups Guid are rebuilt from the
        /// strings that were loaded.
        /// </summary>
        public void AfterDeserialize()
        {
            update_GUID();
        }

        /// <summary>
        /// Replaces stored links with fresh default LinksStruct values: on the marker's own
        /// snapshot, on every comment, and on the snapshots of each comment's old and new Diff.
        /// Other members are untouched, and null snapshots or a null comments list are skipped.
        /// </summary>
        public void ClearLinks()
        {
            if (snapshot != null)
                snapshot.links = new Snapshot.LinksStruct();
            if (comments != null)
            {
                foreach (Comment comm in comments)
                {
                    comm.links = new SMarker.Comment.LinksStruct();
                    if (comm.prev_marker != null)
                    {
                        if (comm.prev_marker.snapshot != null)
                            comm.prev_marker.snapshot.links = new Snapshot.LinksStruct();
                    }
                    if (comm.new_marker != null)
                    {
                        if (comm.new_marker.snapshot != null)
                            comm.new_marker.snapshot.links = new Snapshot.LinksStruct();
                    }
                }
            }
        }

        /// <summary>
        /// Removes all procore data: the marker's own procore value and its timestamp, and the
        /// procore parts of every Differences comment. A comment whose only recorded difference was
        /// procore is removed completely, because nothing would be left for it to show.
        /// </summary>
        public void ClearProcore()
        {
            procore = null;
            // Resetting t_procore to MinValue marks the procore value as never set, matching the
            // null assigned above.
            t_procore = DateTime.MinValue;

            if (comments != null)
            {
                List<SMarker.Comment> toRemoveComments = null;
                foreach (Comment comm in comments)
                {
                    // Only Differences comments carry prev_marker and new_marker changes, so
                    // comments of other types are not touched.
                    if (comm.type == SMarker.Comment.CommentType.Differences)
                    {
                        if ((comm.differences & SMarker.Field.Procore) != 0)
                        {
                            // Clearing just this bit keeps the other flags. For example
                            // Procore|Title becomes Title, and the comment stays.
                            comm.differences &= ~SMarker.Field.Procore;
                            if (comm.prev_marker != null)
                                comm.prev_marker.procore = null;
                            if (comm.new_marker != null)
                                comm.new_marker.procore = null;

                            // If Procore was the only bit, differences is now None and the comment
                            // has no remaining content.
                            if (comm.differences == SMarker.Field.None)
                            {
                                // need to remove this entire comment
                                if (toRemoveComments == null)
                                    toRemoveComments = new List<Comment>();
                                // Removal is deferred because changing comments inside the foreach
                                // would make the enumerator throw InvalidOperationException.
                                toRemoveComments.Add(comm);
                            }
                        }
                    }
                }
                // The list exists only if at least one comment needs removal, so usually no extra
                // allocation happens.
                if (toRemoveComments != null)
                {
                    foreach (Comment comm in toRemoveComments)
                        comments.Remove(comm);
                }
            }

        }

        /// <summary>
        /// Stores a byte-array property and returns what set returned. When there is no container
        /// yet, a new one is kept only if set succeeds. When one exists, it is set to null once it
        /// reports empty, so a null internal_properties is the only "no properties" state.
        /// </summary>
        public bool InternalPropertySet(String key, byte[] value)
        {
            if (internal_properties == null)
            {
                InternalProperties ip = new InternalProperties();
                if (ip.set(key, value))
                {
                    internal_properties = ip;
                    return true;
                }
                else
                    return false;
            }
            else
                if (internal_properties.set(key, value))
            {
                // A successful set can leave the container empty, so it is dropped here to keep
                // that invariant.
                if (internal_properties.isEmpty())
                    internal_properties = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The string overload follows the same rules: the container is created only on a
        /// successful set and dropped when empty.
        /// </summary>
        public bool InternalPropertySet(String key, String value)
        {
            if (internal_properties == null)
            {
                InternalProperties ip = new InternalProperties();
                if (ip.set(key, value))
                {
                    internal_properties = ip;
                    return true;
                }
                else
                    return false;
            }
            else
                if (internal_properties.set(key, value))
            {
                if (internal_properties.isEmpty())
                    internal_properties = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Guid overload follows the same rules as the byte and string overloads.
        /// </summary>
        public bool InternalPropertySet(String key, Guid value)
        {
            if (internal_properties == null)
            {
                InternalProperties ip = new InternalProperties();
                if (ip.set(key, value))
                {
                    internal_properties = ip;
                    return true;
                }
                else
                    return false;
            }
            else
                if (internal_properties.set(key, value))
            {
                if (internal_properties.isEmpty())
                    internal_properties = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// value is cleared before the lookup, so a missing container returns false with value
        /// null.
        /// </summary>
        public bool InternalPropertyTryGet(String key, out byte[] value)
        {
            value = null;
            if (internal_properties == null)
                return false;
            else
                return internal_properties.tryGet(key, out value);
        }

        /// <summary>
        /// Same contract for strings: with no container, the result is false and value is null.
        /// </summary>
        public bool InternalPropertyTryGet(String key, out String value)
        {
            value = null;
            if (internal_properties == null)
                return false;
            else
                return internal_properties.tryGet(key, out value);
        }

        /// <summary>
        /// For Guid values, a miss leaves value as Guid.Empty rather than null.
        /// </summary>
        public bool InternalPropertyTryGet(String key, out Guid value)
        {
            value = Guid.Empty;
            if (internal_properties == null)
                return false;
            else
                return internal_properties.tryGet(key, out value);
        }

        /// <summary>
        /// True only when the "BcfGuid" property can be read as a Guid. The Guid itself is
        /// discarded; only whether it was found matters.
        /// </summary>
        public bool IsBCF
        {
            get
            {
                Guid guid;
                return InternalPropertyTryGet("BcfGuid", out guid);
            }
        }

        /// <summary>
        /// The getter falls back to created when no explicit time was stored (MinValue) but a
        /// camera exists. For example, with _t_camera at MinValue and camera set, it returns
        /// created; with camera null, it returns MinValue. The setter stores the raw value, so
        /// assigning MinValue brings back the fallback.
        /// </summary>
        public DateTime t_camera { get { return (_t_camera == DateTime.MinValue && camera != null) ? created : _t_camera; } set { _t_camera = value; } }
        /// <summary>
        /// Same fallback for snapshot: with no stored time and a non-null snapshot, the getter
        /// returns created.
        /// </summary>
        public DateTime t_snapshot { get { return (_t_snapshot == DateTime.MinValue && snapshot != null) ? created : _t_snapshot; } set { _t_snapshot = value; } }
        /// <summary>
        /// Same fallback for selections: a stored MinValue plus a non-null selections list reads as
        /// created.
        /// </summary>
        public DateTime t_selections { get { return (_t_selections == DateTime.MinValue && selections != null) ? created : _t_selections; } set { _t_selections = value; } }
        /// <summary>
        /// Same fallback for sectioncuts, based on whether the list is non-null, not on whether it
        /// has entries.
        /// </summary>
        public DateTime t_sectioncuts { get { return (_t_sectioncuts == DateTime.MinValue && sectioncuts != null) ? created : _t_sectioncuts; } set { _t_sectioncuts = value; } }
        /// <summary>
        /// Same fallback for sheet: created is returned only while _t_sheet is MinValue and sheet
        /// exists.
        /// </summary>
        public DateTime t_sheet { get { return (_t_sheet == DateTime.MinValue && sheet != null) ? created : _t_sheet; } set { _t_sheet = value; } }
        /// <summary>
        /// Same fallback for clash: a non-null clash with no recorded time reports the marker's
        /// creation time.
        /// </summary>
        public DateTime t_clash { get { return (_t_clash == DateTime.MinValue && clash != null) ? created : _t_clash; } set { _t_clash = value; } }
        /// <summary>
        /// Same fallback for vis_select: a stored MinValue with a non-null vis_select reads as
        /// created.
        /// </summary>
        public DateTime t_vis_select { get { return (_t_vis_select == DateTime.MinValue && vis_select != null) ? created : _t_vis_select; } set { _t_vis_select = value; } }
        /// <summary>
        /// Same fallback for color_select: a stored MinValue with a non-null color_select reads as
        /// created.
        /// </summary>
        public DateTime t_color_select { get { return (_t_color_select == DateTime.MinValue && color_select != null) ? created : _t_color_select; } set { _t_color_select = value; } }
        /// <summary>
        /// Same fallback for phase_select: a stored MinValue with a non-null phase_select reads as
        /// created.
        /// </summary>
        public DateTime t_phase_select { get { return (_t_phase_select == DateTime.MinValue && phase_select != null) ? created : _t_phase_select; } set { _t_phase_select = value; } }

        /// <summary>
        /// A set of SMarker.Field flags that starts empty (None); bits are added by OR, as with
        /// differences above.
        /// </summary>
        public SMarker.Field fromJsonFields = SMarker.Field.None;
    }
}
