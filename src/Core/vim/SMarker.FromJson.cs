/*
 * Builds an SMarker from a LitJson tree, builds a list of them from a JSON array, and pulls a bare
 * tag array out of an object. FromJson first reads a few flat keys, then a long run of sections
 * that mostly share one shape: an object holding a value and a timestamp. For those, the value is
 * stored on the marker, the timestamp goes into the matching t_ field, and the field's bit is
 * OR-ed into fromJsonFields. Typed values are converted in one of two ways: the sub-tree is
 * written back to JSON text and mapped with JsonMapper, or a base64 payload is decoded with the
 * type's Deserialize method. Many sections sit in their own try block, so a bad section is logged
 * and skipped while later sections still load. The snapshot, backgroundType and preview sections
 * all work on marker.snapshot, so their order matters.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.Globalization;
using amazon.lib;

namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// Keys that are absent leave the marker's fields at whatever the constructor set. Callers
        /// can therefore tell which sections were loaded only through fromJsonFields, not by
        /// checking values. A section's bit is set as soon as its key is present, even when its
        /// value is null, missing, or of a shape the section skips.
        /// </summary>
        public static SMarker FromJson(JsonData json)
        {
            SMarker marker = new SMarker();

            JsonData jsubvalue;
            // These out-variables are shared by every TryGetValue call below. Each read overwrites
            // them, so only rely on a value inside the branch whose TryGetValue just succeeded.
            string stringValue = null;
            int intValue = 0;

            if (json.TryGetValue("uuid", out stringValue))
                marker.guid = stringValue;
            // Runs whether or not uuid was present, and before any section is read. Markups loaded
            // later get their own refresh through update_markup_GUID.
            marker.update_GUID(); // update all GUIDs

            // id and version are plain top-level numbers rather than value/timestamp objects, so
            // they get no t_ field and no fromJsonFields bit.
            if (json.TryGetValue("id", out intValue))
                marker.id = intValue;
            if (json.TryGetValue("version", out intValue))
                marker.version = intValue;

            // Only the nested author.email is kept; any other members of the author object are
            // ignored.
            if (json.TryGetValue("author", out jsubvalue)) {
                if (jsubvalue.TryGetValue("email", out stringValue))
                    marker.author = stringValue;
            }

            // This top-level comments count goes to last_order_comments and is separate from
            // unread.comments, which is read further down.
            if (json.TryGetValue("comments", out intValue))
                marker.last_order_comments = intValue;

            // created is wrapped as created.value. By contrast, commented and updated at the end
            // are bare strings at the top level.
            if (json.TryGetValue("created", out jsubvalue)) {
                if (jsubvalue.TryGetValue("value", out stringValue)) {
                    try {
                        // Invariant culture makes the parse independent of the machine's locale.
                        // If the parse fails, the catch leaves created at its default and the rest
                        // of the marker still loads.
                        DateTime created = DateTime.Parse(stringValue, DateTimeFormatInfo.InvariantInfo);
                        if (created == dateZero)
                            created = DateTime.MinValue;
                        marker.created = created;
                    } catch {
                        // ignore format exceptions
                    }
                }
            }

            bool boolValue;
            float val;
            JsonData value;

            // bind3d
            try {
                // Inside each guarded section, a throw during value conversion skips the timestamp
                // and flag lines after it, so a failed section leaves no bit in fromJsonFields.
                // The catch logs the message and parsing goes on with the next key.
                if (json.TryGetValue("bind3d", out jsubvalue)) {
                    if(jsubvalue.TryGetValue("value", out value)) {
                        // An array value is skipped without an error, but the timestamp and the
                        // Bind3d bit are still recorded.
                        if (value != null && !value.IsArray)
                            marker.bind3d = Bind3dFromJson(value);
                    }
                    marker._t_bind3d = timestampFromJson(jsubvalue);
                            
                    marker.fromJsonFields |= Field.Bind3d;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing Bind3d : {0}", ex.Message);
            }

            // camera
            try {
                if (json.TryGetValue("camera", out jsubvalue)) {
                    // JsonMapper.ToJson turns the sub-tree back into text, and TryToObject maps
                    // that text onto CameraTransform. Every mapped section below uses the same
                    // round trip. Unlike bind3d and sheet, camera has no array check.
                    if (jsubvalue.TryGetValue("value", out value))
                        if(value!=null)
                            marker.camera = (CameraTransform)JsonMapper.TryToObject<CameraTransform>(JsonMapper.ToJson(value));
                    marker.t_camera = timestampFromJson(jsubvalue);
                
                    marker.fromJsonFields |= Field.Camera;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing CameraTransform : {0}", ex.Message);
            }

            // selections
            try {
                if (json.TryGetValue("selections", out jsubvalue)) {
                    if (jsubvalue.TryGetValue("value", out value))
                        if(value!=null){
                        // Selections accept two encodings. The first is a plain JSON array of
                        // selection objects. The second is an object whose protoBase64 string
                        // holds the binary SelectionStorage form, which is decoded with
                        // Convert.FromBase64String and unpacked with GetSelection.
                        if (value.IsArray) {
                            marker.selections = (List<Selection>)JsonMapper.TryToObject<List<Selection>>(JsonMapper.ToJson(value));
                        } else {
                            Base64Wrap wrap = (Base64Wrap)JsonMapper.TryToObject<Base64Wrap>(JsonMapper.ToJson(value));
                            // An empty or missing protoBase64 leaves selections untouched, yet
                            // t_selections and the Selections bit are still set.
                            if (!String.IsNullOrEmpty(wrap.protoBase64))
                                marker.selections = SelectionStorage.Deserialize(Convert.FromBase64String(wrap.protoBase64)).GetSelection();
                        }
                    }
                    marker.t_selections = timestampFromJson(jsubvalue);
                
                    marker.fromJsonFields |= Field.Selections;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing selections : {0}", ex.Message);
            }

            // sectioncuts
            try {
                if (json.TryGetValue("sectioncuts", out jsubvalue)) {
                    // Sectioncuts has no array check, so whatever value holds is handed to the
                    // mapper as a list of Plane.
                    if (jsubvalue.TryGetValue("value", out value))
                        if(value!=null)
                            marker.sectioncuts = (List<Plane>)JsonMapper.TryToObject<List<Plane>>(JsonMapper.ToJson(value));
                    marker.t_sectioncuts = timestampFromJson(jsubvalue);
                
                    marker.fromJsonFields |= Field.Sectioncuts;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing sectioncuts : {0}", ex.Message);
            }

            // sheet
            try {
                if (json.TryGetValue("sheet", out jsubvalue)) {
                    // Sheet and compareSheet accept only object values; an array is skipped, but
                    // its timestamp and flag are kept.
                    if (jsubvalue.TryGetValue("value", out value))
                        if(value!=null && !value.IsArray)
                            marker.sheet =  (Sheet)JsonMapper.TryToObject<Sheet>(JsonMapper.ToJson(value));
                    marker.t_sheet = timestampFromJson(jsubvalue);
                
                    marker.fromJsonFields |= Field.Sheet;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing Sheet : {0}", ex.Message);
            }

            // compareSheet
            try {
                if (json.TryGetValue("compareSheet", out jsubvalue)) {
                    if (jsubvalue.TryGetValue("value", out value))
                        if(value!=null && !value.IsArray)
                            marker.compare_sheet =  (CompareSheet)JsonMapper.TryToObject<CompareSheet>(JsonMapper.ToJson(value));
                    marker.t_compare_sheet = timestampFromJson(jsubvalue);
                
                    marker.fromJsonFields |= Field.CompareSheet;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing CompareSheet : {0}", ex.Message);
            }

            // clash
            try {
                if (json.TryGetValue("clashes", out jsubvalue)) {
                    if (jsubvalue.TryGetValue("value", out value))
                        if(value!=null && !value.IsArray)
                    {
                        String protoBase64;
                        // The encoding is chosen by key. If a protoBase64 member is present, the
                        // base64 bytes go through ClashStorage; otherwise the object itself is
                        // mapped to Clash. Unlike selections, an empty protoBase64 string still
                        // takes the decode path.
                        if (value.TryGetValue("protoBase64", out protoBase64))
                            marker.clash = ClashStorage.Deserialize(Convert.FromBase64String(protoBase64)).GetClash();
                        else
                            marker.clash = (Clash)JsonMapper.TryToObject<Clash>(JsonMapper.ToJson(value));
                    }
                    marker.t_clash = timestampFromJson(jsubvalue);
                
                    marker.fromJsonFields |= Field.Clash;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing Clashes : {0}", ex.Message);
            }

            // Last Editor
            if (json.TryGetValue("reporter", out jsubvalue)) {
                if (jsubvalue.TryGetValue("value", out stringValue))
                    marker.reporter = stringValue;
                marker.t_reporter = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.Reporter;
            }

            // Lines
            if (json.TryGetValue("lines", out jsubvalue)) {
                // Lines records no timestamp; only the mapped list and the Lines bit are taken
                // from this section.
                if (jsubvalue.TryGetValue("value", out value))
                    if (value != null )
                        marker.lines = (List<Line>)JsonMapper.TryToObject<List<Line>>(JsonMapper.ToJson(value));
                marker.fromJsonFields |= Field.Lines;
            }

            // Title
            if (json.TryGetValue("title", out jsubvalue)) {
                if (jsubvalue.TryGetValue("value", out stringValue))
                    marker.title = stringValue;
                marker.t_title = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.Title;
            }

            // Status
            if (json.TryGetValue("status", out jsubvalue)) {
                if (jsubvalue.TryGetValue("value", out stringValue)) {
                    // The raw status string is converted by toStatusEnum. t_status and the flag
                    // are set even when value is absent.
                    marker.status = toStatusEnum(stringValue);
                }    
                marker.t_status = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.Status;
            }

            // Priority
            if (json.TryGetValue("priority", out jsubvalue)) {
                if (jsubvalue.TryGetValue("value", out stringValue)) {
                    // Priority follows the same path as status, with toPriorityEnum doing the
                    // string conversion.
                    marker.priority = toPriorityEnum(stringValue);
                }    
                marker.t_priority = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.Priority;
            }

            // Assignee
            if (json.TryGetValue("assignee", out jsubvalue)) {
                if (jsubvalue.TryGetValue("value", out stringValue))
                    marker.assigned = stringValue;
                marker.t_assigned = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.Assigned;
            }

            // Watchers
            if (json.TryGetValue("watchers", out jsubvalue)) {
                if (jsubvalue.TryGetValue("value", out value))
                    if (value != null)
                        marker.watchers = (List<string>)JsonMapper.TryToObject<List<string>>(JsonMapper.ToJson(value));
                marker.t_watchers = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.WatcherS;
            }

            // Visibility
            if (json.TryGetValue("visibility", out jsubvalue)) {
                // Visibility is an integer code: 0 gives Watchers and any other number gives All,
                // so 1 and 5 both map to All. If TryGetValue yields no int, visibility keeps its
                // previous value.
                if (jsubvalue.TryGetValue("value", out intValue)) {
                    if (intValue == 0)
                        marker.visibility = VisibilityEnum.Watchers;
                    else
                        marker.visibility = VisibilityEnum.All;
                }            
                marker.t_visibility = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.Visibility;
            }

            // Tags
            if (json.TryGetValue("tags", out jsubvalue)) {
                // Here tags are read from tags.value. TagsFromJson below expects a bare array
                // directly under tags instead.
                if (jsubvalue.TryGetValue("value", out value))
                    if (value != null)
                        marker.tags = (List<string>)JsonMapper.TryToObject<List<string>>(JsonMapper.ToJson(value));
                marker.t_tags = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.Tags;
            }

            // Deadline
            if (json.TryGetValue("deadline", out jsubvalue)) {
                if (jsubvalue.TryGetValue("value", out stringValue)) {
                    try {
                        // Handled like created: an invariant parse, and a value equal to dateZero
                        // becomes MinValue. Because t_deadline and the flag follow the try, they
                        // are set even when the parse fails.
                        DateTime deadline = DateTime.Parse(stringValue, DateTimeFormatInfo.InvariantInfo);
                        if (deadline == dateZero)
                            deadline = DateTime.MinValue;
                        marker.deadline = deadline;
                    } catch {
                        // ignore format exceptions
                    }
                }
                marker.t_deadline = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.Deadline;
            }

            if (json.TryGetValue("snapshot", out jsubvalue)) {
                // A new Snapshot is created whenever the key exists, even without a value, in
                // which case filename stays at Snapshot's default.
                marker.snapshot = new Snapshot();
                if (jsubvalue.TryGetValue("value", out stringValue))
                    marker.snapshot.filename = stringValue;
                marker.t_snapshot = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.Snapshot;
            }
            if (json.TryGetValue("backgroundType", out jsubvalue)) {
                // backgroundType only applies to a snapshot created by the section above, and it
                // sets no timestamp or flag. Because preview is handled afterwards, a document
                // with backgroundType and preview but no snapshot key loses the background type.
                if (marker.snapshot != null)
                    if (jsubvalue.TryGetValue("value", out intValue))
                        marker.snapshot.sub_markups_type = intValue;
            }
            if (json.TryGetValue("preview", out jsubvalue)) {
                // preview on its own is enough to create a snapshot, which gets t_snapshot
                // MinValue and the filename snapshot.png. The original and small link strings are
                // then copied, which requires snapshot.links to be non-null after new Snapshot().
                if (marker.snapshot == null) {
                    marker.snapshot = new Snapshot();
                    marker.t_snapshot = DateTime.MinValue;
                    marker.snapshot.filename = "snapshot.png";
                }
                if (jsubvalue.TryGetValue("original", out stringValue))
                    marker.snapshot.links.original = stringValue;
                if (jsubvalue.TryGetValue("small", out stringValue))
                    marker.snapshot.links.small = stringValue;
                
                marker.fromJsonFields |= Field.Snapshot;
            }
            // unread has its own shape: a comments count and an issue flag, with no timestamp and
            // no fromJsonFields bit.
            if (json.TryGetValue("unread", out jsubvalue)) {
                if (jsubvalue.TryGetValue("comments", out intValue))
                    marker.unread_comments = intValue;    
                if (jsubvalue.TryGetValue("issue", out boolValue))
                    marker.unread = boolValue;
            }

            // Markups
            try {
                // The catch below swallows every exception without logging, unlike the other
                // guarded sections. A malformed markup therefore leaves neither a log line nor the
                // Markups bit.
                if (json.TryGetValue("markup", out jsubvalue)) {
                    if (jsubvalue.TryGetValue("value", out value))
                        if (value != null) {
                        MarkupsAndGUID markupsAndGUID = (MarkupsAndGUID)JsonMapper.TryToObject<MarkupsAndGUID>(JsonMapper.ToJson(value));
                        if (markupsAndGUID != null) {
                            // The markups and the comment guid are both assigned before
                            // update_markup_GUID runs. That call is made only when the mapping
                            // produced an object.
                            marker.markups = markupsAndGUID.markups;
                            marker.markups_comment_guid = markupsAndGUID.guid;
                            marker.update_markup_GUID();
                        }
                    }
                    marker.t_markups = timestampFromJson(jsubvalue);
                                          
                    marker.fromJsonFields |= Field.Markups;
                }
            } catch (Exception) { /* Empty Catch */}

            // VisSelect            
            try {
                if (json.TryGetValue("visibilitySelection", out jsubvalue)) {
                    if (jsubvalue.TryGetValue("value", out value))
                        if (value != null && !value.IsArray) {
                            // Uses the same protoBase64 wrapper as selections but accepts only the
                            // object form. An empty payload leaves vis_select unchanged.
                            Base64Wrap wrap = (Base64Wrap)JsonMapper.TryToObject<Base64Wrap>(JsonMapper.ToJson(value));
                            if (!string.IsNullOrEmpty(wrap.protoBase64))
                                marker.vis_select = VisSelect.Deserialize(Convert.FromBase64String(wrap.protoBase64));
                        }
                    marker.t_vis_select = timestampFromJson(jsubvalue);
                    
                    marker.fromJsonFields |= Field.VisSelect;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing VisibilitySelection : {0}", ex.Message);
            }
                                
            // ColorSelection            
            try {
                if (json.TryGetValue("colorSelection", out jsubvalue)) {
                    if (jsubvalue.TryGetValue("value", out value))
                        if (value != null && !value.IsArray) {
                            Base64Wrap wrap = (Base64Wrap)JsonMapper.TryToObject<Base64Wrap>(JsonMapper.ToJson(value));
                            if (!string.IsNullOrEmpty(wrap.protoBase64))
                                marker.color_select = ColorSelect.Deserialize(Convert.FromBase64String(wrap.protoBase64));
                        }
                    marker.t_color_select = timestampFromJson(jsubvalue);
                    marker.fromJsonFields |= Field.ColorSelect;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing ColorSelection : {0}", ex.Message);
            }

            // PhaseSelection
            try {
                if (json.TryGetValue("phaseSelection", out jsubvalue)) {
                    if (jsubvalue.TryGetValue("value", out value))
                        if (value != null && !value.IsArray) {
                            String mbase64;
                            // If protoBase64 is present, it is decoded inside an inner try whose
                            // empty catch keeps a decode failure away from the outer catch.
                            // phase_select then stays unset while t_phase_select and the
                            // PhaseSelect bit are still recorded. Without the key, the object is
                            // mapped directly.
                            if (value.TryGetValue("protoBase64", out mbase64) ) {
                                try {
                                    marker.phase_select = PhaseSelect.Deserialize(Convert.FromBase64String(mbase64));
                                } catch {}
                            } else {
                                marker.phase_select = (PhaseSelect)JsonMapper.TryToObject<PhaseSelect>(JsonMapper.ToJson(value));
                            }
                        }
                    marker.t_phase_select = timestampFromJson(jsubvalue);
                    
                    marker.fromJsonFields |= Field.PhaseSelect;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing PhaseSelection : {0}", ex.Message);
            }

            // InternalProperties            
            try {
                if (json.TryGetValue("internalProperties", out jsubvalue)) {
                    if (jsubvalue.TryGetValue("value", out value))
                        if (value != null && !value.IsArray) {
                            // For internalProperties the value is the base64 text itself, read
                            // with GetString, rather than an object holding protoBase64.
                            marker.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(value.GetString()));
                        }
                    marker.t_internal_properties = timestampFromJson(jsubvalue);
                    marker.fromJsonFields |= Field.InternalProperties;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing InternalProperties : {0}", ex.Message);
            }
                        
            // StampColor
            if (json.TryGetValue("stampColor", out jsubvalue)) {
                // stampColor is read as an int, stampAbbr as a string and stampScale as a float.
                // All three follow the value/timestamp/flag pattern without a try block.
                if (jsubvalue.TryGetValue("value", out intValue))
                    marker.stamp_color = intValue;
                marker.t_stamp_color = timestampFromJson(jsubvalue);    
                marker.fromJsonFields |= Field.StampColor;
            }                        
                        
            // StampAbbr
            if (json.TryGetValue("stampAbbr", out jsubvalue)) {
                if (jsubvalue.TryGetValue("value", out stringValue))
                    marker.stamp_abbr = stringValue;
                marker.t_stamp_abbr = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.StampAbbr;
            }

            // StampScale
            if (json.TryGetValue("stampScale", out jsubvalue)) {
                if (jsubvalue.TryGetValue("value", out val))
                    marker.stamp_scale = val;
                marker.t_stamp_scale = timestampFromJson(jsubvalue);
                
                marker.fromJsonFields |= Field.StampScale;
            }

            // Procore
            try {
                if (json.TryGetValue("procore", out jsubvalue)) {
                    // Only object values are mapped here, and a mapping failure is logged before
                    // the flag is set.
                    if (jsubvalue.TryGetValue("value", out value))
                        if (value != null && !value.IsArray)
                            marker.procore = (Procore)JsonMapper.TryToObject<Procore>(JsonMapper.ToJson(value));
                    marker.t_procore = timestampFromJson(jsubvalue);
                        
                    marker.fromJsonFields |= Field.Procore;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing Procore : {0}", ex.Message);
            }

            // Pin
            try {
                if (json.TryGetValue("pin", out jsubvalue)) {
                    if (jsubvalue.TryGetValue("value" , out value))
                        if (value != null && !value.IsArray)
                            marker.pin = (Pin)JsonMapper.TryToObject<Pin>(JsonMapper.ToJson(value));
                    marker.t_pin = timestampFromJson(jsubvalue);
                        
                    marker.fromJsonFields |= Field.Pin;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing Pin : {0}", ex.Message);
            }

            // ZENROVEXLinks
            try {
                if (json.TryGetValue("zenrovexLinks", out jsubvalue)) {
                    if (jsubvalue.TryGetValue("value", out value))
                        if (value != null && value.IsArray) {
                            marker.zenrovex_links = new ZENROVEXLinks();
                            marker.zenrovex_links.items = ZENROVEXLinkWrap.fromWrap((List<ZENROVEXLinkWrap>)JsonMapper.TryToObject<List<ZENROVEXLinkWrap>>(JsonMapper.ToJson(value)));
                        }
                    marker.t_zenrovex_links = timestampFromJson(jsubvalue);
                        
                    marker.fromJsonFields |= Field.ZENROVEXLinks;
                }
            } catch (Exception ex) {
                Log.Write("Error parsing ZENROVEXLinks : {0}", ex.Message);
            }

            // dates
            if (json.TryGetValue("commented", out stringValue)) {
                if (stringValue != null) {
                    try {
                        DateTime commented = DateTime.Parse(stringValue, DateTimeFormatInfo.InvariantInfo);
                        if (commented == dateZero)
                            commented = DateTime.MinValue;
                        marker.commented = commented;
                    }
                    catch { /* empty catch */ }
                }
            }

            if (json.TryGetValue("updated", out stringValue)) {
                if (stringValue != null) {
                    try {
                        DateTime updated = DateTime.Parse(stringValue, DateTimeFormatInfo.InvariantInfo);
                        if (updated == dateZero)
                            updated = DateTime.MinValue;
                        marker.updated = updated;
                    }
                    catch { /* empty catch */ }
                }
            }
            
            // The marker is returned even when every section was absent or failed; fromJsonFields
            // shows which ones loaded.
            return marker;
        }

        /// <summary>
        /// Maps the value to Bind3dWrap, whose scene_id is text, and parses it as an unsigned
        /// 64-bit number. For example, "42" gives 42, while "-1" or anything above
        /// 18446744073709551615 throws; FromJson's bind3d section catches and logs that exception.
        /// </summary>
        private static Bind3d Bind3dFromJson(JsonData jvalue)
        {
            if (jvalue != null) {
                Bind3dWrap wrap = (Bind3dWrap)JsonMapper.TryToObject<Bind3dWrap>(JsonMapper.ToJson(jvalue));
                Bind3d result = new Bind3d {
                    scene_id = UInt64.Parse(wrap.scene_id)
                };
                return result;
            }
            return null;
        }

        /// <summary>
        /// Returns null, not an empty list, for null or non-array input; an empty array gives an
        /// empty list. Elements are parsed in order, each into its own marker. A throw from an
        /// unguarded section of any element ends the whole call, and no partial list is returned.
        /// </summary>
        public static List<SMarker> ListFromJson(JsonData json)
        {
            JsonData jsonData = json;
            if (jsonData == null || !jsonData.IsArray)
                return (List<SMarker>)null;
            int count = jsonData.Count;
            List<SMarker> list = new List<SMarker>();
            for (int index = 0; index < count; ++index) {
                SMarker markerFromVimap = SMarker.FromJson(jsonData[index]);
                list.Add(markerFromVimap);
            }
            return list;
        }

        /// <summary>
        /// Returns null when tags is missing, null or not an array. Non-string entries are dropped,
        /// so ["a", 3, "b"] yields ["a", "b"]. The list's capacity is sized to the full count,
        /// non-strings included.
        /// </summary>
        public static List<string> TagsFromJson(JsonData json)
        {
            JsonData jsonData;
            if (!json.TryGetValue("tags", out jsonData) || jsonData == null || !jsonData.IsArray)
                return (List<string>)null;
            int count = jsonData.Count;
            List<string> stringList = new List<string>(count);
            for (int index = 0; index < count; ++index) {
                if (jsonData[index].IsString) {
                    string str = jsonData[index].ToString();
                    stringList.Add(str);
                }
            }
            return stringList;
        }
    }
}
