/*
 * Reads and writes ProjectParams and its nested BelbevikStorage record in the protocol buffer wire
 * format, using SilentOrbit's ProtocolParser for varints, strings and keys. Every Deserialize
 * overload leads into one of three loops that differ only in where they stop: at end of stream,
 * after a varint length prefix, or after a byte count the caller gives. Each loop matches the
 * one-byte keys of fields 1 to 15 directly and decodes the longer keys of fields 16 to 22 in its
 * default branch. Serialize writes fields in ascending number order. It buffers nested User, Tags
 * and BelbevikStorage messages in a scratch MemoryStream so that each one's length can be written
 * before its bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.Linq;

namespace vim
{
	/// <summary>
	/// Property bag for one protobuf message. After any deserializer runs, the four int properties
	/// hold -1 when their field was absent.
	/// </summary>
	public class ProjectParams
	{
		/// <summary>
		/// Serialize always writes this as a varint of the sign-extended value, so -1 takes ten
		/// bytes on the wire and reads back as -1 after the (int) cast.
		/// </summary>
		public int revision { get; set; }
		public string bucket_name { get; set; }
		public User author { get; set; }
		public string last_scene { get; set; }
		public string revit_file_path { get; set; }
		public string title { get; set; }
		public string campos { get; set; }
		public int need_commit { get; set; }
		public int need_bake { get; set; }
		public Tags tags { get; set; }
		public string file_name { get; set; }
		public BelbevikStorage cloud_storage { get; set; }
		public int no_sync_vimed { get; set; }
		/// <summary>
		/// Repeated field 15, where each element is its own key-and-string entry. The deserializers
		/// create the list when it is null and only ever append to it; they never clear it.
		/// </summary>
		public List<string> source_id_list { get; set; }
		public string main_scene_source_id { get; set; }
		public string settings_file { get; set; }
		public string skybox_file { get; set; }
		public string watermark_file { get; set; }
		public string settings_full_path { get; set; }
		public string skybox_full_path { get; set; }
		public string watermark_full_path { get; set; }
		
		/// <summary>
		/// Reads until the stream ends, so the message must be the last thing in the stream.
		/// </summary>
		public static ProjectParams Deserialize(Stream stream)
		{
			var instance = new ProjectParams();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Expects a varint byte count before the message body and stops exactly after it, which
		/// leaves the stream positioned at whatever follows.
		/// </summary>
		public static ProjectParams DeserializeLengthDelimited(Stream stream)
		{
			var instance = new ProjectParams();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Same as the length-delimited form, except the caller supplies the body length instead of
		/// reading a prefix.
		/// </summary>
		public static ProjectParams DeserializeLength(Stream stream, int length)
		{
			var instance = new ProjectParams();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static ProjectParams Deserialize(byte[] buffer)
		{
			var instance = new ProjectParams();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Fills the given instance in place. String and nested properties that the buffer does not
		/// contain keep their earlier values.
		/// </summary>
		public static ProjectParams Deserialize(byte[] buffer, ProjectParams instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static ProjectParams Deserialize(Stream stream, ProjectParams instance)
		{
			// -1 marks the four varint fields as absent, so a message without them leaves -1 here
			// rather than 0. No other property is reset, so a reused instance keeps earlier values
			// for fields that are missing from the input.
			instance.revision = -1;
			instance.need_commit = -1;
			instance.need_bake = -1;
			instance.no_sync_vimed = -1;
			if(instance.source_id_list == null)
				instance.source_id_list = new List<string>();
			while(true)
			{
				// ReadByte returning -1 is the only normal exit of this overload. Because it never
				// reads Position, it also works on streams that cannot report a position.
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				
				// Case labels are whole key bytes, (field << 3) | wire type. For example, 8 is
				// field 1 as a varint, 18 is field 2 length-delimited, 58 is field 7, 72 is field
				// 9 as a varint and 122 is field 15 length-delimited. Only fields 1 to 15 fit in a
				// single key byte.
				switch (keyByte)
				{
					case 8:
						// The varint is read as 64 bits and truncated to int. A written -1 arrives
						// as 2^64-1 and truncates back to -1.
						instance.revision = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.bucket_name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						// Nested messages are length-delimited. An existing User object is filled
						// in place rather than replaced, so its values that this input lacks
						// survive.
						if(instance.author == null)
							instance.author = User.DeserializeLengthDelimited(stream);
						else
							User.DeserializeLengthDelimited(stream, instance.author);
						continue;
					case 34:
						instance.last_scene = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.revit_file_path = ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.title = ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.campos = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.need_commit = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.need_bake = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 90:
						if(instance.tags == null)
							instance.tags = Tags.DeserializeLengthDelimited(stream);
						else
							Tags.DeserializeLengthDelimited(stream, instance.tags);
						continue;
					case 98:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 106:
						if(instance.cloud_storage == null)
							instance.cloud_storage = ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream);
						else
							ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream, instance.cloud_storage);
						continue;
					case 112:
						instance.no_sync_vimed = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 122:
						// Each occurrence of field 15 appends one string, so repeated or duplicate
						// entries all land in the list in stream order.
						instance.source_id_list.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						// Reaching here means the byte is the first byte of a multi-byte key or an
						// unmatched one-byte key. ReadKey finishes the varint and splits it into
						// field number and wire type; for example, the bytes 130,1 give field 16,
						// length-delimited.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						// This switch is on field numbers, not key bytes. Case 18 here means field
						// 18 (skybox_file), whereas the outer case 18 is field 2 (bucket_name).
						switch (key.Field)
						{
							// Field number 0 is not legal in protobuf, so it means the read has
							// lost alignment with the data or the data is corrupt.
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.main_scene_source_id = ProtocolParser.ReadString(stream);
								continue;
							}
							// A known field that arrives with a wire type other than
							// length-delimited breaks out to SkipKey instead of being read.
							break;
							case 17:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.settings_file = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 18:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.skybox_file = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 19:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.watermark_file = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 20:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.settings_full_path = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 21:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.skybox_full_path = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 22:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.watermark_full_path = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
						}
						
						// Unknown fields are skipped using their wire type, so extra fields do not
						// stop the read. Field 6 is among them, because no key byte for it is
						// listed.
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		/// <summary>
		/// Uses the same field handling as the end-of-stream overload, but bounds the read with a
		/// leading varint length. User, Tags and BelbevikStorage are read this same way when
		/// nested.
		/// </summary>
		public static ProjectParams DeserializeLengthDelimited(Stream stream, ProjectParams instance)
		{
			instance.revision = -1;
			instance.need_commit = -1;
			instance.need_bake = -1;
			instance.no_sync_vimed = -1;
			if(instance.source_id_list == null)
				instance.source_id_list = new List<string>();
			// limit becomes an absolute stream position. For example, a prefix of 40 that leaves
			// Position at 101 gives a limit of 141. The stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on limit ends the message. Going past it means the last field
				// crossed the boundary, so the prefix and the body disagree.
				if(stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Running out of data before limit is an error here, unlike in the unbounded
				// overload, where end of stream is the normal stop.
				if(keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.revision = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.bucket_name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.author == null)
							instance.author = User.DeserializeLengthDelimited(stream);
						else
							User.DeserializeLengthDelimited(stream, instance.author);
						continue;
					case 34:
						instance.last_scene = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.revit_file_path = ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.title = ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.campos = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.need_commit = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.need_bake = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 90:
						if(instance.tags == null)
							instance.tags = Tags.DeserializeLengthDelimited(stream);
						else
							Tags.DeserializeLengthDelimited(stream, instance.tags);
						continue;
					case 98:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 106:
						if(instance.cloud_storage == null)
							instance.cloud_storage = ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream);
						else
							ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream, instance.cloud_storage);
						continue;
					case 112:
						instance.no_sync_vimed = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 122:
						instance.source_id_list.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						// Handles fields 16 to 22, which need two-byte keys, in the same way as
						// the unbounded overload.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.main_scene_source_id = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 17:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.settings_file = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 18:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.skybox_file = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 19:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.watermark_file = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 20:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.settings_full_path = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 21:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.skybox_full_path = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 22:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.watermark_full_path = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
						}
						
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		
		
		/// <summary>
		/// Same as the length-delimited overload, except the byte count comes from the caller. A
		/// length of 0 returns at once, with only the -1 defaults and the list set.
		/// </summary>
		public static ProjectParams DeserializeLength(Stream stream, int length, ProjectParams instance)
		{
			instance.revision = -1;
			instance.need_commit = -1;
			instance.need_bake = -1;
			instance.no_sync_vimed = -1;
			if(instance.source_id_list == null)
				instance.source_id_list = new List<string>();
			// The bound is relative to where the stream is now, so the caller must pass the length
			// of the bytes that start at the current Position.
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.revision = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.bucket_name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.author == null)
							instance.author = User.DeserializeLengthDelimited(stream);
						else
							User.DeserializeLengthDelimited(stream, instance.author);
						continue;
					case 34:
						instance.last_scene = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.revit_file_path = ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.title = ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.campos = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.need_commit = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.need_bake = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 90:
						if(instance.tags == null)
							instance.tags = Tags.DeserializeLengthDelimited(stream);
						else
							Tags.DeserializeLengthDelimited(stream, instance.tags);
						continue;
					case 98:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 106:
						if(instance.cloud_storage == null)
							instance.cloud_storage = ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream);
						else
							ProjectParams.BelbevikStorage.DeserializeLengthDelimited(stream, instance.cloud_storage);
						continue;
					case 112:
						instance.no_sync_vimed = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 122:
						instance.source_id_list.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.main_scene_source_id = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 17:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.settings_file = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 18:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.skybox_file = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 19:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.watermark_file = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 20:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.settings_full_path = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 21:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.skybox_full_path = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
							case 22:
							if(key.WireType == Wire.LengthDelimited)
							{
								instance.watermark_full_path = ProtocolParser.ReadString(stream);
								continue;
							}
							break;
						}
						
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		/// <summary>
		/// Writes fields in ascending number order. The four int fields are always written, while
		/// null strings and null nested messages are left out, so those read back as null (or as
		/// the value already on a reused instance).
		/// </summary>
		public static void Serialize(Stream stream, ProjectParams instance)
		{
			stream.WriteByte(8);
			// Casting a negative int to ulong sign-extends it, so -1 is written as the ten-byte
			// varint of 2^64-1.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.revision);
			if(instance.bucket_name != null)
			{
				stream.WriteByte(18);
				// Writes a length-delimited UTF-8 string, which ReadString consumes on the read
				// side.
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.bucket_name));
			}
			if(instance.author != null)
			{
				stream.WriteByte(26);
				// The nested message goes into a scratch stream first because its length prefix
				// has to come before it. GetBuffer can be longer than the data written, so only
				// Length bytes are copied.
				using (var ms = new MemoryStream())
				{
					User.Serialize(ms, instance.author);
					// The nested length is written as a 32-bit varint, which matches ReadUInt32 in
					// DeserializeLengthDelimited.
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if(instance.last_scene != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.last_scene));
			}
			if(instance.revit_file_path != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.revit_file_path));
			}
			if(instance.title != null)
			{
				stream.WriteByte(58);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.title));
			}
			if(instance.campos != null)
			{
				stream.WriteByte(66);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.campos));
			}
			stream.WriteByte(72);
			// This is written even when it holds -1, so serialized output always carries fields 1,
			// 9, 10 and 14.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.need_commit);
			stream.WriteByte(80);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.need_bake);
			if(instance.tags != null)
			{
				stream.WriteByte(90);
				using (var ms = new MemoryStream())
				{
					Tags.Serialize(ms, instance.tags);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if(instance.file_name != null)
			{
				stream.WriteByte(98);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_name));
			}
			if(instance.cloud_storage != null)
			{
				stream.WriteByte(106);
				using (var ms = new MemoryStream())
				{
					ProjectParams.BelbevikStorage.Serialize(ms, instance.cloud_storage);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			stream.WriteByte(112);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.no_sync_vimed);
			// A null list and an empty list both write nothing, and both read back as an empty
			// list. A null element makes Encoding.UTF8.GetBytes throw ArgumentNullException.
			if(instance.source_id_list != null)
			foreach (var element in instance.source_id_list)
			{
				stream.WriteByte(122);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(element));
			}
			
			if(instance.main_scene_source_id != null)
			{
				// Field 16, length-delimited, has the key 16*8+2 = 130. As a varint that is 0x82
				// followed by 0x01, giving the bytes 130,1. The pairs that follow add 8 per field,
				// up to field 22 at 178,1.
				stream.Write(new byte[]{130,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.main_scene_source_id));
			}
			if(instance.settings_file != null)
			{
				stream.Write(new byte[]{138,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.settings_file));
			}
			if(instance.skybox_file != null)
			{
				stream.Write(new byte[]{146,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.skybox_file));
			}
			if(instance.watermark_file != null)
			{
				stream.Write(new byte[]{154,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.watermark_file));
			}
			if(instance.settings_full_path != null)
			{
				stream.Write(new byte[]{162,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.settings_full_path));
			}
			if(instance.skybox_full_path != null)
			{
				stream.Write(new byte[]{170,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.skybox_full_path));
			}
			if(instance.watermark_full_path != null)
			{
				stream.Write(new byte[]{178,1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.watermark_full_path));
			}
		}
		
		/// <summary>
		/// ToArray returns exactly the bytes written, whereas GetBuffer may return a longer backing
		/// array.
		/// </summary>
		public static byte[] SerializeToBytes(ProjectParams instance)
		{
			using (var ms = new MemoryStream())
			{
				ProjectParams.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		/// <summary>
		/// Nested message stored in ProjectParams field 13. It holds api (field 1, string),
		/// local_dir (field 2, string) and inited (field 3, bool varint).
		/// </summary>
		public class BelbevikStorage
		{
			public string api { get; set; }
			public string local_dir { get; set; }
			public bool inited { get; set; }
			
			public static BelbevikStorage Deserialize(Stream stream)
			{
				var instance = new BelbevikStorage();
				Deserialize(stream, instance);
				return instance;
			}
			
			public static BelbevikStorage DeserializeLengthDelimited(Stream stream)
			{
				var instance = new BelbevikStorage();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static BelbevikStorage DeserializeLength(Stream stream, int length)
			{
				var instance = new BelbevikStorage();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			public static BelbevikStorage Deserialize(byte[] buffer)
			{
				var instance = new BelbevikStorage();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			public static BelbevikStorage Deserialize(byte[] buffer, BelbevikStorage instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			public static BelbevikStorage Deserialize(Stream stream, BelbevikStorage instance)
			{
				// Unlike ProjectParams, this resets no properties first. A reused instance keeps
				// its values for absent fields, and an absent inited stays false on a new
				// instance.
				while (true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					
					switch (keyByte)
					{
						// Key bytes: 10 is field 1 length-delimited, 18 is field 2
						// length-delimited and 24 is field 3 as a varint.
						case 10:
							instance.api = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.local_dir = ProtocolParser.ReadString(stream);
							continue;
						case 24:
							instance.inited = ProtocolParser.ReadBool(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							// Only field 0 is rejected. Every other unmatched key is skipped,
							// including a known field that arrives with an unexpected wire type
							// (for example, field 1 sent as a varint, key byte 8).
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								
							}
							
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
			public static BelbevikStorage DeserializeLengthDelimited(Stream stream, BelbevikStorage instance)
			{
				
				// ProjectParams calls this for key 106. Bounding the read by the varint prefix
				// lets the outer loop resume right after the nested message.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					// Stopping exactly at limit is required. Overshooting throws, because it means
					// the prefix does not match the fields inside.
					if(stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte)
					{
						case 10:
							instance.api = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.local_dir = ProtocolParser.ReadString(stream);
							continue;
						case 24:
							instance.inited = ProtocolParser.ReadBool(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								
							}
							
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
			
			
			public static BelbevikStorage DeserializeLength(Stream stream, int length, BelbevikStorage instance)
			{
				// The caller-given length replaces the prefix. The same exact-boundary check
				// applies as in the length-delimited form.
				long limit = stream.Position + length;
				while (true)
				{
					if(stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte)
					{
						case 10:
							instance.api = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.local_dir = ProtocolParser.ReadString(stream);
							continue;
						case 24:
							instance.inited = ProtocolParser.ReadBool(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								
							}
							
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
			/// <summary>
			/// inited is always written, even when false, so a serialized storage always contains
			/// at least the two bytes of field 3. The strings are written only when they are not
			/// null.
			/// </summary>
			public static void Serialize(Stream stream, BelbevikStorage instance)
			{
				if(instance.api != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.api));
				}
				if(instance.local_dir != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.local_dir));
				}
				stream.WriteByte(24);
				ProtocolParser.WriteBool(stream, instance.inited);
			}
			
			/// <summary>
			/// Returns just the storage's own fields, with no length prefix. Deserialize(byte[])
			/// reads that form, while DeserializeLengthDelimited does not.
			/// </summary>
			public static byte[] SerializeToBytes(BelbevikStorage instance)
			{
				using (var ms = new MemoryStream())
				{
					ProjectParams.BelbevikStorage.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
			
	}
	
}
