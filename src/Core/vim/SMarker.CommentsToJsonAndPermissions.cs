/*
 * Serializes a marker's comment history to JSON with LitJson, and reads permission flags back from
 * JSON. ToJson makes one JsonWriter and hands it to the private toJson, which writes each comment
 * as an object whose fields depend on its type. For "diff" comments, the enabled bits of the
 * comment's differences mask pick which old/new pairs appear, and most of those pairs go through
 * diffToJson. The debug flag picks between base64-packed serialized payloads and readable JSON
 * objects. The remaining helpers turn server values into typed data: permission bit sets,
 * timestamps, and status and priority enums.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using LitJson;

namespace vim
{
    /// <summary>
    /// The c# impementation of a vim4 marker/issue
    /// </summary>
    public partial class SMarker
    {
        #region Functions

        /// <summary>
        /// Convert a List of comment to its json representation
        /// </summary>
        /// <param name="list">the list of comment</param>
        /// <param name="online">if true, the creation date is left out</param>
        /// <param name="debug">if true, data is written as readable objects instead of base64</param>
        /// <param name="test_error">if true, invalid text is appended to the output</param>
        /// <returns>the json representation</returns>
        public static string ToJson(List<Comment> list,bool online,bool debug=false,bool test_error=false)
        {
            // One writer collects the whole array, so the output is a single JSON text only after
            // toJson has closed the outer array.
            JsonWriter writer = new JsonWriter();

            // The list must not be null, because toJson enumerates it directly; an empty list
            // yields "[]".
            toJson(list,writer,online,debug);

            // With test_error set, the trailing text makes the result invalid JSON, so a parser
            // that reads it fails. Otherwise the writer's text is returned unchanged.
            if (test_error)
                return writer.ToString()+" test_error]";
            else
                return writer.ToString();
        }

        /// <summary>
        /// Writes the comments as one JSON array into w. Each element is an object with "uuid", an
        /// optional "created" and "reporter", and a "type" tag of "text", "file", "markup" or
        /// "diff", followed by fields that depend on that tag. Callers in this class reuse the same
        /// writer, so the array start and end must stay balanced.
        /// </summary>
        private static void toJson(List<Comment> list, JsonWriter w,bool online,bool debug)
        {
            // The array is opened before the loop and closed after it, so a list with no comments
            // still produces a valid empty array.
            w.WriteArrayStart();
            foreach(Comment c in list)
            {
                w.WriteObjectStart();

                // Every comment object starts with its uuid, whatever its type.
                w.WritePropertyName("uuid");
                w.Write(c.guid);

                // DateTime.MinValue marks a comment with no creation date, so no "created" key is
                // written for it. timestampFromJson also returns MinValue for missing, unparsable
                // or zero timestamps.
                if (c.created!=DateTime.MinValue)
                {
                    // In online mode the creation date is left out even when one is set. Otherwise
                    // it is formatted as "yyyy-MM-dd HH:mm:ss" with the invariant culture, for
                    // example 2000-01-02 03:04:05, so the text is the same on every locale.
                    if(!online)
                    {
                        w.WritePropertyName("created"); 
                        JsonMapper.ToJson(c.created.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo),w);
                    }
                }

                // A null reporter leaves the key out rather than writing a JSON null.
                if (c.reporter != null)
                {
                    w.WritePropertyName("reporter"); 
                    w.Write(c.reporter);
                }

                // The "type" property name is written here, and each case below writes its value
                // first, then its own fields.
                w.WritePropertyName("type"); 
                switch (c.type)
                {
                    // Text comments write "text" and "internalProperties" only when they are
                    // non-null. Internal properties become one base64 string of their serialized
                    // bytes, or a readable JSON object in debug mode.
                    case Comment.CommentType.Text:
                        {
                            JsonMapper.ToJson("text",w);

                            if (c.text!=null)
                            {
                                w.WritePropertyName("text");
                                w.Write(c.text);
                            }
                            if (c.internal_properties!=null)
                            {
                                w.WritePropertyName("internalProperties");
                                if (!debug)
                                {
                                    w.Write(Convert.ToBase64String(InternalProperties.SerializeToBytes(c.internal_properties)));
                                }
                                else
                                {
                                    JsonMapper.ToJson(c.internal_properties, w);
                                }
                            }
                        }
                        break;
                    // Attachments are tagged "file". "size" is always written, and "filename" only
                    // when it is set.
                    case Comment.CommentType.Attachment:
                        {
                            JsonMapper.ToJson("file",w);

                            // Size is written as it is stored, including zero.
                            w.WritePropertyName("size");
                            w.Write(c.size);

                            if (c.filename!=null)
                            {
                                w.WritePropertyName("filename");
                                w.Write(c.filename);
                            }
                            if (c.internal_properties!=null)
                            {
                                w.WritePropertyName("internalProperties");
                                if (!debug)
                                {
                                    w.Write(Convert.ToBase64String(InternalProperties.SerializeToBytes(c.internal_properties)));
                                }
                                else
                                {
                                    JsonMapper.ToJson(c.internal_properties, w);
                                }
                            }
                        }
                        break;
                    // Markup comments always write "size", "markup" and "backgroundType".
                    // "filename" and "background" are optional.
                    case Comment.CommentType.Markups:
                        {
                            List<Markup> mml = c.markups;
                            // A null markup list is replaced by an empty one, so "markup" is
                            // always a JSON array and never null.
                            if (mml == null) mml = new List<Markup>();

                            JsonMapper.ToJson("markup", w);

                            w.WritePropertyName("size");
                            w.Write(c.size);

                            if (c.filename != null)
                            {
                                w.WritePropertyName("filename");
                                w.Write(c.filename);
                            }

                            w.WritePropertyName("markup");
                            JsonMapper.ToJson(mml, w);

                            // "background" is left out when sub_markups is null or an empty
                            // string, but "backgroundType" below is still written in both cases.
                            if (c.sub_markups != null && !c.sub_markups.Equals(""))
                            {
                                w.WritePropertyName("background");
                                w.Write(c.sub_markups);
                            }

                            w.WritePropertyName("backgroundType");
                            w.Write(c.sub_markups_type);
                        }
                        break;
                    // Diff comments write a nested "diff" object that holds one entry per changed
                    // field. Both prev_marker and new_marker are dereferenced without null checks,
                    // so a diff comment must carry both snapshots.
                    case Comment.CommentType.Differences:
                        {
                            JsonMapper.ToJson("diff", w);

                            // Every entry inside this object is keyed by field name and holds an
                            // "old" and/or "new" value.
                            w.WritePropertyName("diff");
                            w.WriteObjectStart();

                            // Each block tests one bit of the differences mask. For example, a
                            // mask with Field.Reporter and Field.Title set writes only "reporter"
                            // and "title" among the hand-written blocks.
                            if((c.differences&Field.Reporter)!=0)
                            {
                                w.WritePropertyName("reporter");
                                w.WriteObjectStart();
                                    // A null reporter on either side is written as an empty
                                    // string, so both "old" and "new" are always present in this
                                    // entry.
                                    w.WritePropertyName("old"); w.Write(c.prev_marker.reporter!=null ? c.prev_marker.reporter : "");
                                    w.WritePropertyName("new"); w.Write(c.new_marker.reporter!=null ? c.new_marker.reporter : "");
                                w.WriteObjectEnd();
                            }

                            // Null line lists are written as empty_array, so both sides are always
                            // arrays.
                            if ((c.differences & Field.Lines) != 0)
                            {
                                w.WritePropertyName("lines");
                                w.WriteObjectStart();
                                    w.WritePropertyName("old"); if(c.prev_marker.lines!=null) JsonMapper.ToJson(c.prev_marker.lines, w); else JsonMapper.ToJson(empty_array,w);
                                    w.WritePropertyName("new"); if(c.new_marker.lines!=null) JsonMapper.ToJson(c.new_marker.lines, w); else JsonMapper.ToJson(empty_array,w);
                                w.WriteObjectEnd();
                            }

                            if ((c.differences & Field.Title) != 0)
                            {
                                w.WritePropertyName("title");
                                w.WriteObjectStart();
                                    w.WritePropertyName("old"); w.Write(c.prev_marker.title != null ? c.prev_marker.title : "");
                                    w.WritePropertyName("new"); w.Write(c.new_marker.title != null ? c.new_marker.title : "");
                                w.WriteObjectEnd();
                            }

                            // Status, priority, visibility and deadline are written through the
                            // toJson overloads of this class that match each value's type, rather
                            // than through JsonMapper.
                            if ((c.differences & Field.Status) != 0)
                            {
                                w.WritePropertyName("status");
                                w.WriteObjectStart();
                                w.WritePropertyName("old"); toJson(c.prev_marker.status,w);
                                w.WritePropertyName("new"); toJson(c.new_marker.status,w);
                                w.WriteObjectEnd();
                            }

                            if ((c.differences & Field.Priority) != 0)
                            {
                                w.WritePropertyName("priority");
                                w.WriteObjectStart();
                                w.WritePropertyName("old"); toJson(c.prev_marker.priority, w);
                                w.WritePropertyName("new"); toJson(c.new_marker.priority, w);
                                w.WriteObjectEnd();
                            }

                            // The JSON key is "assignee" while the marker member is assigned. Null
                            // values are written as empty strings.
                            if ((c.differences & Field.Assigned) != 0)
                            {
                                w.WritePropertyName("assignee");
                                w.WriteObjectStart();
                                    w.WritePropertyName("old"); w.Write(c.prev_marker.assigned!=null ? c.prev_marker.assigned : "");
                                    w.WritePropertyName("new"); w.Write(c.new_marker.assigned!=null ? c.new_marker.assigned : "");
                                w.WriteObjectEnd();
                            }

                            // Watchers and tags follow the same rule as lines: a null list becomes
                            // empty_array.
                            if ((c.differences & Field.WatcherS) != 0)
                            {
                                w.WritePropertyName("watchers");
                                w.WriteObjectStart();
                                    w.WritePropertyName("old"); if(c.prev_marker.watchers!=null) JsonMapper.ToJson(c.prev_marker.watchers,w); else JsonMapper.ToJson(empty_array,w);
                                    w.WritePropertyName("new"); if(c.new_marker.watchers!=null) JsonMapper.ToJson(c.new_marker.watchers,w); else JsonMapper.ToJson(empty_array,w);
                                w.WriteObjectEnd();
                            }

                            if ((c.differences & Field.Visibility) != 0)
                            {
                                w.WritePropertyName("visibility");
                                w.WriteObjectStart();
                                w.WritePropertyName("old"); toJson(c.prev_marker.visibility,w);
                                w.WritePropertyName("new"); toJson(c.new_marker.visibility,w);
                                w.WriteObjectEnd();
                            }

                            if ((c.differences & Field.Tags) != 0)
                            {
                                w.WritePropertyName("tags");
                                w.WriteObjectStart();
                                    w.WritePropertyName("old"); if(c.prev_marker.tags!=null) JsonMapper.ToJson(c.prev_marker.tags,w); else JsonMapper.ToJson(empty_array,w);
                                    w.WritePropertyName("new"); if(c.new_marker.tags!=null) JsonMapper.ToJson(c.new_marker.tags,w); else JsonMapper.ToJson(empty_array,w);
                                w.WriteObjectEnd();
                            }

                            if ((c.differences & Field.Deadline) != 0)
                            {
                                w.WritePropertyName("deadline");
                                w.WriteObjectStart();
                                w.WritePropertyName("old"); toJson(c.prev_marker.deadline, w);
                                w.WritePropertyName("new"); toJson(c.new_marker.deadline, w);
                                w.WriteObjectEnd();
                            }

                            // Unlike the other entries, "version" is chosen by comparing the two
                            // version values, not by a bit of the differences mask. Equal versions
                            // produce no entry, whatever the mask says.
                            if (c.prev_marker.version != c.new_marker.version)
                            {
                                w.WritePropertyName("version");
                                w.WriteObjectStart();
                                    w.WritePropertyName("old"); JsonMapper.ToJson(c.prev_marker.version, w);
                                    w.WritePropertyName("new"); JsonMapper.ToJson(c.new_marker.version, w);
                                w.WriteObjectEnd();
                            }

                            // For bind3d a null side is left out entirely. With the bit set and
                            // both sides null, the entry is an empty object {}.
                            if ((c.differences & Field.Bind3d) != 0)
                            {
                                w.WritePropertyName("bind3d");
                                w.WriteObjectStart();
                                // The checks here and below mirror diffToJson's handling of null,
                                // but call the bind3d toJson overload instead of JsonMapper.
                                if (c.prev_marker.bind3d != null)
                                {
                                    w.WritePropertyName("old");
                                    toJson(c.prev_marker.bind3d, w);
                                }
                                if (c.new_marker.bind3d != null)
                                {
                                    w.WritePropertyName("new");
                                    toJson(c.new_marker.bind3d, w);
                                }
                                w.WriteObjectEnd();
                            }



                            // These diffToJson calls write "camera" and "snapshot" only when their
                            // mask bits are set, and leave out whichever side is null.
                            diffToJson(c, Field.Camera, "camera", c.prev_marker.camera, c.new_marker.camera, w);
                            diffToJson(c, Field.Snapshot, "snapshot", c.prev_marker.snapshot, c.new_marker.snapshot, w);
                            // "backgroundType" shares the Snapshot bit, so it appears exactly when
                            // "snapshot" does. A null snapshot gives 0, which is not null, so both
                            // "old" and "new" are always written. For example, a removed snapshot
                            // of type 2 yields old 2, new 0.
                            diffToJson(c, Field.Snapshot, "backgroundType", c.prev_marker.snapshot == null?0:c.prev_marker.snapshot.sub_markups_type, c.new_marker.snapshot == null?0:c.new_marker.snapshot.sub_markups_type, w);


                            // Outside debug mode, selections are packed into a SelectionStorage,
                            // serialized to bytes and base64-encoded. The compression flag is
                            // passed as true, and the text is held in a Base64Wrap, so JsonMapper
                            // writes that wrapper object rather than the raw selection list.
                            if (!debug)
                            {
                                Base64Wrap prevSelBase64 = null;
                                Base64Wrap newSelBase64 = null;

                                // Only non-null sides are wrapped. A null side stays null, and
                                // diffToJson then leaves its "old" or "new" out.
                                if (c.prev_marker.selections != null) prevSelBase64 = new Base64Wrap { protoBase64 = Convert.ToBase64String(SelectionStorage.SerializeToBytes(new SelectionStorage(c.prev_marker.selections, true))) }; // force json compression
                                if (c.new_marker.selections != null) newSelBase64 = new Base64Wrap { protoBase64 = Convert.ToBase64String(SelectionStorage.SerializeToBytes(new SelectionStorage(c.new_marker.selections, true))) }; // force json compression

                                diffToJson(c, Field.Selections, "selections", prevSelBase64, newSelBase64, w);
                            }
                            else
                            {
                                diffToJson(c, Field.Selections, "selections", c.prev_marker.selections, c.new_marker.selections, w);
                            }

                            // Section cuts, sheet and compare sheet have no base64 form and go
                            // through JsonMapper as they are in both modes.
                            diffToJson(c, Field.Sectioncuts, "sectioncuts", c.prev_marker.sectioncuts, c.new_marker.sectioncuts, w);
                            diffToJson(c, Field.Sheet, "sheet", c.prev_marker.sheet, c.new_marker.sheet, w);
                            diffToJson(c, Field.CompareSheet, "compareSheet", c.prev_marker.compare_sheet, c.new_marker.compare_sheet, w);

                            // Clashes use the same base64 and Base64Wrap scheme as selections,
                            // with ClashStorage. The key is "clashes" while the mask bit is
                            // Field.Clash.
                            if (!debug)
                            {
                                Base64Wrap prevCashBase64 = null;
                                Base64Wrap newCashBase64 = null;

                                if (c.prev_marker.clash != null) prevCashBase64 = new Base64Wrap { protoBase64 = Convert.ToBase64String(ClashStorage.SerializeToBytes(new ClashStorage(c.prev_marker.clash, true))) }; // force json compression
                                if (c.new_marker.clash != null) newCashBase64 = new Base64Wrap { protoBase64 = Convert.ToBase64String(ClashStorage.SerializeToBytes(new ClashStorage(c.new_marker.clash, true))) }; // force json compression

                                diffToJson(c, Field.Clash, "clashes", prevCashBase64, newCashBase64, w);
                            }
                            else
                            {
                                diffToJson(c, Field.Clash, "clashes", c.prev_marker.clash, c.new_marker.clash, w);
                            }

                            // Visibility selections are serialized directly with
                            // VisSelect.SerializeToBytes, with no storage wrapper, then
                            // base64-wrapped as above. In debug mode the objects are written as
                            // they are.
                            if (!debug)
                            {
                                Base64Wrap prevVisBase64 = null;
                                Base64Wrap newVisBase64 = null;

                                if (c.prev_marker.vis_select != null) prevVisBase64 = new Base64Wrap { protoBase64 = Convert.ToBase64String(VisSelect.SerializeToBytes(c.prev_marker.vis_select)) }; // force json compression
                                if (c.new_marker.vis_select != null) newVisBase64 = new Base64Wrap { protoBase64 = Convert.ToBase64String(VisSelect.SerializeToBytes(c.new_marker.vis_select)) }; // force json compression

                                diffToJson(c, Field.VisSelect, "visibilitySelection", prevVisBase64, newVisBase64, w);
                            }
                            else
                            {
                                diffToJson(c, Field.VisSelect, "visibilitySelection", c.prev_marker.vis_select, c.new_marker.vis_select, w);
                            }



                            // Color selections follow the same two-mode pattern, using
                            // ColorSelect's serializer.
                            if (!debug)
                            {
                                Base64Wrap prevColorBase64 = null;
                                Base64Wrap newColorBase64 = null;

                                if (c.prev_marker.color_select != null) prevColorBase64 = new Base64Wrap { protoBase64 = Convert.ToBase64String(ColorSelect.SerializeToBytes(c.prev_marker.color_select)) }; // force json compression
                                if (c.new_marker.color_select != null) newColorBase64 = new Base64Wrap { protoBase64 = Convert.ToBase64String(ColorSelect.SerializeToBytes(c.new_marker.color_select)) }; // force json compression

                                diffToJson(c, Field.ColorSelect, "colorSelection", prevColorBase64, newColorBase64, w);
                            }
                            else
                            {
                                diffToJson(c, Field.ColorSelect, "colorSelection", c.prev_marker.color_select, c.new_marker.color_select, w);
                            }

                            // Phase selections follow the same two-mode pattern, using
                            // PhaseSelect's serializer.
                            if (!debug)
                            {
                                Base64Wrap prevPhaseSelBase64 = null;
                                Base64Wrap newPhaseSelBase64 = null;

                                if (c.prev_marker.phase_select != null) prevPhaseSelBase64 = new Base64Wrap { protoBase64 = Convert.ToBase64String(PhaseSelect.SerializeToBytes(c.prev_marker.phase_select)) }; // force json compression
                                if (c.new_marker.phase_select != null) newPhaseSelBase64 = new Base64Wrap { protoBase64 = Convert.ToBase64String(PhaseSelect.SerializeToBytes(c.new_marker.phase_select)) }; // force json compression

                                diffToJson(c, Field.PhaseSelect, "phaseSelection", prevPhaseSelBase64, newPhaseSelBase64, w);
                            }
                            else
                            {
                                diffToJson(c, Field.PhaseSelect, "phaseSelection", c.prev_marker.phase_select, c.new_marker.phase_select, w);
                            }

                            // The outer mask check skips serialization entirely when internal
                            // properties did not change. diffToJson repeats the same check.
                            if ((c.differences & Field.InternalProperties) != 0)
                            {
                                if (!debug)
                                {
                                    // Here the base64 text is passed as a plain string, not a
                                    // Base64Wrap, so "old" and "new" are JSON strings instead of
                                    // wrapper objects.
                                    string prevInternalPropertiesBase64 = null;
                                    string newInternalPropertiesBase64 = null;
                                    if (c.prev_marker.internal_properties != null)
                                        prevInternalPropertiesBase64 = Convert.ToBase64String(InternalProperties.SerializeToBytes(c.prev_marker.internal_properties)); // force json compression
                                    if (c.new_marker.internal_properties != null)
                                        newInternalPropertiesBase64 = Convert.ToBase64String(InternalProperties.SerializeToBytes(c.new_marker.internal_properties)); // force json compression

                                    diffToJson(c, Field.InternalProperties, "internalProperties", prevInternalPropertiesBase64, newInternalPropertiesBase64, w);
                                }
                                else
                                {
                                    diffToJson(c, Field.InternalProperties, "internalProperties", c.prev_marker.internal_properties, c.new_marker.internal_properties, w);
                                }
                            }

                            // Stamp color and scale are written as they are on both sides, with no
                            // null substitution. Stamp abbreviations map null to an empty string,
                            // like reporter and title.
                            if((c.differences & Field.StampColor) != 0)
                            {
                                w.WritePropertyName("stampColor");
                                w.WriteObjectStart();
                                    w.WritePropertyName("old"); w.Write(c.prev_marker.stamp_color);
                                    w.WritePropertyName("new"); w.Write(c.new_marker.stamp_color);
                                w.WriteObjectEnd();
                            }
                            if((c.differences & Field.StampAbbr) != 0)
                            {
                                w.WritePropertyName("stampAbbr");
                                w.WriteObjectStart();
                                    w.WritePropertyName("old"); w.Write(c.prev_marker.stamp_abbr!=null ? c.prev_marker.stamp_abbr : "");
                                    w.WritePropertyName("new"); w.Write(c.new_marker.stamp_abbr!=null ? c.new_marker.stamp_abbr : "");
                                w.WriteObjectEnd();
                            }
                            if((c.differences & Field.StampScale) != 0)
                            {
                                w.WritePropertyName("stampScale");
                                w.WriteObjectStart();
                                    w.WritePropertyName("old"); w.Write(c.prev_marker.stamp_scale);
                                    w.WritePropertyName("new"); w.Write(c.new_marker.stamp_scale);
                                w.WriteObjectEnd();
                            }
                            // The pin diff is written in both modes. The diff after it is written
                            // only in debug mode, so normal output never contains it even when its
                            // mask bit is set.
                            diffToJson(c, Field.Pin, "pin", c.prev_marker.pin, c.new_marker.pin, w);
							if(debug)
							{
								diffToJson(c, Field.Procore, "procore", c.prev_marker.procore, c.new_marker.procore, w);
							}
                            // A missing link container or item list becomes an empty list, not
                            // null, so both "old" and "new" are always written for zenrovexLinks when
                            // the flag is set.
                            diffToJson(c, Field.ZENROVEXLinks, "zenrovexLinks", c.prev_marker.zenrovex_links != null && c.prev_marker.zenrovex_links.items != null ? ZENROVEXLinkWrap.toWrap(c.prev_marker.zenrovex_links.items) : new List<ZENROVEXLinkWrap>(), c.new_marker.zenrovex_links != null && c.new_marker.zenrovex_links.items != null ? ZENROVEXLinkWrap.toWrap(c.new_marker.zenrovex_links.items) : new List<ZENROVEXLinkWrap>(), w);

                            // Closes the nested "diff" object opened after the type tag.
                            w.WriteObjectEnd();
                        }
                        break;
                }
                // Closes the per-comment object for every type, so each comment adds exactly one
                // element to the array.
                w.WriteObjectEnd();
            }
            // Closes the array opened before the loop, which completes the JSON text.
            w.WriteArrayEnd();
        }

        /// <summary>
        /// Writes one changed field as key: {"old": ..., "new": ...} when the field's bit is set in
        /// the comment's differences mask. Nothing is written when the bit is clear. Values go
        /// through JsonMapper, so strings, lists and wrapper objects use its default mapping.
        /// </summary>
        private static void diffToJson(Comment c, Field field, string key, Object prev_, Object new_, JsonWriter w)
        {
            // The bit test is done here so callers can pass values for every field
            // unconditionally.
            if ((c.differences & field) != 0)
            {
                w.WritePropertyName(key);
                w.WriteObjectStart();
                // A null side is left out rather than written as null. With the bit set and both
                // sides null, the result is "key": {}.
                if (prev_ != null) { w.WritePropertyName("old"); JsonMapper.ToJson(prev_, w); }
                if (new_ != null) { w.WritePropertyName("new"); JsonMapper.ToJson(new_, w); }
                w.WriteObjectEnd();
            }
        }

        /// <summary>
        /// Decodes a permission bit set: bit 1 is author, bit 2 is assigned, bit 4 is user, and
        /// higher bits are ignored. For example, 5 gives author and user true and assigned false, 6
        /// gives assigned and user, and 0 gives none.
        /// </summary>
        static SPermission permissionFromInt(int ivalue)
        {
            // Each call builds a fresh SPermission, so entries in p.ops never share instances.
            return new SPermission()
            {
                author = (ivalue & 1) != 0,
                assigned = (ivalue & 2) != 0,
                user = (ivalue & 4) != 0
            };
        }

        /// <summary>
        /// Permissions managment
        /// </summary>
        public static void PermissionsFromJson(JsonData json,SPermissions p)
        {
            // A null json leaves p untouched. Otherwise p and its ops array must exist and be
            // large enough for every Permissions index used below.
            if(json==null) return;
        
            int i;
            // Each key read as an int replaces the entry for its Permissions value. Keys that are
            // missing leave the existing entry unchanged, so a partial object only overrides what
            // it names.
            if (json.TryGetValue("createMarker", out i)) p.ops[(int)Permissions.CreateMarker] =permissionFromInt(i);
            if (json.TryGetValue("createTag", out i)) p.ops[(int)Permissions.CreateTag] =permissionFromInt(i);
            if (json.TryGetValue("createComment", out i)) p.ops[(int)Permissions.CreateComment] =permissionFromInt(i);
            if (json.TryGetValue("deleteMarker", out i)) p.ops[(int)Permissions.DeleteMarker] =permissionFromInt(i);
            if (json.TryGetValue("changeReporter", out i)) p.ops[(int)Permissions.ChangeReporter] =permissionFromInt(i);
            if (json.TryGetValue("changeTitle", out i)) p.ops[(int)Permissions.ChangeTitle] =permissionFromInt(i);
            if (json.TryGetValue("changeStatus", out i)) p.ops[(int)Permissions.ChangeStatus] =permissionFromInt(i);
            if (json.TryGetValue("changePriority", out i)) p.ops[(int)Permissions.ChangePriority] =permissionFromInt(i);
            if (json.TryGetValue("changeAssigned", out i)) p.ops[(int)Permissions.ChangeAssigned] =permissionFromInt(i);
            if (json.TryGetValue("changeWatchers", out i)) p.ops[(int)Permissions.ChangeWatchers] =permissionFromInt(i);
            if (json.TryGetValue("watchMarker", out i)) p.ops[(int)Permissions.WatchMarker] =permissionFromInt(i);
            if (json.TryGetValue("changeVisibility", out i)) p.ops[(int)Permissions.ChangeVisibility] =permissionFromInt(i);
            if (json.TryGetValue("changeTags", out i)) p.ops[(int)Permissions.ChangeTags] =permissionFromInt(i);
            if (json.TryGetValue("changeDeadline", out i)) p.ops[(int)Permissions.ChangeDeadline] =permissionFromInt(i);
            if (json.TryGetValue("changeMarkup", out i)) p.ops[(int)Permissions.ChangeMarkup] =permissionFromInt(i);
            if (json.TryGetValue("closeIssue", out i)) p.ops[(int)Permissions.CloseIssue] =permissionFromInt(i);
            if (json.TryGetValue("edit3d", out i)) p.ops[(int)Permissions.Edit3d] =permissionFromInt(i);
            if (json.TryGetValue("append3d", out i)) p.ops[(int)Permissions.Append3d] =permissionFromInt(i);
            if (json.TryGetValue("edit2d", out i)) p.ops[(int)Permissions.Edit2d] =permissionFromInt(i);
            if (json.TryGetValue("append2d", out i)) p.ops[(int)Permissions.Append2d] =permissionFromInt(i);
            // The JSON key "changeVideotracks" is plural while the enum member is
            // ChangeVideotrack; both are matched exactly as written.
            if (json.TryGetValue("changeVideotracks", out i)) p.ops[(int)Permissions.ChangeVideotrack] =permissionFromInt(i);
            if (json.TryGetValue("changeViewpoints", out i)) p.ops[(int)Permissions.ChangeViewpoints] =permissionFromInt(i);
            if (json.TryGetValue("viewPublicIssue", out i)) p.ops[(int)Permissions.ViewPublicIssue] =permissionFromInt(i);

            // Project-level operations, decoded from the same author/assigned/user bit layout as
            // the issue operations above.
            if (json.TryGetValue("manageProjectRights", out i)) p.ops[(int)Permissions.ManageProjectRights] =permissionFromInt(i);
            if (json.TryGetValue("revertProjectToOlderRevision", out i)) p.ops[(int)Permissions.RevertProjectToOlderRevision] =permissionFromInt(i);
            if (json.TryGetValue("changeProjectOwner", out i)) p.ops[(int)Permissions.ChangeProjectOwner] =permissionFromInt(i);
            if (json.TryGetValue("createProject", out i)) p.ops[(int)Permissions.CreateProject] =permissionFromInt(i);
            if (json.TryGetValue("deleteProject", out i)) p.ops[(int)Permissions.DeleteProject] =permissionFromInt(i);
            if (json.TryGetValue("inviteNewLicenseMember", out i)) p.ops[(int)Permissions.InviteNewLicenseMember] =permissionFromInt(i);

            // Role-change permissions, one key for each role level the JSON names.
            if (json.TryGetValue("changeGuest", out i)) p.ops[(int)Permissions.ChangeGuest] =permissionFromInt(i);
            if (json.TryGetValue("changeCollaborator", out i)) p.ops[(int)Permissions.ChangeCollaborator] =permissionFromInt(i);
            if (json.TryGetValue("changeContentCreator", out i)) p.ops[(int)Permissions.ChangeContentCreator] =permissionFromInt(i);
            if (json.TryGetValue("changeAdministrate", out i)) p.ops[(int)Permissions.ChangeAdministrate] =permissionFromInt(i);
            if (json.TryGetValue("changeSuperAdministrate", out i)) p.ops[(int)Permissions.ChangeSuperAdministrate] =permissionFromInt(i);
            
            // Project administration keys: metadata, sync control, archiving and project-wide tag
            // management.
            if (json.TryGetValue("changeMetadata", out i)) p.ops[(int)Permissions.ChangeMetadata] =permissionFromInt(i);
            if (json.TryGetValue("controlSyncVimed", out i)) p.ops[(int)Permissions.ControlSyncVimed] =permissionFromInt(i);
            if (json.TryGetValue("archiveProject", out i)) p.ops[(int)Permissions.ArchiveProject] =permissionFromInt(i);
            if (json.TryGetValue("manageIssueTagsAcrossProject", out i)) p.ops[(int)Permissions.ManageIssueTagsAcrossProject] =permissionFromInt(i);

            // Per-field edit permissions for issue viewpoint data such as camera, selections,
            // section cuts, clashes and sheets.
            if (json.TryGetValue("changeCamera", out i)) p.ops[(int)Permissions.ChangeCamera] = permissionFromInt(i);
            if (json.TryGetValue("changeSelections", out i)) p.ops[(int)Permissions.ChangeSelections] =permissionFromInt(i);
            if (json.TryGetValue("changeSectioncuts", out i)) p.ops[(int)Permissions.ChangeSectioncuts] =permissionFromInt(i);
            if (json.TryGetValue("changeClash", out i)) p.ops[(int)Permissions.ChangeClash] =permissionFromInt(i);
            if (json.TryGetValue("changeVisibilitySelection", out i)) p.ops[(int)Permissions.ChangeVisibilitySelection] =permissionFromInt(i);
            if (json.TryGetValue("changePhaseSelection", out i)) p.ops[(int)Permissions.ChangePhaseSelection] =permissionFromInt(i);
            if (json.TryGetValue("changeColorSelection", out i)) p.ops[(int)Permissions.ChangeColorSelection] =permissionFromInt(i);
            if (json.TryGetValue("changeSheet", out i)) p.ops[(int)Permissions.ChangeSheet] = permissionFromInt(i);

            // Later additions covering filter sets, exports, internal properties, stamps, presets,
            // pins and external service links. Each follows the same read-and-replace pattern.
            if (json.TryGetValue("manageIssueFilterSet", out i)) p.ops[(int)Permissions.ManageIssueFilterSet] =permissionFromInt(i);
            if (json.TryGetValue("manageExportSheetsToPdf", out i)) p.ops[(int)Permissions.ManageExportSheetsToPdf] =permissionFromInt(i);
            if (json.TryGetValue("manageExportProjectToExe", out i)) p.ops[(int)Permissions.ManageExportProjectToExe] =permissionFromInt(i);
            if (json.TryGetValue("changeInternalProperties", out i)) p.ops[(int)Permissions.ChangeInternalProperties] =permissionFromInt(i);
            if (json.TryGetValue("editIssueStampColor", out i)) p.ops[(int)Permissions.EditIssueStampColor] =permissionFromInt(i);
            if (json.TryGetValue("editIssueStampAbbr", out i)) p.ops[(int)Permissions.EditIssueStampAbbr] =permissionFromInt(i);
            if (json.TryGetValue("editIssueStampScale", out i)) p.ops[(int)Permissions.EditIssueStampScale] =permissionFromInt(i);
            if (json.TryGetValue("manageIssuePreset", out i)) p.ops[(int)Permissions.ManageIssuePreset] =permissionFromInt(i);
            if (json.TryGetValue("attachProjectToProcore", out i)) p.ops[(int)Permissions.AttachProjectToProcore] =permissionFromInt(i);
            if (json.TryGetValue("attachIssueToProcore", out i)) p.ops[(int)Permissions.AttachIssueToProcore] =permissionFromInt(i);
            if (json.TryGetValue("detachIssueFromProcore", out i)) p.ops[(int)Permissions.DetachIssueFromProcore] =permissionFromInt(i);
            if (json.TryGetValue("detachProjectFromProcore", out i)) p.ops[(int)Permissions.DetachProjectFromProcore] =permissionFromInt(i);
            if (json.TryGetValue("editIssuePin", out i)) p.ops[(int)Permissions.EditIssuePin] =permissionFromInt(i);
            if (json.TryGetValue("changeProjectConnectionToProcore", out i)) p.ops[(int)Permissions.ChangeProjectConnectionToProcore] =permissionFromInt(i);
            if (json.TryGetValue("attachProjectToBox", out i)) p.ops[(int)Permissions.AttachProjectToBox] =permissionFromInt(i);
            if (json.TryGetValue("detachProjectFromBox", out i)) p.ops[(int)Permissions.DetachProjectFromBox] =permissionFromInt(i);
            if (json.TryGetValue("changeConnectedShortcutsToExternalService", out i)) p.ops[(int)Permissions.ChangeConnectedShortcutsToExternalService] =permissionFromInt(i);
            if (json.TryGetValue("attachZENROVEXLink", out i)) p.ops[(int)Permissions.AttachZENROVEXLink] =permissionFromInt(i);
            if (json.TryGetValue("detachZENROVEXLink", out i)) p.ops[(int)Permissions.DetachZENROVEXLink] =permissionFromInt(i);
            if (json.TryGetValue("attachProjectToForge", out i)) p.ops[(int)Permissions.AttachProjectToForge] =permissionFromInt(i);
            if (json.TryGetValue("detachProjectFromForge", out i)) p.ops[(int)Permissions.DetachProjectFromForge] =permissionFromInt(i);
        }

        /// <summary>
        /// Reads the "timestamp" string from json and returns it as a DateTime, or
        /// DateTime.MinValue when there is no date. Callers can test a single sentinel instead of
        /// catching errors.
        /// </summary>
        static DateTime timestampFromJson(JsonData json)
        {
            // MinValue is the starting result, so a missing key, a null value or a parse failure
            // all end up returning it.
            DateTime dt = DateTime.MinValue;
            string sDate;
            // The null check covers a key that is present but holds null.
            if (json.TryGetValue("timestamp", out sDate) && sDate != null)
            {
                try {
                    // Parsing uses the invariant culture, so the accepted formats do not depend on
                    // the machine's locale. Any exception is caught and the result stays MinValue.
                    dt=DateTime.Parse(sDate, DateTimeFormatInfo.InvariantInfo);
                    // A parsed value equal to SMarker.dateZero is also mapped to MinValue, so it
                    // is treated like a missing timestamp.
                    if(dt==vim.SMarker.dateZero) dt=DateTime.MinValue;
                } catch { }
            }
            // The result is unchanged unless parsing succeeded and did not match dateZero.
            return dt;
        }

        /// <summary>
        /// Maps a server status string to StatusEnum by exact, case-sensitive comparison. Any other
        /// value, including null, "Closed" or an unknown word, becomes Open.
        /// </summary>
        internal static StatusEnum toStatusEnum(string svalue)
        {
            // Calling Equals on the literal makes a null svalue return false instead of throwing.
            if ("in_progress".Equals(svalue))
                return StatusEnum.InProgress;
            else if ("closed".Equals(svalue))
                return StatusEnum.Closed;
            else if ("solved".Equals(svalue))
                return StatusEnum.Solved;
            else if ("deleted".Equals(svalue))
                return StatusEnum.Deleted;
            else // "open"
                return StatusEnum.Open;
        }

        /// <summary>
        /// Maps a server priority string to PriorityEnum by exact, case-sensitive comparison.
        /// Unknown values and null fall back to None, the same result as "none".
        /// </summary>
        internal static PriorityEnum toPriorityEnum(string svalue)
        {
            // The literal-first comparison makes null fall through every branch to the final None
            // without throwing.
            if ("none".Equals(svalue))
                return PriorityEnum.None;
            else if ("trivial".Equals(svalue))
                return PriorityEnum.Trivial;
            else if ("minor".Equals(svalue))
                return PriorityEnum.Minor;
            else if ("major".Equals(svalue))
                return PriorityEnum.Major;
            else if ("critical".Equals(svalue))
                return PriorityEnum.Critical;
            else if ("blocker".Equals(svalue))
                return PriorityEnum.Blocker;
            else
                return PriorityEnum.None;
        }
        #endregion
    }
}
