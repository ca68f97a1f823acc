/*
 * Describes one stored file by its name, local hash and size, cloud hash, size and flags, and an
 * optional provider and file id. It also reads and writes that record as protocol buffer fields
 * keyed by single bytes. Each Deserialize overload resets the numeric fields through SetDefaults
 * and then passes every key byte to ReadField. The plain forms read until the stream ends, and the
 * length-based forms read until ReadUntil reaches a computed end position. IsFilesEquals and
 * IsLocalEquals compare two locations; the second compares only names and provider fields.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Stored file location with local and cloud hash and size, plus an optional ZENROVEX provider and
    /// file id.
    /// </summary>
    public class ItemLocation
    {
		public enum Flags
		{
			NONE = 0,
			DEFLATE = 1<<0,
			CLOUD_EXIST = 1 << 1,
			/// <summary>
			/// LZMA2 is 5, which sets bit 0 as well as bit 2, so a test against DEFLATE's bit also
			/// matches LZMA2. COMPRESS_MASK is 13 and covers bits 0, 2 and 3.
			/// </summary>
			LZMA2 = 5,
			COMPRESS_MASK = 13,
			/// <summary>
			/// The CLOUD_CMP names reuse the values above, so CLOUD_CMP_DEFLATE equals DEFLATE and
			/// CLOUD_CMP_LZMA2 equals LZMA2. CLOUD_CMP_DEFLATE2 is bit 3, which COMPRESS_MASK
			/// includes.
			/// </summary>
			CLOUD_CMP_DEFLATE = DEFLATE,
			CLOUD_CMP_LZMA2 = LZMA2,
			CLOUD_CMP_DEFLATE2 = 1 << 3
		}

		public string file_name { get; set; }
		public ulong hash { get; set; }
		public long size { get; set; }
		public int cloud_flags { get; set; }
		public ulong cloud_hash { get; set; }
		public long cloud_size { get; set; }
		public string zenrovex_provider { get; set; }
		public string zenrovex_file_id { get; set; }

		[ralveto.scene.Hidden]
		public bool IsZENROVEXLink => !string.IsNullOrEmpty(this.zenrovex_provider);

		public ralveto.Project.ZENROVEXLink GetZENROVEXLink(ralveto.Project project)
		{
			// This returns null unless a project is given, that project is not disposed and this
			// location names a provider. Otherwise every call builds a new link object.
			return (project != null && !project.IsDisposed && IsZENROVEXLink)
				? new ralveto.Project.ZENROVEXLink(project, this)
				: null;
		}

		public static System.Collections.Generic.List<ItemLocation> CreateEmptyList(int count)
		{
			// The list gets count separate new instances, not one shared object. A count of 0
			// gives an empty list, and a negative count makes the List constructor throw.
			System.Collections.Generic.List<ItemLocation> list = new System.Collections.Generic.List<ItemLocation>(count);
			for (int i = 0; i < count; ++i)
				list.Add(new ItemLocation());
			return list;
		}

		[ralveto.scene.Hidden]
		public long sizeKB
		{
			get 
			{
				// Integer division truncates, so 1535 bytes gives 1 and anything under 1024 gives
				// 0.
				return size / 1024;
			}
		}

		public static bool IsFilesEquals(ItemLocation item0, ItemLocation item1)
		{
			// Two nulls are equal, while one null against an object is not. After these checks,
			// both arguments are non-null.
			if (item0 == null && item1 != null)
				return false;
			else if (item0 != null && item1 == null)
				return false;
			else if (item0 == null && item1 == null)
				return true;

			// Only item0's provider decides whether the ZENROVEX fields are compared, so the check is
			// not symmetric: when item0 has none, item1's ZENROVEX fields are ignored.
			if (string.IsNullOrEmpty(item0.zenrovex_provider) == false)
			{
				if (string.Equals(item0.zenrovex_provider, item1.zenrovex_provider) == false)
					return false;		// Different CDEs
				if (string.Equals(item0.zenrovex_file_id, item1.zenrovex_file_id) == false)
					return false;		// Same ZENROVEX, different UUIDs
			}

			// Names compare ignoring case under the invariant culture, so "Scene.BIN" matches
			// "scene.bin". After that, every hash, size and flag field must match as well.
			if (string.Equals(item0.file_name, item1.file_name, System.StringComparison.InvariantCultureIgnoreCase) == false)
				return false;			// Filenames differ
			else if (item0.hash != item1.hash)
				return false;			// Local file hashes differ
			else if (item0.size != item1.size)
				return false;			// Local file sizes differ
			else if (item0.cloud_hash != item1.cloud_hash)
				return false;			// Cloud file hashes differ (cause different compression for example)
			else if (item0.cloud_size != item1.cloud_size)
				return false;			// Cloud file sizes differ
			else if (item0.cloud_flags != item1.cloud_flags)
				return false;			// Cloud flags differ
			else
				return true;
		}

		/// <summary>
		/// Same null and ZENROVEX rules as IsFilesEquals, but hashes, sizes and flags are ignored.
		/// </summary>
		public static bool IsLocalEquals(ItemLocation item0, ItemLocation item1)
		{
			if (item0 == null && item1 != null)
				return false;
			else if (item0 != null && item1 == null)
				return false;
			else if (item0 == null && item1 == null)
				return true;

			if (string.IsNullOrEmpty(item0.zenrovex_provider) == false)
			{
				if (string.Equals(item0.zenrovex_provider, item1.zenrovex_provider) == false)
					return false;		// Different CDEs
				if (string.Equals(item0.zenrovex_file_id, item1.zenrovex_file_id) == false)
					return false;		// Same ZENROVEX, different UUIDs
			}

			// This is the last test, so two locations whose hashes or sizes differ still count as
			// equal here.
			if (string.Equals(item0.file_name, item1.file_name, System.StringComparison.InvariantCultureIgnoreCase) == false)
				return false;			// Filenames differ

			return true;					// Filenames match and (not zenrovex or same cdes)
		}

		public static ItemLocation Deserialize(Stream stream)
		{
			ItemLocation instance = new ItemLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static ItemLocation DeserializeLengthDelimited(Stream stream)
		{
			ItemLocation instance = new ItemLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ItemLocation DeserializeLength(Stream stream, int length)
		{
			ItemLocation instance = new ItemLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ItemLocation Deserialize(byte[] buffer)
		{
			ItemLocation instance = new ItemLocation();
			using (MemoryStream ms = new MemoryStream(buffer))
			{
				Deserialize(ms, instance);
			}
			return instance;
		}

		public static ItemLocation Deserialize(byte[] buffer, ItemLocation instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
			{
				Deserialize(ms, instance);
			}
			return instance;
		}

		public static ItemLocation Deserialize(Stream stream, ItemLocation instance)
		{
			BinaryReader reader = new BinaryReader(stream);
			SetDefaults(instance);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				ReadField(stream, reader, keyByte, instance);
			}
			return instance;
		}

		public static ItemLocation DeserializeLengthDelimited(Stream stream, ItemLocation instance)
		{
			BinaryReader reader = new BinaryReader(stream);
			SetDefaults(instance);
			// The message starts with a varint byte count. Adding the position reached after
			// reading that count gives an absolute end: a prefix of 20 read up to position 5 gives
			// a limit of 25.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			ReadUntil(stream, reader, limit, instance);
			return instance;
		}

		public static ItemLocation DeserializeLength(Stream stream, int length, ItemLocation instance)
		{
			BinaryReader reader = new BinaryReader(stream);
			SetDefaults(instance);
			// Unlike the length-delimited form, no prefix is read here; the caller supplies the
			// byte count.
			long limit = stream.Position + length;
			ReadUntil(stream, reader, limit, instance);
			return instance;
		}

		/// <summary>
		/// Only numeric fields are reset. On a reused instance, file_name and the two provider
		/// strings keep their earlier values when the input lacks them.
		/// </summary>
		static void SetDefaults(ItemLocation instance)
		{
			instance.hash = 0;
			instance.size = 0;
			instance.cloud_flags = 0;
			instance.cloud_hash = 0;
			instance.cloud_size = 0;
		}

		static void ReadUntil(Stream stream, BinaryReader reader, long limit, ItemLocation instance)
		{
			while (true)
			{
				// Reaching the limit exactly ends the message. Passing it means a field ran beyond
				// the declared length, and a stream that ends before the limit raises
				// EndOfStreamException.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				ReadField(stream, reader, keyByte, instance);
			}
		}

		static void ReadField(Stream stream, BinaryReader reader, int keyByte, ItemLocation instance)
		{
			// Each key is the field number times 8 plus the wire type. 10, 58 and 66 are fields 1,
			// 7 and 8, length-delimited; 17 and 41 are fields 2 and 5, fixed 8-byte little-endian;
			// 24, 32 and 48 are varint fields 3, 4 and 6.
			switch (keyByte)
			{
				case 10:
					instance.file_name = ProtocolParser.ReadString(stream);
					break;
				case 17:
					instance.hash = reader.ReadUInt64();
					break;
				case 24:
					instance.size = (long)ProtocolParser.ReadUInt64(stream);
					break;
				case 32:
					instance.cloud_flags = (int)ProtocolParser.ReadUInt64(stream);
					break;
				case 41:
					instance.cloud_hash = reader.ReadUInt64();
					break;
				case 48:
					instance.cloud_size = (long)ProtocolParser.ReadUInt64(stream);
					break;
				case 58:
					instance.zenrovex_provider = ProtocolParser.ReadString(stream);
					break;
				case 66:
					instance.zenrovex_file_id = ProtocolParser.ReadString(stream);
					break;
				default:
					// Any other key, which may span several bytes, is decoded in full and its
					// payload is skipped, so unknown fields are tolerated. Field number 0 cannot
					// occur in valid data and is rejected.
					SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					break;
			}
		}

		public static void Serialize(Stream stream, ItemLocation instance)
		{
			BinaryWriter writer = new BinaryWriter(stream);
			// Null strings are left out, so they read back as null on a new instance. Numeric
			// fields are always written, even when they are zero.
			if (instance.file_name != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_name));
			}
			stream.WriteByte(17);
			writer.Write(instance.hash);
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
			stream.WriteByte(32);
			// A negative flag value is sign-extended into a ten-byte varint, and the (int) cast in
			// ReadField restores it, so -1 round-trips as -1.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_flags);
			stream.WriteByte(41);
			writer.Write(instance.cloud_hash);
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_size);
			if (instance.zenrovex_provider != null)
			{
				stream.WriteByte(58);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.zenrovex_provider));
			}
			if (instance.zenrovex_file_id != null)
			{
				stream.WriteByte(66);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.zenrovex_file_id));
			}
		}

		public static byte[] SerializeToBytes(ItemLocation instance)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// ToArray copies the written bytes out before the MemoryStream is disposed.
				return ms.ToArray();
			}
		}
	}
}
