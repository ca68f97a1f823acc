/*
 * Three message types are read from and written to the Protocol Buffers wire format through the
 * SilentOrbit ProtocolParser helpers. Each type offers the same entry points: a whole-stream
 * reader that stops at end of stream, a reader bounded by a varint length prefix, a reader bounded
 * by a caller-given length, byte-array wrappers, and a writer. Messages nest: ExportHandlerArgs
 * carries an ExportArgs, and both ExportArgs and ExportSheetsDialog carry an ExportParams, each
 * written and read as a length-prefixed block. Every reader fills a supplied instance in place, so
 * reading into an existing object overwrites the scalars it meets and merges into nested messages
 * it already holds.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Holds fourteen properties that map to protobuf fields 1 to 14 in declaration order. Each key
	/// byte in the readers and writer is field number times eight plus wire type, where 0 is varint
	/// and 2 is length-delimited. For example, bucket_name is field 5 as a string: 5*8+2 = 42.
	/// </summary>
	public class ExportArgs
	{
		public ExportParams export_params { get; set; }
		public string project_folder_name { get; set; }
		public int project_revision_id { get; set; }
		public int document_cad_id { get; set; }
		public string bucket_name { get; set; }
		public bool only_selected { get; set; }
		public int res { get; set; }
		public string error_message { get; set; }
		public bool is_night { get; set; }
		public string user_message { get; set; }
		public CadMergeData scene_merge_params { get; set; }
		public string branch_folder { get; set; }
		public SceneReferenceLocation sceneReferenceLocation { get; set; }
		public bool save_changes { get; set; }
		/// <summary>
		/// Creates a fresh instance and reads the rest of the stream into it as a single message.
		/// </summary>
		public static ExportArgs Deserialize(Stream stream)
		{
			ExportArgs instance = new ExportArgs();
			Deserialize(stream, instance);
			return instance;
		}
		/// <summary>
		/// Expects a varint byte count before the message body and stops exactly at the end of that
		/// count.
		/// </summary>
		public static ExportArgs DeserializeLengthDelimited(Stream stream)
		{
			ExportArgs instance = new ExportArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		/// <summary>
		/// The caller supplies the byte count, so no length prefix is read from the stream.
		/// </summary>
		public static ExportArgs DeserializeLength(Stream stream, int length)
		{
			ExportArgs instance = new ExportArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		/// <summary>
		/// The whole buffer is taken as one message, with no length prefix.
		/// </summary>
		public static ExportArgs Deserialize(byte[] buffer)
		{
			ExportArgs instance = new ExportArgs();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Fills the supplied instance rather than a new one and returns that same instance.
		/// </summary>
		public static ExportArgs Deserialize(byte[] buffer, ExportArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				return Deserialize(ms, instance);
		}
		/// <summary>
		/// No length bound applies here. Reading continues until ReadByte returns -1, so end of
		/// stream is a normal finish, but only when it falls between fields.
		/// </summary>
		public static ExportArgs Deserialize(Stream stream, ExportArgs instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Every field number here is below 16, so each key fits in one byte and the raw
				// byte can be matched directly. Keys longer than one byte fall to the default
				// branch.
				switch (keyByte)
				{
					// If a nested message is already present, the new bytes merge into it instead
					// of replacing it. This keeps protobuf merge behaviour when the same field
					// appears twice.
					case 10:
						if(instance.export_params == null)
							instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
						else
							ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
						continue;
					case 18:
						instance.project_folder_name = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						// The varint is read as 64 bits and narrowed to int. Serialize writes -1
						// as (ulong)-1, which is ten 0xFF-style bytes, and the cast here turns
						// that back into -1. A value of 300 arrives as AC 02 and reads back as
						// 300.
						instance.project_revision_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.document_cad_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.bucket_name = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						// Bool fields use varint wire type 0, so field 6 gets key 6*8+0 = 48.
						instance.only_selected = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.res = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						instance.error_message = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.is_night = ProtocolParser.ReadBool(stream);
						continue;
					case 82:
						instance.user_message = ProtocolParser.ReadString(stream);
						continue;
					case 90:
						// Field 11 is length-delimited, giving key 11*8+2 = 90. The same
						// merge-or-create choice applies as for export_params.
						if(instance.scene_merge_params == null)
							instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
						else
							CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
						continue;
					case 98:
						instance.branch_folder = ProtocolParser.ReadString(stream);
						continue;
					case 106:
						if(instance.sceneReferenceLocation == null)
							instance.sceneReferenceLocation = SceneReferenceLocation.DeserializeLengthDelimited(stream);
						else
							SceneReferenceLocation.DeserializeLengthDelimited(stream, instance.sceneReferenceLocation);
						continue;
					case 112:
						instance.save_changes = ProtocolParser.ReadBool(stream);
						continue;
					default:
					{
						// ReadKey completes a possibly multi-byte key that starts with keyByte.
						// Field number 0 is never valid in protobuf and signals a misaligned
						// stream. Other keys are unknown fields, and SkipKey moves past their
						// value according to its wire type, so data from writers with extra fields
						// still loads.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
					}
					continue;
				}
			}
			return instance;
		}
		public static ExportArgs DeserializeLengthDelimited(Stream stream, ExportArgs instance)
		{
			// The prefix is converted into an absolute end position. If the prefix is 5 and
			// Position is 11 after reading it, the loop reads until Position reaches 16.
			long length = (long)ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			// The bound depends on stream.Position, so the stream must be able to report its
			// position.
			while(stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the declared end is an error here, unlike the
				// unbounded reader, which simply stops.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.export_params == null)
							instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
						else
							ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
						continue;
					case 18:
						instance.project_folder_name = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.project_revision_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.document_cad_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.bucket_name = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.only_selected = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.res = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						instance.error_message = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.is_night = ProtocolParser.ReadBool(stream);
						continue;
					case 82:
						instance.user_message = ProtocolParser.ReadString(stream);
						continue;
					case 90:
						if(instance.scene_merge_params == null)
							instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
						else
							CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
						continue;
					case 98:
						instance.branch_folder = ProtocolParser.ReadString(stream);
						continue;
					case 106:
						if(instance.sceneReferenceLocation == null)
							instance.sceneReferenceLocation = SceneReferenceLocation.DeserializeLengthDelimited(stream);
						else
							SceneReferenceLocation.DeserializeLengthDelimited(stream, instance.sceneReferenceLocation);
						continue;
					case 112:
						instance.save_changes = ProtocolParser.ReadBool(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
					}
					continue;
				}
			}
			// The loop only exits once Position has reached or passed the end. A mismatch means
			// the last field ran beyond the declared length.
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static ExportArgs DeserializeLength(Stream stream, int length, ExportArgs instance)
		{
			// The end position is computed from the caller's length at the current position,
			// without reading any prefix.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.export_params == null)
							instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
						else
							ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
						continue;
					case 18:
						instance.project_folder_name = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.project_revision_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.document_cad_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.bucket_name = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.only_selected = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.res = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						instance.error_message = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.is_night = ProtocolParser.ReadBool(stream);
						continue;
					case 82:
						instance.user_message = ProtocolParser.ReadString(stream);
						continue;
					case 90:
						if(instance.scene_merge_params == null)
							instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
						else
							CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
						continue;
					case 98:
						instance.branch_folder = ProtocolParser.ReadString(stream);
						continue;
					case 106:
						if(instance.sceneReferenceLocation == null)
							instance.sceneReferenceLocation = SceneReferenceLocation.DeserializeLengthDelimited(stream);
						else
							SceneReferenceLocation.DeserializeLengthDelimited(stream, instance.sceneReferenceLocation);
						continue;
					case 112:
						instance.save_changes = ProtocolParser.ReadBool(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
					}
					continue;
				}
			}
			// As in the prefixed reader, overshooting the caller's length throws instead of
			// returning a partly shifted read.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Fields are written in ascending field-number order. Strings and nested messages are left
		/// out when null, but ints and bools are always written, even when zero or false. A reader
		/// therefore sees every value field whether or not it was set.
		/// </summary>
		public static void Serialize(Stream stream, ExportArgs instance)
		{
			if(instance.export_params != null)
			{
				stream.WriteByte(10);
				// A nested message is written into a temporary buffer first because its byte
				// length must precede its content.
				using (var ms = new MemoryStream())
				{
					ExportParams.Serialize(ms, instance.export_params);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					// GetBuffer exposes the backing array, which can be longer than the data. Only
					// size bytes are copied out, avoiding the extra copy that ToArray would make.
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
			if(instance.project_folder_name != null)
			{
				stream.WriteByte(18);
				// Key 18 marks field 2 as length-delimited, and the string is sent as its UTF-8
				// bytes.
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.project_folder_name));
			}
			stream.WriteByte(24);
			// Casting a negative int to ulong sign-extends it, so negative ids cost ten varint
			// bytes instead of up to five.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.project_revision_id);
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.document_cad_id);
			if(instance.bucket_name != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.bucket_name));
			}
			stream.WriteByte(48);
			ProtocolParser.WriteBool(stream, instance.only_selected);
			stream.WriteByte(56);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.res);
			if(instance.error_message != null)
			{
				stream.WriteByte(66);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.error_message));
			}
			stream.WriteByte(72);
			ProtocolParser.WriteBool(stream, instance.is_night);
			if(instance.user_message != null)
			{
				stream.WriteByte(82);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.user_message));
			}
			// Field 11 is buffered and length-prefixed in the same way as field 1.
			if(instance.scene_merge_params != null)
			{
				stream.WriteByte(90);
				using (var ms = new MemoryStream())
				{
					CadMergeData.Serialize(ms, instance.scene_merge_params);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
			if(instance.branch_folder != null)
			{
				stream.WriteByte(98);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.branch_folder));
			}
			if(instance.sceneReferenceLocation != null)
			{
				stream.WriteByte(106);
				using (var ms = new MemoryStream())
				{
					SceneReferenceLocation.Serialize(ms, instance.sceneReferenceLocation);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
			// Field 14 is the last one written, and it is always present as a bool varint.
			stream.WriteByte(112);
			ProtocolParser.WriteBool(stream, instance.save_changes);
		}
		/// <summary>
		/// ToArray returns only the bytes actually written, sized to the stream length.
		/// </summary>
		public static byte[] SerializeToBytes(ExportArgs instance)
		{
			using (var ms = new MemoryStream())
			{
				ExportArgs.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}

namespace vim
{
	/// <summary>
	/// Wraps an ExportArgs together with three identifying fields. The keys are 8 (field 1 varint),
	/// 18 and 26 (fields 2 and 3 as strings), and 34 (field 4, the nested ExportArgs).
	/// </summary>
	public class ExportHandlerArgs
	{
		public int cad_host_app_id { get; set; }
		public string cad_id { get; set; }
		public string cad_file_path { get; set; }
		public ExportArgs exportArgs { get; set; }
		/// <summary>
		/// Reads the whole stream as one message into a new instance.
		/// </summary>
		public static ExportHandlerArgs Deserialize(Stream stream)
		{
			ExportHandlerArgs instance = new ExportHandlerArgs();
			Deserialize(stream, instance);
			return instance;
		}
		public static ExportHandlerArgs DeserializeLengthDelimited(Stream stream)
		{
			ExportHandlerArgs instance = new ExportHandlerArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static ExportHandlerArgs DeserializeLength(Stream stream, int length)
		{
			ExportHandlerArgs instance = new ExportHandlerArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		/// <summary>
		/// The buffer is wrapped in a MemoryStream, and the stream is disposed once the read
		/// finishes.
		/// </summary>
		public static ExportHandlerArgs Deserialize(byte[] buffer)
		{
			ExportHandlerArgs instance = new ExportHandlerArgs();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static ExportHandlerArgs Deserialize(byte[] buffer, ExportHandlerArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				return Deserialize(ms, instance);
		}
		/// <summary>
		/// Stops at end of stream. A nested ExportArgs inside is still bounded by its own length
		/// prefix.
		/// </summary>
		public static ExportHandlerArgs Deserialize(Stream stream, ExportHandlerArgs instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Read through the same 64-bit-varint-then-int cast as the ExportArgs id
					// fields.
					case 8:
						instance.cad_host_app_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.cad_id = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.cad_file_path = ProtocolParser.ReadString(stream);
						continue;
					// The nested ExportArgs is read with its length-delimited reader. That
					// reader's end-position check stops it from consuming bytes that belong to
					// later fields of this message.
					case 34:
						if(instance.exportArgs == null)
							instance.exportArgs = ExportArgs.DeserializeLengthDelimited(stream);
						else
							ExportArgs.DeserializeLengthDelimited(stream, instance.exportArgs);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
					}
					continue;
				}
			}
			return instance;
		}
		public static ExportHandlerArgs DeserializeLengthDelimited(Stream stream, ExportHandlerArgs instance)
		{
			// Same prefix-to-absolute-end conversion as in ExportArgs. The outer limit and the
			// nested limit are checked independently.
			long length = (long)ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while(stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the declared end is an error here, not a normal
				// finish.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.cad_host_app_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.cad_id = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.cad_file_path = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						if(instance.exportArgs == null)
							instance.exportArgs = ExportArgs.DeserializeLengthDelimited(stream);
						else
							ExportArgs.DeserializeLengthDelimited(stream, instance.exportArgs);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
					}
					continue;
				}
			}
			// Throws when the last field, possibly the nested ExportArgs, ran beyond this
			// message's declared length.
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static ExportHandlerArgs DeserializeLength(Stream stream, int length, ExportHandlerArgs instance)
		{
			// The limit comes from the caller, with no prefix read.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.cad_host_app_id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.cad_id = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.cad_file_path = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						if(instance.exportArgs == null)
							instance.exportArgs = ExportArgs.DeserializeLengthDelimited(stream);
						else
							ExportArgs.DeserializeLengthDelimited(stream, instance.exportArgs);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
					}
					continue;
				}
			}
			// Overshooting the caller's limit throws rather than returning.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// cad_host_app_id is always written first, even when zero. The remaining fields are
		/// written only when non-null.
		/// </summary>
		public static void Serialize(Stream stream, ExportHandlerArgs instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_host_app_id);
			if(instance.cad_id != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.cad_id));
			}
			if(instance.cad_file_path != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.cad_file_path));
			}
			if(instance.exportArgs != null)
			{
				stream.WriteByte(34);
				// ExportArgs buffers its own nested messages too, so a full write buffers each
				// nesting level in turn before copying it outward.
				using (var ms = new MemoryStream())
				{
					ExportArgs.Serialize(ms, instance.exportArgs);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
		}
		/// <summary>
		/// Returns a right-sized copy of the serialized bytes.
		/// </summary>
		public static byte[] SerializeToBytes(ExportHandlerArgs instance)
		{
			using (var ms = new MemoryStream())
			{
				ExportHandlerArgs.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}

namespace vim
{
	/// <summary>
	/// Five fields: an ExportParams at field 1, a string at field 2, and bools at fields 3 to 5,
	/// with keys 24, 32 and 40 for varint wire type.
	/// </summary>
	public class ExportSheetsDialog
	{
		public ExportParams export_params { get; set; }
		public string avatarUrl { get; set; }
		public bool is_online { get; set; }
		public bool is_prev { get; set; }
		public bool is_cancel { get; set; }
		/// <summary>
		/// Reads the rest of the stream into a new instance.
		/// </summary>
		public static ExportSheetsDialog Deserialize(Stream stream)
		{
			ExportSheetsDialog instance = new ExportSheetsDialog();
			Deserialize(stream, instance);
			return instance;
		}
		public static ExportSheetsDialog DeserializeLengthDelimited(Stream stream)
		{
			ExportSheetsDialog instance = new ExportSheetsDialog();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static ExportSheetsDialog DeserializeLength(Stream stream, int length)
		{
			ExportSheetsDialog instance = new ExportSheetsDialog();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		/// <summary>
		/// The whole buffer is one message, with no length prefix expected.
		/// </summary>
		public static ExportSheetsDialog Deserialize(byte[] buffer)
		{
			ExportSheetsDialog instance = new ExportSheetsDialog();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static ExportSheetsDialog Deserialize(byte[] buffer, ExportSheetsDialog instance)
		{
			using (var ms = new MemoryStream(buffer))
				return Deserialize(ms, instance);
		}
		/// <summary>
		/// Reading ends at end of stream. Any field seen twice keeps its last value, except
		/// export_params, which merges.
		/// </summary>
		public static ExportSheetsDialog Deserialize(Stream stream, ExportSheetsDialog instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Field 1 length-delimited gives key 10. An existing ExportParams is filled in
					// place.
					case 10:
						if(instance.export_params == null)
							instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
						else
							ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
						continue;
					case 18:
						instance.avatarUrl = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						// ReadBool decodes the varint that follows key 24.
						instance.is_online = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.is_prev = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.is_cancel = ProtocolParser.ReadBool(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
					}
					continue;
				}
			}
			return instance;
		}
		public static ExportSheetsDialog DeserializeLengthDelimited(Stream stream, ExportSheetsDialog instance)
		{
			// The varint prefix becomes an absolute end position. A prefix of 0 gives an empty
			// message, and the loop body never runs.
			long length = (long)ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while(stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// End of stream inside the declared length is treated as truncated input.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.export_params == null)
							instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
						else
							ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
						continue;
					case 18:
						instance.avatarUrl = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.is_online = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.is_prev = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.is_cancel = ProtocolParser.ReadBool(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
					}
					continue;
				}
			}
			// A position past the end means a field straddled the boundary, so the read fails.
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static ExportSheetsDialog DeserializeLength(Stream stream, int length, ExportSheetsDialog instance)
		{
			// The limit comes from the caller, with no prefix read.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.export_params == null)
							instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
						else
							ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
						continue;
					case 18:
						instance.avatarUrl = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.is_online = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.is_prev = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.is_cancel = ProtocolParser.ReadBool(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
					}
					continue;
				}
			}
			// Same boundary check as the prefixed reader.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Only export_params and avatarUrl depend on null checks. The three bools are always
		/// emitted, so even a default instance produces output.
		/// </summary>
		public static void Serialize(Stream stream, ExportSheetsDialog instance)
		{
			if(instance.export_params != null)
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					// The nested message is buffered so that its length can be written ahead of
					// it.
					ExportParams.Serialize(ms, instance.export_params);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
			if(instance.avatarUrl != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.avatarUrl));
			}
			// The bools follow in field order 3, 4, 5, matching the reader's keys.
			stream.WriteByte(24);
			ProtocolParser.WriteBool(stream, instance.is_online);
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.is_prev);
			stream.WriteByte(40);
			ProtocolParser.WriteBool(stream, instance.is_cancel);
		}
		/// <summary>
		/// Gives a byte array holding exactly the serialized message.
		/// </summary>
		public static byte[] SerializeToBytes(ExportSheetsDialog instance)
		{
			using (var ms = new MemoryStream())
			{
				ExportSheetsDialog.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
