/*
 * Reads and writes three message types in the protocol buffers wire format, using the SilentOrbit
 * ProtocolParser helpers. The first is a scene record holding four nested messages, the second
 * holds one string, and the third holds a repeated list of strings. Every public overload in each
 * class ends up in one of three readers: Deserialize reads until the stream ends,
 * DeserializeLengthDelimited first reads a varint byte count, and DeserializeLength takes the
 * count from the caller. A parent message reads each nested field through the child's
 * DeserializeLengthDelimited, then carries on reading its own keys from where the child stopped.
 * Serialize writes the set fields in ascending field-number order and leaves out null ones, and
 * SerializeToBytes wraps it to return a byte array.
 */
using System;

namespace vim
{
	/// <summary>
	/// Scene message with four optional fields, numbered 1 to 4, each encoded as a length-delimited
	/// submessage; a field that never appears in the input stays null.
	/// </summary>
	public class CadVimedScene
	{
		/// <summary>
		/// Field 1, key byte 10, read and written through SceneSrcLocation's own static Deserialize
		/// and Serialize methods.
		/// </summary>
		public SceneSrcLocation source { get; set; }

		/// <summary>
		/// Field 2, key byte 18.
		/// </summary>
		public Transform_d transform { get; set; }

		/// <summary>
		/// Field 3, key byte 26.
		/// </summary>
		public VimedSceneDesc scene { get; set; }

		/// <summary>
		/// Field 4, key byte 34.
		/// </summary>
		public ModelBasePoints base_points { get; set; }

		#region IProtoBuf implementation
		/// <summary>
		/// Creates a fresh instance and reads to the end of the stream, so the stream must hold
		/// exactly one message body, with no length prefix and nothing after it.
		/// </summary>
		public static global::vim.CadVimedScene Deserialize(global::System.IO.Stream stream)
		{
			var instance = new global::vim.CadVimedScene();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint length prefix before the body, which is the form this type takes when
		/// it is nested inside another message.
		/// </summary>
		public static global::vim.CadVimedScene DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			var instance = new global::vim.CadVimedScene();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// For callers that already know the byte count of the body, for example from outer
		/// framing, so no prefix is read.
		/// </summary>
		public static global::vim.CadVimedScene DeserializeLength(global::System.IO.Stream stream, int length)
		{
			var instance = new global::vim.CadVimedScene();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The whole array is read as one message body with no prefix.
		/// </summary>
		public static global::vim.CadVimedScene Deserialize(byte[] buffer)
		{
			var instance = new global::vim.CadVimedScene();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads into an existing instance: fields present in the buffer replace or merge into the
		/// current values, and fields absent from the buffer keep theirs.
		/// </summary>
		public static global::vim.CadVimedScene Deserialize(byte[] buffer, global::vim.CadVimedScene instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads keys one byte at a time until ReadByte returns -1. Reaching the end between fields
		/// is the normal way out here, whereas the bounded readers throw. Each known key fits in
		/// one byte: field numbers 1 to 4 shifted left by three, plus wire type 2, give 10, 18, 26
		/// and 34, all below 128, so none needs a varint continuation byte.
		/// </summary>
		public static global::vim.CadVimedScene Deserialize(global::System.IO.Stream stream, global::vim.CadVimedScene instance)
		{
			while (true)
			{
				var key = stream.ReadByte();
				if (key == -1)
					break;
				switch (key)
				{
					// When the field is already set, either by an earlier occurrence or on a
					// caller-supplied instance, the child is deserialized into the existing object
					// instead of replacing it. Repeated occurrences of field 1 therefore merge, as
					// protobuf requires for embedded messages.
					case (1 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.source == null)
							instance.source = SceneSrcLocation.DeserializeLengthDelimited(stream);
						else
							SceneSrcLocation.DeserializeLengthDelimited(stream, instance.source);
						continue;
					case (2 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.transform == null)
							instance.transform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.transform);
						continue;
					case (3 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.scene == null)
							instance.scene = VimedSceneDesc.DeserializeLengthDelimited(stream);
						else
							VimedSceneDesc.DeserializeLengthDelimited(stream, instance.scene);
						continue;
					case (4 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.base_points == null)
							instance.base_points = ModelBasePoints.DeserializeLengthDelimited(stream);
						else
							ModelBasePoints.DeserializeLengthDelimited(stream, instance.base_points);
						continue;
					// An unrecognized byte may be the first byte of a multi-byte varint key, so
					// ReadKey is given that byte and reads the rest. SkipKey then discards the
					// value according to its wire type, so fields with numbers this class does not
					// know are passed over instead of failing. Field number 0 is never valid and
					// signals a misaligned or corrupt stream.
					default:
					{
						var keyValue = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
						if (keyValue.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
						break;
					}
				}
			}

			return instance;
		}

		/// <summary>
		/// Reads the varint prefix and turns it into an absolute end offset. For example, a prefix
		/// of 40 that ends at Position 12 gives a limit of 52, and keys are read while Position is
		/// below 52. The stream must therefore support Position.
		/// </summary>
		public static global::vim.CadVimedScene DeserializeLengthDelimited(global::System.IO.Stream stream, global::vim.CadVimedScene instance)
		{
			long length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				var key = stream.ReadByte();
				// Running out of bytes before the limit means the prefix promised more data than
				// was there, so this is an error rather than a normal stop.
				if (key == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (key)
				{
					case (1 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.source == null)
							instance.source = SceneSrcLocation.DeserializeLengthDelimited(stream);
						else
							SceneSrcLocation.DeserializeLengthDelimited(stream, instance.source);
						continue;
					case (2 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.transform == null)
							instance.transform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.transform);
						continue;
					case (3 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.scene == null)
							instance.scene = VimedSceneDesc.DeserializeLengthDelimited(stream);
						else
							VimedSceneDesc.DeserializeLengthDelimited(stream, instance.scene);
						continue;
					case (4 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.base_points == null)
							instance.base_points = ModelBasePoints.DeserializeLengthDelimited(stream);
						else
							ModelBasePoints.DeserializeLengthDelimited(stream, instance.base_points);
						continue;
					default:
					{
						var keyValue = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
						if (keyValue.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
						break;
					}
				}
			}

			// A nested message or skipped value that runs past the limit leaves Position beyond
			// it, and the loop alone would stop without noticing. This check rejects a body whose
			// last field overran its declared length.
			if(stream.Position != length)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Same loop as the length-delimited reader, but the end offset is the current Position
		/// plus the given length, so nothing is read before the first key. A length of 0 reads
		/// nothing and returns the instance unchanged.
		/// </summary>
		public static global::vim.CadVimedScene DeserializeLength(global::System.IO.Stream stream, int length, global::vim.CadVimedScene instance)
		{
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				var key = stream.ReadByte();
				if (key == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (key)
				{
					case (1 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.source == null)
							instance.source = SceneSrcLocation.DeserializeLengthDelimited(stream);
						else
							SceneSrcLocation.DeserializeLengthDelimited(stream, instance.source);
						continue;
					case (2 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.transform == null)
							instance.transform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.transform);
						continue;
					case (3 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.scene == null)
							instance.scene = VimedSceneDesc.DeserializeLengthDelimited(stream);
						else
							VimedSceneDesc.DeserializeLengthDelimited(stream, instance.scene);
						continue;
					case (4 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						if (instance.base_points == null)
							instance.base_points = ModelBasePoints.DeserializeLengthDelimited(stream);
						else
							ModelBasePoints.DeserializeLengthDelimited(stream, instance.base_points);
						continue;
					default:
					{
						var keyValue = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
						if (keyValue.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
						break;
					}
				}
			}

			if(stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Each set field is written as a one-byte key, then a varint byte count, then the body.
		/// The child is first serialized into a temporary MemoryStream, because its count must come
		/// before the body and is only known once the body has been written.
		/// </summary>
		public static void Serialize(global::System.IO.Stream stream, global::vim.CadVimedScene instance)
		{
			if (instance.source != null)
			{
				// 10 is (1 << 3) | 2, the key for field 1 with the length-delimited wire type,
				// matching the case label the readers test; 18, 26 and 34 below follow the same
				// rule for fields 2 to 4.
				stream.WriteByte(10);
				using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
				{
					SceneSrcLocation.Serialize(ms, instance.source);

					// GetBuffer returns the stream's internal array, which can be longer than the
					// data written, so only ms.Length bytes are copied to the output.
					var buffer = ms.GetBuffer();
					var length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(buffer, 0, (int)length);
				}
			}

			if (instance.transform != null)
			{
				stream.WriteByte(18);
				using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
				{
					Transform_d.Serialize(ms, instance.transform);

					var buffer = ms.GetBuffer();
					var length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(buffer, 0, (int)length);
				}
			}

			if (instance.scene != null)
			{
				stream.WriteByte(26);
				using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
				{
					VimedSceneDesc.Serialize(ms, instance.scene);

					var buffer = ms.GetBuffer();
					var length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(buffer, 0, (int)length);
				}
			}

			if (instance.base_points != null)
			{
				stream.WriteByte(34);
				using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
				{
					ModelBasePoints.Serialize(ms, instance.base_points);

					var buffer = ms.GetBuffer();
					var length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(buffer, 0, (int)length);
				}
			}
		}

		/// <summary>
		/// ToArray copies only the bytes written, so the result is exactly the encoded message; an
		/// instance with every field null gives an empty array.
		/// </summary>
		public static byte[] SerializeToBytes(global::vim.CadVimedScene instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
	/// <summary>
	/// Message with one optional string, field 1, carried as UTF-8 bytes after a length prefix.
	/// </summary>
	public class User
	{
		/// <summary>
		/// Null means absent and is not written; an empty string is written as key 10 followed by a
		/// zero length.
		/// </summary>
		public string name { get; set; }

		#region IProtoBuf implementation
		public static global::vim.User Deserialize(global::System.IO.Stream stream)
		{
			var instance = new global::vim.User();
			Deserialize(stream, instance);
			return instance;
		}

		public static global::vim.User DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			var instance = new global::vim.User();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static global::vim.User DeserializeLength(global::System.IO.Stream stream, int length)
		{
			var instance = new global::vim.User();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static global::vim.User Deserialize(byte[] buffer)
		{
			var instance = new global::vim.User();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static global::vim.User Deserialize(byte[] buffer, global::vim.User instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads to the end of the stream, the same way as the scene reader, but with a single
		/// known key.
		/// </summary>
		public static global::vim.User Deserialize(global::System.IO.Stream stream, global::vim.User instance)
		{
			while (true)
			{
				var key = stream.ReadByte();
				if (key == -1)
					break;
				switch (key)
				{
					case (1 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						// Unlike the scene's nested fields, a repeated occurrence of field 1
						// overwrites name, so the last value in the stream wins.
						instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
					{
						var keyValue = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
						if (keyValue.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
						break;
					}
				}
			}

			return instance;
		}

		/// <summary>
		/// A caller-supplied instance keeps its current name unless field 1 appears inside the
		/// prefixed body.
		/// </summary>
		public static global::vim.User DeserializeLengthDelimited(global::System.IO.Stream stream, global::vim.User instance)
		{
			long length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				var key = stream.ReadByte();
				if (key == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (key)
				{
					case (1 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
					{
						var keyValue = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
						if (keyValue.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
						break;
					}
				}
			}

			if(stream.Position != length)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// The end offset is the current Position plus length; overrunning it throws after the
		/// loop.
		/// </summary>
		public static global::vim.User DeserializeLength(global::System.IO.Stream stream, int length, global::vim.User instance)
		{
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				var key = stream.ReadByte();
				if (key == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (key)
				{
					case (1 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
					{
						var keyValue = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
						if (keyValue.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
						break;
					}
				}
			}

			if(stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Writes nothing when name is null, so the encoded message is then zero bytes long.
		/// </summary>
		public static void Serialize(global::System.IO.Stream stream, global::vim.User instance)
		{
			if (instance.name != null)
			{
				// Key 10 is field 1 with wire type 2; WriteBytes writes the varint byte count
				// before the UTF-8 bytes.
				stream.WriteByte(10);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.name));
			}
		}

		public static byte[] SerializeToBytes(global::vim.User instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
	/// <summary>
	/// Message whose only field, 1, is a repeated string; each element is written with its own key
	/// and its own length-prefixed UTF-8 value.
	/// </summary>
	public class Tags
	{
		/// <summary>
		/// The readers create this list when it is null, so after any Deserialize call it is
		/// non-null, even when the input holds no elements.
		/// </summary>
		public global::System.Collections.Generic.List<string> data { get; set; }

		#region IProtoBuf implementation
		public static global::vim.Tags Deserialize(global::System.IO.Stream stream)
		{
			var instance = new global::vim.Tags();
			Deserialize(stream, instance);
			return instance;
		}

		public static global::vim.Tags DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			var instance = new global::vim.Tags();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static global::vim.Tags DeserializeLength(global::System.IO.Stream stream, int length)
		{
			var instance = new global::vim.Tags();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static global::vim.Tags Deserialize(byte[] buffer)
		{
			var instance = new global::vim.Tags();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static global::vim.Tags Deserialize(byte[] buffer, global::vim.Tags instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Elements are appended, not assigned, so reading into an instance whose list already has
		/// entries keeps them and adds the new ones after. For example, an existing list ["a"] read
		/// from a stream holding "b" and "c" becomes ["a","b","c"].
		/// </summary>
		public static global::vim.Tags Deserialize(global::System.IO.Stream stream, global::vim.Tags instance)
		{
			if (instance.data == null)
				instance.data = new global::System.Collections.Generic.List<string>();
			while (true)
			{
				var key = stream.ReadByte();
				if (key == -1)
					break;
				switch (key)
				{
					case (1 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						// The list keeps the order in which the strings appear in the stream.
						instance.data.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					default:
					{
						var keyValue = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
						if (keyValue.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
						break;
					}
				}
			}

			return instance;
		}

		public static global::vim.Tags DeserializeLengthDelimited(global::System.IO.Stream stream, global::vim.Tags instance)
		{
			// The list is created before the prefix is read, so even a zero-length body leaves
			// data non-null.
			if (instance.data == null)
				instance.data = new global::System.Collections.Generic.List<string>();;
			long length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				var key = stream.ReadByte();
				if (key == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (key)
				{
					case (1 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						instance.data.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					default:
					{
						var keyValue = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
						if (keyValue.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
						break;
					}
				}
			}

			if(stream.Position != length)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static global::vim.Tags DeserializeLength(global::System.IO.Stream stream, int length, global::vim.Tags instance)
		{
			// Same setup as the length-delimited reader, but the end offset comes from the caller
			// instead of a prefix.
			if (instance.data == null)
				instance.data = new global::System.Collections.Generic.List<string>();;
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				var key = stream.ReadByte();
				if (key == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (key)
				{
					case (1 << 3) | global::SilentOrbit.ProtocolBuffers.WireFormat.WIRETYPE_LENGTH_DELIMITED:
						instance.data.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					default:
					{
						var keyValue = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
						if (keyValue.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyValue);
						break;
					}
				}
			}

			if(stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// A null list and an empty list both produce no bytes, so they cannot be told apart once
		/// encoded.
		/// </summary>
		public static void Serialize(global::System.IO.Stream stream, global::vim.Tags instance)
		{
			if (instance.data != null)
			{
				foreach(var element in instance.data)
				{
					// One key byte is written before each string, so the elements are not packed
					// into a single length-delimited block; the readers rely on this by adding one
					// element per key 10.
					stream.WriteByte(10);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(element));
				}
			}
		}

		/// <summary>
		/// An empty or null list gives an empty array.
		/// </summary>
		public static byte[] SerializeToBytes(global::vim.Tags instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}
