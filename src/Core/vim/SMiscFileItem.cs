/*
 * Holds one miscellaneous project item, such as a screenshot, track, sheet or viewpoint, with its
 * links, ids, creation time and duration. The from method merges another copy of the item into
 * this one, returns a flag for each field that changed and sets the changed field. IsCloudItem
 * decides by type whether the item refers to downloadable data, asking the project about tracks
 * and sheets. Serialization uses the same one-byte keyed field scheme as ItemLocation.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class SMiscFileItem
	{
		/// <summary>
		/// The from method sets this to true whenever it records a change, and it never sets it
		/// back to false.
		/// </summary>
		public bool changed;

		public enum TypeEnum
		{
			Screenshot = 0,
			Track = 1,
			Unknown = 2,
			Sheet = 3,
			Viewpoint = 4,
			/// <summary>
			/// These aliases have the same values as Track, Sheet and Viewpoint, so values under
			/// either name compare equal.
			/// </summary>
			kSoundNarrationPair = Track, kSheet = Sheet, kViewPoint = Viewpoint // 029's names
		}

		/// <summary>
		/// Each value is a separate bit, so from can OR several changes into one result; for
		/// example, Title plus soundLink gives 34.
		/// </summary>
		[Flags]
		public enum ChangedFlags
		{
			None = 0,
			Id = 1,
			Title = 2,
			BelbevikId = 4,
			previewImageLink = 8,
			fullImageLink = 16,
			soundLink=32,
			created = 64,
			viewpoint = 128,
			durationSec = 256,
			firstFrame = 512
		}

		// Managed string: key (Id or Title)
		public string Key
		{
			get
			{
				// Viewpoints are keyed by Id, and every other type is keyed by Title.
				return type == TypeEnum.Viewpoint ? Id : Title;
			}
		}

		/// <summary>
		/// The array has six slots of callback lists, and each slot starts null.
		/// </summary>
		public System.Collections.Generic.List<Action<amazon.lib.Result,string, ralveto.Project.MiscFileItem> > [] requests = new System.Collections.Generic.List< Action<amazon.lib.Result, string, ralveto.Project.MiscFileItem> >[6];

		public bool hasSound = false;
		public vim.SViewPoint viewpoint=null;

		public string Id { get; set; }
		public string Title { get; set; }
		public TypeEnum type { get; set; }
		public string previewImageLink { get; set; }
		public string fullImageLink { get; set; }
		public int belbevik_id { get; set; }
		public DateTime created { get; set; }
		public int durationSec { get; set; }
		public string firstFrame { get; set; }
		public string soundLink { get; set; }

		public ChangedFlags from(/*ref*/ SMiscFileItem sm)
		{
			var changedFlags = ChangedFlags.None;

			// Special workaround for Sketchfab screenshots: they expire after a few hours, and we redownload them via UUID now, so we need to update the link.
			if (type == TypeEnum.Sheet && created >= sm.created)
			{
				// The check uses this item's own type before it is overwritten below. In this
				// branch only fullImageLink is taken, changed is not set, and None is returned
				// even if the link differed.
				if (this.fullImageLink != sm.fullImageLink)
				{
					this.fullImageLink = sm.fullImageLink;
				}
				return changedFlags;
			}

			// A non-null sm.Id replaces only a null or empty Id, so an existing Id is never
			// overwritten.
			if (sm.Id != null && string.IsNullOrEmpty(Id))
			{
				//Ignore empty id, thid id pick up from file
				Id = sm.Id;
				changed = true;
				changedFlags |= ChangedFlags.Id;
			}
			// A null sm.Title keeps the current title. The link and frame strings below, by
			// contrast, are copied even when sm holds null.
			if (sm.Title != null)
			{
				if (Title != sm.Title)
				{
					Title = sm.Title;
					changed = true;
					changedFlags |= ChangedFlags.Title;
				}
			}
			//type should't change at this moment?
			type = sm.type;
			if (belbevik_id != sm.belbevik_id)
			{
				belbevik_id = sm.belbevik_id;
				changed = true;
				changedFlags |= ChangedFlags.BelbevikId;
			}
			if (this.previewImageLink != sm.previewImageLink)
			{
				this.previewImageLink = sm.previewImageLink;
				changed = true;
				changedFlags |= ChangedFlags.previewImageLink;
			}
			if(this.fullImageLink != sm.fullImageLink)
			{
				this.fullImageLink = sm.fullImageLink;
				changed = true;
				changedFlags |= ChangedFlags.fullImageLink;
			}
			if (this.soundLink != sm.soundLink)
			{
				this.soundLink = sm.soundLink;
				changed = true;
				changedFlags |= ChangedFlags.soundLink;
			}
			if (this.created != sm.created)
			{
				this.created = sm.created;

				// At this point type already holds sm.type. A date change is therefore flagged
				// only when the incoming type is not Viewpoint, but the date is copied either way.
				if( type != vim.SMiscFileItem.TypeEnum.Viewpoint )
				{
					changedFlags |= ChangedFlags.created;
					changed = true;
				}
			}
			// When the current viewpoint is null, the first one from sm is stored without a flag,
			// so only replacing an existing viewpoint is reported.
			if (false == ralveto.Project.MiscFileItem.ViewpointsEqual(viewpoint, sm.viewpoint))
			{
				if (viewpoint != null)
				{
					changed = true;
					changedFlags |= ChangedFlags.viewpoint;
				}
				viewpoint = sm.viewpoint;
			}

			if (this.durationSec != sm.durationSec)
			{
				this.durationSec = sm.durationSec;
				changed = true;
				changedFlags |= ChangedFlags.durationSec;
			}
			if (this.firstFrame != sm.firstFrame)
			{
				this.firstFrame = sm.firstFrame;
				changed = true;
				changedFlags |= ChangedFlags.firstFrame;
			}
			return changedFlags;
		}

		/// <summary>
		/// Checks if the MiscFile references a downloadable file.
		/// </summary>
		public bool IsCloudItem(ralveto.Project project)
		{
			// Screenshots and viewpoints count as cloud items only when they have a belbevik_id;
			// SetDefaults uses -1 to mean none, so 0 counts as a cloud id.
			if (type == TypeEnum.Screenshot || type == TypeEnum.Viewpoint)
			{
				return belbevik_id >= 0;
			}
			else if (type == TypeEnum.Track || type == TypeEnum.Sheet)
			{
				// A cloud preview link is enough on its own. Otherwise the project's misc file
				// list decides by Id for the mapped file type, and Unknown falls through to false.
				ralveto.Project.FileType fileType = ralveto.Project.getFileType(type);

				if (ralveto.Project.MiscFileItem.IsCloudPreviewLink(previewImageLink, project, fileType))
				{
					return true;
				}

				return project.ContainsInMiscFiles(fileType, Id);
			}

			return false;
		}

		/// <summary>
		/// Checks if the preview url is valid.
		/// </summary>
		public static bool IsValidPreviewUrl(string previewImageLink)
		{
			// Only absolute URIs pass, so a relative path such as "img/a.png", or an empty or null
			// string, returns false.
			return
				string.IsNullOrEmpty(previewImageLink) == false &&
				Uri.TryCreate(previewImageLink, UriKind.Absolute, out _);
		}

		public string getName(vim.MiscFilesAPI.ItemSubtype subtype)
		{
			// Joins the subtype's enum name and Id with no separator; a null Id gives just the
			// name.
			return subtype.ToString() + this.Id;
		}

		public override string ToString()
		{
			// Gives text such as "Track [Intro]"; a null Title leaves the brackets empty.
			return string.Format("{0} [{1}]", type, Title);
		}

		public static SMiscFileItem Deserialize(Stream stream)
		{
			SMiscFileItem instance = new SMiscFileItem();
			Deserialize(stream, instance);
			return instance;
		}

		public static SMiscFileItem DeserializeLengthDelimited(Stream stream)
		{
			SMiscFileItem instance = new SMiscFileItem();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SMiscFileItem DeserializeLength(Stream stream, int length)
		{
			SMiscFileItem instance = new SMiscFileItem();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SMiscFileItem Deserialize(byte[] buffer)
		{
			SMiscFileItem instance = new SMiscFileItem();
			using (MemoryStream ms = new MemoryStream(buffer))
			{
				Deserialize(ms, instance);
			}
			return instance;
		}

		public static SMiscFileItem Deserialize(byte[] buffer, SMiscFileItem instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
			{
				Deserialize(ms, instance);
			}
			return instance;
		}

		public static SMiscFileItem Deserialize(Stream stream, SMiscFileItem instance)
		{
			// SetDefaults resets only type and belbevik_id. On a reused instance, any other field
			// absent from the input keeps its earlier value.
			SetDefaults(instance);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				ReadField(stream, keyByte, instance);
			}
			return instance;
		}

		public static SMiscFileItem DeserializeLengthDelimited(Stream stream, SMiscFileItem instance)
		{
			SetDefaults(instance);
			// The varint prefix is a byte count. It becomes an absolute end by adding the position
			// reached after reading it.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			ReadUntil(stream, limit, instance);
			return instance;
		}

		public static SMiscFileItem DeserializeLength(Stream stream, int length, SMiscFileItem instance)
		{
			SetDefaults(instance);
			long limit = stream.Position + length;
			ReadUntil(stream, limit, instance);
			return instance;
		}

		static void SetDefaults(SMiscFileItem instance)
		{
			// Fields missing from the stream keep these values, so belbevik_id is -1 when field 6
			// is absent.
			instance.type = TypeEnum.Screenshot;
			instance.belbevik_id = -1;
		}

		static void ReadUntil(Stream stream, long limit, SMiscFileItem instance)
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
				ReadField(stream, keyByte, instance);
			}
		}

		static void ReadField(Stream stream, int keyByte, SMiscFileItem instance)
		{
			// Each key is the field number times 8 plus the wire type. 10, 18, 34, 42, 74 and 82
			// are length-delimited fields 1, 2, 4, 5, 9 and 10; 24, 48, 56 and 64 are varint
			// fields 3, 6, 7 and 8.
			switch (keyByte)
			{
				case 10:
					instance.Id = ProtocolParser.ReadString(stream);
					break;
				case 18:
					instance.Title = ProtocolParser.ReadString(stream);
					break;
				case 24:
					// Any integer is accepted and cast, so a value outside 0 to 4 yields an
					// unnamed TypeEnum.
					instance.type = (TypeEnum)(int)ProtocolParser.ReadUInt64(stream);
					break;
				case 34:
					instance.previewImageLink = ProtocolParser.ReadString(stream);
					break;
				case 42:
					instance.fullImageLink = ProtocolParser.ReadString(stream);
					break;
				case 48:
					// A -1 written by Serialize arrives as the ten-byte varint of 2^64-1, and the
					// (int) cast restores it to -1.
					instance.belbevik_id = (int)ProtocolParser.ReadUInt64(stream);
					break;
				case 56:
					// The stored value is a tick count. DateTimeKind is not kept, so the result is
					// Unspecified.
					instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
					break;
				case 64:
					instance.durationSec = (int)ProtocolParser.ReadUInt64(stream);
					break;
				case 74:
					instance.firstFrame = ProtocolParser.ReadString(stream);
					break;
				case 82:
					instance.soundLink = ProtocolParser.ReadString(stream);
					break;
				default:
					// Unknown keys are decoded in full and their payload is skipped; field number
					// 0 never appears in valid data.
					SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					break;
			}
		}

		public static void Serialize(Stream stream, SMiscFileItem instance)
		{
			if (instance.Id != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Id));
			}
			if (instance.Title != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Title));
			}
			// type, belbevik_id, created and durationSec are always written, while strings are
			// written only when not null.
			stream.WriteByte(24);
			// Type, belbevik_id, created and durationSec are written even at their default values.
			ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.type);
			if (instance.previewImageLink != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.previewImageLink));
			}
			if (instance.fullImageLink != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.fullImageLink));
			}
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.belbevik_id);
			stream.WriteByte(56);
			// Only the tick count is written, so whether created was marked UTC or local is lost.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
			stream.WriteByte(64);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.durationSec);
			if (instance.firstFrame != null)
			{
				stream.WriteByte(74);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.firstFrame));
			}
			if (instance.soundLink != null)
			{
				stream.WriteByte(82);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.soundLink));
			}
		}

		public static byte[] SerializeToBytes(SMiscFileItem instance)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
