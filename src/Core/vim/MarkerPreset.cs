/*
 * Holds a marker preset: its identity as Guid values and as strings, its created and updated
 * times, a node role, and optional marker fields whose presence is tracked by a bitmask. It
 * converts the preset to and from JSON and a protobuf-style binary stream. The capitalized
 * properties read through the bitmask and return a default when a bit is clear. Their setters set
 * the bit and refresh the updated time only on a real change. update_guid copies Guids into
 * strings before any write, and update_GUID rebuilds Guids from strings after any read.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using amazon.lib;

namespace vim
{
    /// <summary>
    /// Lowercase members are the raw stored values, which the serializers, set() and IsEquals read
    /// and write directly without touching the bitmask or the updated time.
    /// </summary>
    public class MarkerPreset
	{
        #region validation of GUID & ParentGUID fields/properties
        /// <summary>
        /// String form of GUID that the serializers read and write; it is null whenever GUID is
        /// Guid.Empty after update_guid.
        /// </summary>
        public string guid
        {
            get;
            set;
        }
        public Guid GUID { get; internal set; }
        System.Guid parentGUID;
        /// <summary>
        /// A changed parent id refreshes updated and rewrites both string ids; assigning the same
        /// value does neither.
        /// </summary>
        public Guid ParentGUID { get { return parentGUID; } set { if (parentGUID != value) { parentGUID = value; updateTime(); update_guid(); } } }

        /// <summary>
        /// update_guid runs here so the string id matches the new Guid before the next
        /// serialization.
        /// </summary>
        public void AssignNewGuid()
        {
            GUID = System.Guid.NewGuid();
            update_guid();
        }
        #endregion

        #region Data

        public System.DateTime created { get; set; }
        public System.DateTime Created { get { return created; } }

        public DateTime updated { get; set; }
        public DateTime Updated { get { return updated; } }

        public string parent_guid { get; set; }

        /// <summary>
        /// Raw role value; FromJson and readField cast any integer into it, so it can hold values
        /// outside the named members.
        /// </summary>
        public NodeRole node_role { get; set; }
        public enum NodeRole
        {
            Unknown = 0,
            Node = 1,
            Folder = 2,
            /// <summary>
            /// Aliases share values with Node and Folder, so comparisons treat NODE_PRESET and Node
            /// as the same role.
            /// </summary>
            NODE_PRESET = Node, NODE_TEMPLATE = Folder,
        }
        public NodeRole Role
        {
            get
            {
                return node_role;
            }
        }

        /// <summary>
        /// Bitmask of which optional fields are present; a clear bit makes the matching capitalized
        /// getter return its default, whatever the backing value holds.
        /// </summary>
        public SMarker.Field fields { get; set; }
        public Marker.Field Fields { get { return (Marker.Field)fields; } }

        /// <summary>
        /// Compares through int casts, so it relies on Marker.Field and SMarker.Field using the
        /// same bit values.
        /// </summary>
        public bool IsExist(Marker.Field fieldBit) { return ((int)fields & (int)fieldBit) != 0; }
        public bool isExist(SMarker.Field fieldBit) { return (fields & fieldBit) != 0; }

        /// <summary>
        /// Clears each requested bit that is currently set and resets that field's backing value to
        /// its default, so IsEquals (which compares backing values) treats removed fields as equal.
        /// For example, asking for Title and Tags when only Title is set clears Title, nulls title
        /// and refreshes updated once, while tags stays untouched.
        /// </summary>
        public void Remove(Marker.Field fieldBits)
        {
            var bits = (SMarker.Field)fieldBits;
            // Returns true only when the bit is both requested and present, so absent fields keep
            // their values and do not touch the timestamp.
            Func<SMarker.Field, bool> rmve = (SMarker.Field bit) =>
            {
                if (((bits & bit) != 0) && ((fields & bit) != 0))
                {
                    fields &= ~bit;
                    updateTime();
                    return true;
                }
                return false;
            };


            if (rmve(SMarker.Field.Title)) title = null;
            if (rmve(SMarker.Field.Status)) status = SMarker.StatusEnum.Open;
            if (rmve(SMarker.Field.Assigned)) assigned = null;
            if (rmve(SMarker.Field.WatcherS)) watchers = null;
            if (rmve(SMarker.Field.Visibility)) visibility = SMarker.VisibilityEnum.All;
            if (rmve(SMarker.Field.Tags)) tags = null;
            if (rmve(SMarker.Field.Deadline)) deadline = DateTime.MinValue;
            if (rmve(SMarker.Field.Priority)) priority = SMarker.PriorityEnum.None;
            if (rmve(SMarker.Field.StampColor)) stamp_color = 0;
            if (rmve(SMarker.Field.StampAbbr)) stamp_abbr = null;
            if (rmve(SMarker.Field.StampScale)) stamp_scale = 0;
        }


        public string title { get; set; }
        /// <summary>
        /// Writing the same string to a present Title is a no-op; writing any value, even null, to
        /// an absent Title sets the bit and refreshes updated.
        /// </summary>
        public string Title { get { if (isExist(SMarker.Field.Title)) return title; else return null; } set { if (!isExist(SMarker.Field.Title) || !string.Equals(title, value)) { fields |= SMarker.Field.Title; title = value; updateTime(); } } }

        public SMarker.StatusEnum status { get; set; }
        /// <summary>
        /// Enum values move between Marker and SMarker by int cast, so the two enums must share
        /// numbering.
        /// </summary>
        public Marker.StatusEnum Status { get { if (isExist(SMarker.Field.Status)) return (Marker.StatusEnum)status; else return Marker.StatusEnum.Open; } set { if (!isExist(SMarker.Field.Status) || ((int)status != (int)value)) { fields |= SMarker.Field.Status; status = (SMarker.StatusEnum)value; updateTime(); } } }

        public string assigned { get; set; }
        public string Assigned { get { if (isExist(SMarker.Field.Assigned)) return assigned; else return null; } set { if (!isExist(SMarker.Field.Assigned) || !string.Equals(assigned, value)) { fields |= SMarker.Field.Assigned; assigned = value; updateTime(); } } }

        public List<string> watchers { get; set; }
        /// <summary>
        /// The setter stores a copy of the list, so later changes to the caller's list do not reach
        /// the preset; a null value makes the List constructor throw.
        /// </summary>
        public List<string> Watchers { get { if (isExist(SMarker.Field.WatcherS)) return watchers; else return null; } set { if (!isExist(SMarker.Field.WatcherS) || !Marker.IsEquals(watchers, value)) { fields |= SMarker.Field.WatcherS; watchers = new List<string>(value); updateTime(); } } }

        public SMarker.VisibilityEnum visibility { get; set; }
        public Marker.VisibilityEnum Visibility { get { if (isExist(SMarker.Field.Visibility)) return (Marker.VisibilityEnum)visibility; else return Marker.VisibilityEnum.All; } set { if (!isExist(SMarker.Field.Visibility) || ((int)visibility != (int)value)) { fields |= SMarker.Field.Visibility; visibility = (SMarker.VisibilityEnum)value; updateTime(); } } }

        public List<string> tags { get; set; }
        public List<string> Tags { get { if (isExist(SMarker.Field.Tags)) return tags; else return null; } set { if (!isExist(SMarker.Field.Tags) || !Marker.IsEquals(tags, value)) { fields |= SMarker.Field.Tags; tags = new List<string>(value); updateTime(); } } }

        public DateTime deadline { get; set; }
        /// <summary>
        /// DateTime.MinValue doubles as the "no deadline" value for the getter and after Remove.
        /// </summary>
        public DateTime Deadline { get { if (isExist(SMarker.Field.Deadline)) return deadline; else return DateTime.MinValue; } set { if (!isExist(SMarker.Field.Deadline) || (deadline != value)) { fields |= SMarker.Field.Deadline; deadline = value; updateTime(); } } }

        public SMarker.PriorityEnum priority { get; set; }
        public Marker.PriorityEnum Priority { get { if (isExist(SMarker.Field.Priority)) return (Marker.PriorityEnum)priority; else return Marker.PriorityEnum.None; } set { if (!isExist(SMarker.Field.Priority) || ((int)priority != (int)value)) { fields |= SMarker.Field.Priority; priority = (SMarker.PriorityEnum)value; updateTime(); } } }

        public int stamp_color { get; set; }
        public int StampColor { get { if (isExist(SMarker.Field.StampColor)) return stamp_color; else return 0; } set { if (!isExist(SMarker.Field.StampColor) || (stamp_color != value)) { fields |= SMarker.Field.StampColor; stamp_color = value; updateTime(); } } }

        public string stamp_abbr { get; set; }
        public string StampAbbr { get { if (isExist(SMarker.Field.StampAbbr)) return stamp_abbr; else return null; } set { if (!isExist(SMarker.Field.StampAbbr) || !string.Equals(stamp_abbr, value)) { fields |= SMarker.Field.StampAbbr; stamp_abbr = value; updateTime(); } } }

        public float stamp_scale { get; set; }
        public float StampScale { get { if (isExist(SMarker.Field.StampScale)) return stamp_scale; else return 0; } set { if (!isExist(SMarker.Field.StampScale) || (stamp_scale != value)) { fields |= SMarker.Field.StampScale; stamp_scale = value; updateTime(); } } }

		#endregion
		
		#region Internal
		
		/// <summary>
		/// Every change timestamp is UTC shifted by ralveto.Utils.LocalClockOffset seconds.
		/// </summary>
		void updateTime()
        {
            updated = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }
        #endregion GUARD

        #region Validation

        /// <summary>
        /// Guid.Empty becomes null, so writeString omits the id from the binary output.
        /// </summary>
        public void update_guid()
        {
            if (GUID != System.Guid.Empty)
                guid = GUID.ToString();
            else
                guid = null;

            if (ParentGUID != System.Guid.Empty)
                parent_guid = ParentGUID.ToString();
            else
                parent_guid = null;
        }
        /// <summary>
        /// Malformed or empty strings give Guid.Empty instead of throwing. parentGUID is set
        /// through its field so that parsing does not refresh updated or rewrite the strings.
        /// </summary>
        public void update_GUID()
        {
            if (string.IsNullOrEmpty(guid))
            {
                GUID = System.Guid.Empty;
            }
            else
            {
                try { GUID = new System.Guid(guid); }
                catch
                {
                    GUID = Guid.Empty;
                }
            }

            if (string.IsNullOrEmpty(parent_guid))
            {
                parentGUID = System.Guid.Empty;
            }
            else
            {
                try { parentGUID = new System.Guid(parent_guid); }
                catch
                {
                    parentGUID = Guid.Empty;
                }
            }
        }
        #endregion Validation

        /// <summary>
        /// Field-by-field comparison that includes both timestamps, so a copy made with set()
        /// matches but one from CreateNewBasedOn does not. Lists are compared by Marker.IsEquals,
        /// and neither argument may be null.
        /// </summary>
        public static bool IsEquals(MarkerPreset p0, MarkerPreset p1)
        {
            if (p0.GUID != p1.GUID)
                return false;
            if (p0.ParentGUID != p1.ParentGUID)
                return false;
            if (p0.Created != p1.Created)
                return false;
            if (p0.Updated != p1.Updated)
                return false;
            if (p0.Role != p1.Role)
                return false;
            if (p0.fields != p1.fields)
                return false;

            if (!string.Equals(p0.title, p1.title))
                return false;
            if (p0.status != p1.status)
                return false;
            if (!string.Equals(p0.assigned, p1.assigned))
                return false;
            if (!Marker.IsEquals(p0.watchers, p1.watchers))
                return false;
            if (p0.visibility != p1.visibility)
                return false;
            if (!Marker.IsEquals(p0.tags, p1.tags))
                return false;
            if (p0.deadline != p1.deadline)
                return false;
            if (p0.priority != p1.priority)
                return false;
            if (p0.stamp_color != p1.stamp_color)
                return false;
            if (!string.Equals(p0.stamp_abbr, p1.stamp_abbr))
                return false;
            if (p0.stamp_scale != p1.stamp_scale)
                return false;

            return true;
        }
        /// <summary>
        /// Deep-copies another preset, taking the string ids and rebuilding the Guids from them.
        /// The source's strings must therefore be current, for example after its BeforeSerialize.
        /// </summary>
        internal void set(MarkerPreset other)
        {
            guid = other.guid;
            parent_guid = other.parent_guid;
            update_GUID();
            created = other.created;
			// updated is copied raw, so the copy keeps the source's timestamp rather than getting
			// a new one.
			updated = other.updated;
            node_role = other.node_role;
            fields = other.fields;

            title = other.title;
            status = other.status;
            assigned = other.assigned;
            // Lists are copied so the two presets never share a mutable list.
            if(other.watchers != null)
                watchers = new List<string>(other.watchers);
            else
                watchers = null;
            visibility = other.visibility;
            if (other.tags != null)
                tags = new List<string>(other.tags);
            else
                tags = null;
            deadline = other.deadline;
            priority = other.priority;
            stamp_color = other.stamp_color;
            stamp_abbr = other.stamp_abbr;
            stamp_scale = other.stamp_scale;
        }

        internal MarkerPreset(MarkerPreset other)
        {
            set(other);
        }

        /// <summary>
        /// Clones a preset under a fresh GUID. It first stamps updated, then sets created to that
        /// same instant, so the clone reads as newly created.
        /// </summary>
        public static MarkerPreset CreateNewBasedOn(MarkerPreset other)
        {
            var preset = new MarkerPreset(other);
            preset.AssignNewGuid();
            preset.updateTime();
			preset.created = preset.updated;

			return preset;
        }

        /// <summary>
        /// The Title setter always fires here because the Title bit is not yet set, so it stamps
        /// updated. created is then copied from updated, so both times are equal, and this order
        /// must be kept.
        /// </summary>
        public MarkerPreset(NodeRole role, string title)
        {
            GUID = System.Guid.NewGuid();
            update_guid();
            node_role = role;
            Title = title;
			created = updated;
        }

		/// <summary>
		/// Leaves every member at its default; FromJson and the Deserialize overloads fill it
		/// afterwards.
		/// </summary>
		internal MarkerPreset()
		{
		}

		#region JSON
		/// <summary>
		/// With onlyGUID only the uuid property is written. The optional fields are built in a
		/// separate writer and stored as one JSON string under "fields", which FromJson parses back
		/// with JsonMapper.ToObject.
		/// </summary>
		public void ToJson(LitJson.JsonWriter w, bool onlyGUID = false)
		{
            BeforeSerialize();

            w.WriteObjectStart();

			w.WritePropertyName("uuid");
			w.Write(guid);

			if (!onlyGUID)
			{
				// parentUuid is omitted for an empty parent, and FromJson then leaves parent_guid
				// null.
				if (parentGUID != Guid.Empty)
				{
					w.WritePropertyName("parentUuid");
					w.Write(parent_guid);
				}
					
				w.WritePropertyName("created");
				SMarker.toJson(created, w);

				w.WritePropertyName("updated");
				SMarker.toJson(updated, w);

	            w.WritePropertyName("nodeRole");
		        w.Write((int)node_role);

			    // Only fields whose bit is set are written, so the presence bitmask is rebuilt on
			    // read from which keys appear.
			    if (isExist(SMarker.Field.Title))
				{
					w.WritePropertyName("title");
	                w.Write(title);
				}

				w.WritePropertyName("fields");
				var w_ = new LitJson.JsonWriter();

				w_.WriteObjectStart();

				if (isExist(SMarker.Field.Status))
				{
					w_.WritePropertyName("status");
		            SMarker.toJson(status, w_);
				}
				if (isExist(SMarker.Field.Assigned))
				{
					w_.WritePropertyName("assigned");
		            w_.Write(assigned);
				}
				if (isExist(SMarker.Field.WatcherS))
				{
					w_.WritePropertyName("watchers");
					LitJson.JsonMapper.ToJson(watchers, w_);
				}
				if (isExist(SMarker.Field.Visibility))
				{
					w_.WritePropertyName("visibility");
		            SMarker.toJson(visibility, w_);
				}
				if (isExist(SMarker.Field.Tags))
				{
					w_.WritePropertyName("tags");
					LitJson.JsonMapper.ToJson(tags, w_);
				}
				if (isExist(SMarker.Field.Deadline))
				{
					w_.WritePropertyName("deadline");
		            SMarker.toJson(deadline, w_);
				}
				if (isExist(SMarker.Field.Priority))
				{
					w_.WritePropertyName("priority");
		            SMarker.toJson(priority, w_);
				}
				if (isExist(SMarker.Field.StampColor))
				{
					w_.WritePropertyName("stampColor");
		            w_.Write(stamp_color);
				}
				if (isExist(SMarker.Field.StampAbbr))
				{
					w_.WritePropertyName("stampAbbr");
		            w_.Write(stamp_abbr);
				}
				if (isExist(SMarker.Field.StampScale))
				{
					w_.WritePropertyName("stampScale");
		            w_.Write(stamp_scale);
				}

				w_.WriteObjectEnd();
				w.Write(w_.ToString());
			}

			w.WriteObjectEnd();
		}

        /// <summary>
        /// Null entries are skipped, so the array may be shorter than the list.
        /// </summary>
        public static void ListToJson(List<MarkerPreset> list, LitJson.JsonWriter w, bool onlyGUID = false)
        {
            w.WriteArrayStart();
            foreach (var preset in list)
                if (preset != null)
                    preset.ToJson(w, onlyGUID);
            w.WriteArrayEnd();
        }

        public static string ListToJson(List<MarkerPreset> list, bool onlyGUID = false)
        {
            var w = new LitJson.JsonWriter();
            ListToJson(list, w, onlyGUID);
            return w.ToString();
        }

        /// <summary>
        /// Each key found sets its backing value and its bit in fields; absent keys leave the bit
        /// clear. Bad dates are ignored and leave the default value in place.
        /// </summary>
        public static MarkerPreset FromJson(LitJson.JsonData json)
        {
            var preset = new MarkerPreset();
			string str;

			if (json.TryGetValue("uuid", out str))
				preset.guid = str;
			if (json.TryGetValue("parentUuid", out str))
				preset.parent_guid = str;
			// Rebuilds the Guids now, after both string ids are known.
			preset.update_GUID();

			if (json.TryGetValue("created", out str))
			{
				try
				{
					preset.created = DateTime.Parse(str, System.Globalization.DateTimeFormatInfo.InvariantInfo);
					// The SMarker.dateZero value is normalized to DateTime.MinValue, the same "no
					// date" value the getters use.
					if (preset.created == SMarker.dateZero)
						preset.created = DateTime.MinValue;
				}
				catch {}
			}

			if (json.TryGetValue("updated", out str))
			{
				try
				{
					preset.updated = DateTime.Parse(str, System.Globalization.DateTimeFormatInfo.InvariantInfo);
					if (preset.updated == SMarker.dateZero)
						preset.updated = DateTime.MinValue;
				}
				catch {}
			}

			int i;
			if (json.TryGetValue("nodeRole", out i))
				preset.node_role = (NodeRole)i;

            if (json.TryGetValue("title", out str)) { preset.title = str; preset.fields |= SMarker.Field.Title; }

			// "fields" must be a string that holds a JSON object, matching what ToJson writes; any
			// other shape leaves every optional field absent.
			if (json.TryGetValue("fields", out str))
			{
				var fieldJson = LitJson.JsonMapper.ToObject(str);
				if (fieldJson.IsObject)
				{
					if (fieldJson.TryGetValue("status", out str)) { preset.status = (SMarker.toStatusEnum(str)); preset.fields |= SMarker.Field.Status; }
					if (fieldJson.TryGetValue("assigned", out str)) { preset.assigned = str; preset.fields |= SMarker.Field.Assigned; }
					LitJson.JsonData j;
					if (fieldJson.TryGetValue("watchers", out j)) { preset.watchers = (List<string>)JsonMapper.TryToObject<List<string>>(LitJson.JsonMapper.ToJson(j)); preset.fields |= SMarker.Field.WatcherS; }
					// Only an integer 0 maps to Watchers; any other integer gives All.
					if (fieldJson.TryGetValue("visibility", out i)) { if (0 == i) preset.visibility = SMarker.VisibilityEnum.Watchers; else preset.visibility = SMarker.VisibilityEnum.All; ; preset.fields |= SMarker.Field.Visibility; }
					if (fieldJson.TryGetValue("tags", out j)) { preset.tags = (List<string>)JsonMapper.TryToObject<List<string>>(LitJson.JsonMapper.ToJson(j)); preset.fields |= SMarker.Field.Tags; }

					if (fieldJson.TryGetValue("deadline", out str))
					{
						try
						{
							preset.deadline = DateTime.Parse(str, System.Globalization.DateTimeFormatInfo.InvariantInfo);
							if (preset.deadline == SMarker.dateZero)
								preset.deadline = DateTime.MinValue;
							// The Deadline bit is set only after a successful parse, so an
							// unparsable date leaves the field absent.
							preset.fields |= SMarker.Field.Deadline;
						}
						catch {}
					}
					if (fieldJson.TryGetValue("priority", out str)) { preset.priority = SMarker.toPriorityEnum(str); preset.fields |= SMarker.Field.Priority; }
					if (fieldJson.TryGetValue("stampColor", out i)) { preset.stamp_color = i; preset.fields |= SMarker.Field.StampColor; }
					if (fieldJson.TryGetValue("stampAbbr", out str)) { preset.stamp_abbr = str; preset.fields |= SMarker.Field.StampAbbr; }
					float f;
					if (fieldJson.TryGetValue("stampScale", out f)) { preset.stamp_scale = f; preset.fields |= SMarker.Field.StampScale; }
				}
			}

            return preset;
        }
            
        /// <summary>
        /// Accepts either bare preset objects or wrappers holding "data" and "result". A wrapper
        /// with result 0 is parsed, a nonzero result sets exist_errors, and a wrapper without
        /// "result" is dropped silently. A non-array input or any parse exception gives null.
        /// </summary>
        public static List<MarkerPreset> ListFromJson(LitJson.JsonData json, out bool exist_errors)
        {
            exist_errors = false;
            if (!json.IsArray)
                return null;

            try
            {
                var count = json.Count;
                var list = new List<MarkerPreset>(count);
                for (int i = 0; i < count; ++i)
                {
                    var item = json[i];
                    LitJson.JsonData data;
                    if (item.IsObject && item.TryGetValue("data", out data))
                    {
                        int eCode;
                        if (item.TryGetValue("result", out eCode))
                        {
                            if (eCode == 0)
                            {
                                list.Add(FromJson(data));
                            }
                            else
                                exist_errors = true;
                        }
                    }
                    else
                        list.Add(FromJson(item));
                }
                return list;
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the caller sees null rather than a
                // partial list.
                Log.Write("Error parsing MarkerPresets : {0}", e.Message);
            }
            return null;
        }
        #endregion JSON

        #region Protobuf

        public static MarkerPreset Deserialize(Stream stream)
        {
            var preset = new MarkerPreset();
            Deserialize(stream, preset);
            return preset;
        }

        public static MarkerPreset DeserializeLengthDelimited(Stream stream)
        {
            var preset = new MarkerPreset();
            DeserializeLengthDelimited(stream, preset);
            return preset;
        }

        public static MarkerPreset DeserializeLength(Stream stream, int length)
        {
            var preset = new MarkerPreset();
            DeserializeLength(stream, length, preset);
            return preset;
        }

        public static MarkerPreset Deserialize(byte[] buffer)
        {
            var preset = new MarkerPreset();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, preset);
            return preset;
        }

        public static MarkerPreset Deserialize(byte[] buffer, MarkerPreset instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads keys until the stream ends, so the whole remaining stream must belong to one
        /// preset.
        /// </summary>
        public static MarkerPreset Deserialize(Stream stream, MarkerPreset instance)
        {
            var reader = new BinaryReader(stream);
            // Resets enums and the bitmask but keeps existing list entries, so reading into a
            // reused instance appends repeated fields to what it already holds.
            prepareRead(instance);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                readField(stream, reader, keyByte, instance);
            }
            instance.AfterDeserialize();
            return instance;
        }

        /// <summary>
        /// The length prefix is read first, and the limit counts from the position after it. For
        /// example, a one-byte prefix of 20 read at position 0 gives a limit of 21.
        /// </summary>
        public static MarkerPreset DeserializeLengthDelimited(Stream stream, MarkerPreset instance)
        {
            var reader = new BinaryReader(stream);
            prepareRead(instance);
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            readUntil(stream, reader, limit, instance);
            instance.AfterDeserialize();
            return instance;
        }

        public static MarkerPreset DeserializeLength(Stream stream, int length, MarkerPreset instance)
        {
            var reader = new BinaryReader(stream);
            prepareRead(instance);
            long limit = stream.Position + length;
            readUntil(stream, reader, limit, instance);
            instance.AfterDeserialize();
            return instance;
        }

        static void prepareRead(MarkerPreset instance)
        {
            instance.node_role = NodeRole.Unknown;
            instance.fields = SMarker.Field.None;
            instance.status = SMarker.StatusEnum.Open;
            if (instance.watchers == null)
                instance.watchers = new List<string>();
            instance.visibility = SMarker.VisibilityEnum.All;
            if (instance.tags == null)
                instance.tags = new List<string>();
            instance.priority = SMarker.PriorityEnum.None;
        }

        /// <summary>
        /// Stops exactly at the limit. Passing it throws InvalidOperationException, and hitting end
        /// of stream first throws EndOfStreamException.
        /// </summary>
        static void readUntil(Stream stream, BinaryReader reader, long limit, MarkerPreset instance)
        {
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                readField(stream, reader, keyByte, instance);
            }
        }

        /// <summary>
        /// Single-byte keys are matched directly. Anything else goes to ReadKey, which handles the
        /// multi-byte keys used by stamp_abbr (field 16) and stamp_scale (field 17). Unknown fields
        /// are skipped and field 0 is rejected.
        /// </summary>
        static void readField(Stream stream, BinaryReader reader, int keyByte, MarkerPreset instance)
        {
            switch (keyByte)
            {
                case 10: instance.guid = ProtocolParser.ReadString(stream); break;
                // Times are stored as raw ticks, so a deserialized DateTime has Kind Unspecified.
                case 16: instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream)); break;
                case 24: instance.updated = new DateTime((long)ProtocolParser.ReadUInt64(stream)); break;
                case 34: instance.parent_guid = ProtocolParser.ReadString(stream); break;
                case 40: instance.node_role = (NodeRole)(int)ProtocolParser.ReadUInt64(stream); break;
                case 48: instance.fields = (SMarker.Field)(int)ProtocolParser.ReadUInt64(stream); break;
                case 58: instance.title = ProtocolParser.ReadString(stream); break;
                case 64: instance.status = (SMarker.StatusEnum)(int)ProtocolParser.ReadUInt64(stream); break;
                case 74: instance.assigned = ProtocolParser.ReadString(stream); break;
                case 82: instance.watchers.Add(ProtocolParser.ReadString(stream)); break;
                case 88: instance.visibility = (SMarker.VisibilityEnum)(int)ProtocolParser.ReadUInt64(stream); break;
                case 98: instance.tags.Add(ProtocolParser.ReadString(stream)); break;
                case 104: instance.deadline = new DateTime((long)ProtocolParser.ReadUInt64(stream)); break;
                case 112: instance.priority = (SMarker.PriorityEnum)(int)ProtocolParser.ReadUInt64(stream); break;
                case 120: instance.stamp_color = (int)ProtocolParser.ReadUInt64(stream); break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    switch (key.Field)
                    {
                        case 0:
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        case 16:
                            // A field 16 or 17 key with an unexpected wire type is neither read
                            // nor skipped.
                            if (key.WireType == Wire.LengthDelimited)
                                instance.stamp_abbr = ProtocolParser.ReadString(stream);
                            break;
                        case 17:
                            if (key.WireType == Wire.Fixed32)
                                instance.stamp_scale = reader.ReadSingle();
                            break;
                        default:
                            ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes every field whatever the bitmask holds. Null strings are omitted, lists become
        /// one entry per item, and stamp_scale is always written as a 4-byte float. This differs
        /// from ToJson, which writes only present fields.
        /// </summary>
        public static void Serialize(Stream stream, MarkerPreset instance)
        {
            instance.BeforeSerialize();
            var writer = new BinaryWriter(stream);

            writeString(stream, 10, instance.guid);
            writeVarint(stream, 16, (ulong)instance.created.Ticks);
            writeVarint(stream, 24, (ulong)instance.updated.Ticks);
            writeString(stream, 34, instance.parent_guid);
            writeVarint(stream, 40, (ulong)(int)instance.node_role);
            writeVarint(stream, 48, (ulong)(int)instance.fields);
            writeString(stream, 58, instance.title);
            writeVarint(stream, 64, (ulong)(int)instance.status);
            writeString(stream, 74, instance.assigned);
            if (instance.watchers != null)
                foreach (var watcher in instance.watchers)
                    writeString(stream, 82, watcher);
            writeVarint(stream, 88, (ulong)(int)instance.visibility);
            if (instance.tags != null)
                foreach (var tag in instance.tags)
                    writeString(stream, 98, tag);
            writeVarint(stream, 104, (ulong)instance.deadline.Ticks);
            writeVarint(stream, 112, (ulong)(int)instance.priority);
            writeVarint(stream, 120, (ulong)instance.stamp_color);
            // stamp_abbr and stamp_scale have multi-byte keys, so their keys are written by hand
            // instead of through writeString and writeVarint.
            if (instance.stamp_abbr != null)
            {
                stream.Write(new byte[] { 130, 1 }, 0, 2);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.stamp_abbr));
            }
            stream.Write(new byte[] { 141, 1 }, 0, 2);
            // BinaryWriter writes the float little-endian, which matches reader.ReadSingle in
            // readField.
            writer.Write(instance.stamp_scale);
        }

        /// <summary>
        /// Null values write nothing at all, not even the key.
        /// </summary>
        static void writeString(Stream stream, byte key, string value)
        {
            if (value == null)
                return;
            stream.WriteByte(key);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Writes the key byte followed by the value as a varint.
        /// </summary>
        static void writeVarint(Stream stream, byte key, ulong value)
        {
            stream.WriteByte(key);
            ProtocolParser.WriteUInt64(stream, value);
        }

        public static byte[] SerializeToBytes(MarkerPreset instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion Protobuf

        /// <summary>
        /// Called by ToJson and Serialize so the string ids reflect the current Guids.
        /// </summary>
        public void BeforeSerialize()
        {
            update_guid();
        }

        /// <summary>
        /// Called by every binary Deserialize path so the Guids reflect the strings just read.
        /// </summary>
        public void AfterDeserialize()
        {
            update_GUID();
        }
    }
}
