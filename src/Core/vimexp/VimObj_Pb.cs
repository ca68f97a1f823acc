/*
 * Reads and writes two message types in the Protocol Buffers wire format, using the SilentOrbit
 * ProtocolParser helpers. Each type has three readers that share one field loop: a plain read that
 * runs to the end of the stream, a length-delimited read that takes a length prefix first, and a
 * read of a length the caller gives. All three fill an instance in place, so passing an existing
 * instance merges into it. Known one-byte keys are matched directly, longer keys are decoded with
 * ReadKey, and unknown fields are skipped. Serialize writes fields in ascending field order and
 * gives each nested message a length prefix by building it in a temporary memory stream.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace vimexp
{
	/// <summary>
	/// Holds an integer id as field 1 (varint) and a name as field 2 (length-delimited UTF-8
	/// string).
	/// </summary>
	public class PhaseDesc
	{
		public int id { get; set; }

		public string name { get; set; }

		/// <summary>
		/// Deserialize the instance from a stream (without a length-prefix)
		/// </summary>
		public static PhaseDesc Deserialize(Stream stream)
		{
			PhaseDesc instance = new PhaseDesc();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint length prefix ahead of the message body and stops exactly where that
		/// body ends.
		/// </summary>
		public static PhaseDesc DeserializeLengthDelimited(Stream stream)
		{
			PhaseDesc instance = new PhaseDesc();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// The length counts body bytes from the stream's current position, and no prefix is read.
		/// </summary>
		public static PhaseDesc DeserializeLength(Stream stream, int length)
		{
			PhaseDesc instance = new PhaseDesc();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static PhaseDesc Deserialize(byte[] buffer)
		{
			PhaseDesc instance = new PhaseDesc();
			// Reads the whole buffer as one message with no length prefix.
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads into the given instance, so any field the buffer leaves out keeps its earlier
		/// value.
		/// </summary>
		public static PhaseDesc Deserialize(byte[] buffer, PhaseDesc instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static PhaseDesc Deserialize(Stream stream, PhaseDesc instance)
		{

			// The loop runs until ReadByte returns -1, so the stream must hold only this message;
			// bytes after it would be parsed as more fields.
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// Switching on the raw first byte avoids fully decoding the key when the key fits
				// in one byte.
				switch (keyByte)
				{
					// Key byte 8 is field 1 with varint wire type, ((1 << 3) | 0). Casting back to
					// int undoes Serialize's cast to ulong, so an id of -1 survives the round
					// trip.
					case 8:
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					// Key byte 18 is field 2 with length-delimited wire type, ((2 << 3) | 2). If
					// field 2 appears again, the later name replaces the earlier one.
					case 18:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					default:
						// Any other key is decoded in full, because keys for field numbers 16 and
						// up take more than one byte. Its value is then skipped by wire type, so
						// fields this reader does not know do not stop the read.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						// Field number 0 is not allowed in the format, so it means the reader is
						// out of step with a corrupt or misread stream.
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static PhaseDesc DeserializeLengthDelimited(Stream stream, PhaseDesc instance)
		{
			// The prefix gives the body length, and adding the current position turns it into an
			// absolute end offset: a prefix of 5 read at position 10 gives 15. This needs a stream
			// whose Position can be read.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// The read stops only when it lands exactly on the end offset. Going past it means
				// a field crossed the message boundary.
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				// Running out of data before the declared length is reached means the stream was
				// cut short.
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

		return instance;
		}

		public static PhaseDesc DeserializeLength(Stream stream, int length, PhaseDesc instance)
		{
			// This is the same loop as the length-delimited read, except the caller gives the body
			// length instead of it being read from the stream.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

		return instance;
		}

		public static void Serialize(Stream stream, PhaseDesc instance)
		{
			// id is always written, even when zero, as a varint of its value cast to ulong. A
			// negative id therefore takes the full ten-byte varint.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.id);

			// A null name is left out entirely, so reading the bytes back leaves name null.
			if (instance.name != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
			}

		}
		/// <summary>
		/// Returns a new array holding exactly the serialized bytes with no length prefix, the form
		/// Deserialize(byte[]) reads back.
		/// </summary>
		public static byte[] SerializeToBytes(PhaseDesc instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
namespace vimexp
{
	/// <summary>
	/// Top-level scene message holding version numbers, single nested messages, repeated lists and
	/// four blob definitions. Each repeated field is a list that reading appends to.
	/// </summary>
	public class SceneDef
	{
		public int major_version { get; set; }

		public int minor_version { get; set; }

		public SceneDesc scene_desc { get; set; }

		public List<TextureDesc> textures { get; set; }

		public List<MaterialDesc> materials { get; set; }

		public List<MeshDesc> meshes { get; set; }

		public List<ObjectDesc> object_descs { get; set; }

		public List<MeshObject> objects { get; set; }

		public StringDict string_dict { get; set; }

		public List<Level> levels { get; set; }

		public List<GridDef> grids { get; set; }

		public List<Component> components { get; set; }

		public ObjBlobDef mesh_blobs { get; set; }

		public ObjBlobDef object_desc_blobs { get; set; }

		public ObjBlobDef object_blobs { get; set; }

		public ObjBlobDef component_blobs { get; set; }

		/// <summary>
		/// Deserialize the instance from a stream (without a length-prefix)
		/// </summary>
		public static SceneDef Deserialize(Stream stream)
		{
			SceneDef instance = new SceneDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static SceneDef DeserializeLengthDelimited(Stream stream)
		{
			SceneDef instance = new SceneDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SceneDef DeserializeLength(Stream stream, int length)
		{
			SceneDef instance = new SceneDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SceneDef Deserialize(byte[] buffer)
		{
			SceneDef instance = new SceneDef();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SceneDef Deserialize(byte[] buffer, SceneDef instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SceneDef Deserialize(Stream stream, SceneDef instance)
		{
			// The versions are set to 1 and 0 before reading, so a message that leaves out either
			// field gets that value. Because this runs on every read, it also resets the versions
			// on a reused instance.
			instance.major_version = 1;
			instance.minor_version = 0;
			// A list is created only when it is null, so reading into an existing instance adds to
			// its lists instead of replacing them.
			if(instance.textures == null)
				instance.textures = new List<TextureDesc>();
			if(instance.materials == null)
				instance.materials = new List<MaterialDesc>();
			if(instance.meshes == null)
				instance.meshes = new List<MeshDesc>();
			if(instance.object_descs == null)
				instance.object_descs = new List<ObjectDesc>();
			if(instance.objects == null)
				instance.objects = new List<MeshObject>();
			if(instance.levels == null)
				instance.levels = new List<Level>();
			if(instance.grids == null)
				instance.grids = new List<GridDef>();
			if(instance.components == null)
				instance.components = new List<Component>();

			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Each key byte here is (field << 3) | wire type. 8 and 16 are fields 1 and 2
					// as varints, 26 is field 3, and 42 through 122 in steps of 8 are fields 5
					// through 15, all length-delimited messages.
					case 8:
						instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					// If this singular message field appears more than once, the later copy is
					// merged into the existing scene_desc instead of replacing it.
					case 26:
						if(instance.scene_desc == null)
							instance.scene_desc = SceneDesc.DeserializeLengthDelimited(stream);
						else
							SceneDesc.DeserializeLengthDelimited(stream, instance.scene_desc);
						continue;
					// Each occurrence of a repeated field adds one element, read by that element
					// type's own length-delimited reader.
					case 42:
						instance.textures.Add(TextureDesc.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.materials.Add(MaterialDesc.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						instance.meshes.Add(MeshDesc.DeserializeLengthDelimited(stream));
						continue;
					case 66:
						instance.object_descs.Add(ObjectDesc.DeserializeLengthDelimited(stream));
						continue;
					case 74:
						instance.objects.Add(MeshObject.DeserializeLengthDelimited(stream));
						continue;
					// string_dict follows the same merge rule as scene_desc when it appears more
					// than once.
					case 82:
						if(instance.string_dict == null)
							instance.string_dict = StringDict.DeserializeLengthDelimited(stream);
						else
							StringDict.DeserializeLengthDelimited(stream, instance.string_dict);
						continue;
					case 90:
						instance.levels.Add(Level.DeserializeLengthDelimited(stream));
						continue;
					case 98:
						instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
						continue;
					case 106:
						instance.components.Add(Component.DeserializeLengthDelimited(stream));
						continue;
					case 114:
						// Each blob definition field is created on first sight and merged into on
						// later occurrences.
						if(instance.mesh_blobs == null)
							instance.mesh_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
						else
							ObjBlobDef.DeserializeLengthDelimited(stream, instance.mesh_blobs);
						continue;
					case 122:
						if(instance.object_desc_blobs == null)
							instance.object_desc_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
						else
							ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_desc_blobs);
						continue;
					default:
						// Fields 16 and 17 need two-byte keys, because a one-byte varint holds
						// values only up to 127. They are therefore matched here, after ReadKey
						// has decoded the full key.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							// object_blobs is accepted only with the length-delimited wire type,
							// and is then read or merged like the other blob fields.
							case 16:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.object_blobs == null)
									instance.object_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
								else
									ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_blobs);
								break;
							case 17:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.component_blobs == null)
									instance.component_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
								else
									ObjBlobDef.DeserializeLengthDelimited(stream, instance.component_blobs);
								break;
							// Unknown fields are skipped by wire type so the read can go on to the
							// next key.
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// Uses the same defaults, list setup and field handling as the plain read, but is bounded
		/// by a length prefix read from the stream.
		/// </summary>
		public static SceneDef DeserializeLengthDelimited(Stream stream, SceneDef instance)
		{
			instance.major_version = 1;
			instance.minor_version = 0;
			if(instance.textures == null)
				instance.textures = new List<TextureDesc>();
			if(instance.materials == null)
				instance.materials = new List<MaterialDesc>();
			if(instance.meshes == null)
				instance.meshes = new List<MeshDesc>();
			if(instance.object_descs == null)
				instance.object_descs = new List<ObjectDesc>();
			if(instance.objects == null)
				instance.objects = new List<MeshObject>();
			if(instance.levels == null)
				instance.levels = new List<Level>();
			if(instance.grids == null)
				instance.grids = new List<GridDef>();
			if(instance.components == null)
				instance.components = new List<Component>();
			// Turns the body length into an absolute end offset. The read must end exactly there,
			// or an exception is thrown.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						if(instance.scene_desc == null)
							instance.scene_desc = SceneDesc.DeserializeLengthDelimited(stream);
						else
							SceneDesc.DeserializeLengthDelimited(stream, instance.scene_desc);
						continue;
					case 42:
						instance.textures.Add(TextureDesc.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.materials.Add(MaterialDesc.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						instance.meshes.Add(MeshDesc.DeserializeLengthDelimited(stream));
						continue;
					case 66:
						instance.object_descs.Add(ObjectDesc.DeserializeLengthDelimited(stream));
						continue;
					case 74:
						instance.objects.Add(MeshObject.DeserializeLengthDelimited(stream));
						continue;
					case 82:
						if(instance.string_dict == null)
							instance.string_dict = StringDict.DeserializeLengthDelimited(stream);
						else
							StringDict.DeserializeLengthDelimited(stream, instance.string_dict);
						continue;
					case 90:
						instance.levels.Add(Level.DeserializeLengthDelimited(stream));
						continue;
					case 98:
						instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
						continue;
					case 106:
						instance.components.Add(Component.DeserializeLengthDelimited(stream));
						continue;
					case 114:
						if(instance.mesh_blobs == null)
							instance.mesh_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
						else
							ObjBlobDef.DeserializeLengthDelimited(stream, instance.mesh_blobs);
						continue;
					case 122:
						if(instance.object_desc_blobs == null)
							instance.object_desc_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
						else
							ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_desc_blobs);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.object_blobs == null)
									instance.object_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
								else
									ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_blobs);
								break;
							case 17:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.component_blobs == null)
									instance.component_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
								else
									ObjBlobDef.DeserializeLengthDelimited(stream, instance.component_blobs);
								break;
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						continue;
				}
			}

		return instance;
		}

		/// <summary>
		/// Uses the same field handling, bounded by a length the caller gives, counted from the
		/// current position.
		/// </summary>
		public static SceneDef DeserializeLength(Stream stream, int length, SceneDef instance)
		{
			instance.major_version = 1;
			instance.minor_version = 0;
			if(instance.textures == null)
				instance.textures = new List<TextureDesc>();
			if(instance.materials == null)
				instance.materials = new List<MaterialDesc>();
			if(instance.meshes == null)
				instance.meshes = new List<MeshDesc>();
			if(instance.object_descs == null)
				instance.object_descs = new List<ObjectDesc>();
			if(instance.objects == null)
				instance.objects = new List<MeshObject>();
			if(instance.levels == null)
				instance.levels = new List<Level>();
			if(instance.grids == null)
				instance.grids = new List<GridDef>();
			if(instance.components == null)
				instance.components = new List<Component>();
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						if(instance.scene_desc == null)
							instance.scene_desc = SceneDesc.DeserializeLengthDelimited(stream);
						else
							SceneDesc.DeserializeLengthDelimited(stream, instance.scene_desc);
						continue;
					case 42:
						instance.textures.Add(TextureDesc.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.materials.Add(MaterialDesc.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						instance.meshes.Add(MeshDesc.DeserializeLengthDelimited(stream));
						continue;
					case 66:
						instance.object_descs.Add(ObjectDesc.DeserializeLengthDelimited(stream));
						continue;
					case 74:
						instance.objects.Add(MeshObject.DeserializeLengthDelimited(stream));
						continue;
					case 82:
						if(instance.string_dict == null)
							instance.string_dict = StringDict.DeserializeLengthDelimited(stream);
						else
							StringDict.DeserializeLengthDelimited(stream, instance.string_dict);
						continue;
					case 90:
						instance.levels.Add(Level.DeserializeLengthDelimited(stream));
						continue;
					case 98:
						instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
						continue;
					case 106:
						instance.components.Add(Component.DeserializeLengthDelimited(stream));
						continue;
					case 114:
						if(instance.mesh_blobs == null)
							instance.mesh_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
						else
							ObjBlobDef.DeserializeLengthDelimited(stream, instance.mesh_blobs);
						continue;
					case 122:
						if(instance.object_desc_blobs == null)
							instance.object_desc_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
						else
							ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_desc_blobs);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.object_blobs == null)
									instance.object_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
								else
									ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_blobs);
								break;
							case 17:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.component_blobs == null)
									instance.component_blobs = ObjBlobDef.DeserializeLengthDelimited(stream);
								else
									ObjBlobDef.DeserializeLengthDelimited(stream, instance.component_blobs);
								break;
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
						continue;
				}
			}

		return instance;
		}

		/// <summary>
		/// The versions are always written, and every other field only when it is not null. Lists
		/// become one keyed entry per element in list order, so a null list and an empty list both
		/// write nothing.
		/// </summary>
		public static void Serialize(Stream stream, SceneDef instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);

			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);

			if (instance.scene_desc != null)
			{
				stream.WriteByte(26);
				// Each nested message is serialized into a scratch stream first, because its
				// length has to be written before its body.
				using (var ms = new MemoryStream())
				{
					SceneDesc.Serialize(ms, instance.scene_desc);
					uint msLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, msLength);
					// GetBuffer returns the stream's internal buffer, which can be longer than the
					// data, so only msLength bytes are copied.
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
			if (instance.textures != null)
			{
				// Each element becomes its own key, length and body entry, which the reader turns
				// back into one list element.
				foreach(var instanceItem in instance.textures)
				{

					stream.WriteByte(42);
					using (var ms = new MemoryStream())
					{
						TextureDesc.Serialize(ms, instanceItem);
						uint msLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
			if (instance.materials != null)
			{
				foreach(var instanceItem in instance.materials)
				{

					stream.WriteByte(50);
					using (var ms = new MemoryStream())
					{
						MaterialDesc.Serialize(ms, instanceItem);
						uint msLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
			if (instance.meshes != null)
			{
				foreach(var instanceItem in instance.meshes)
				{

					stream.WriteByte(58);
					using (var ms = new MemoryStream())
					{
						MeshDesc.Serialize(ms, instanceItem);
						uint msLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
			if (instance.object_descs != null)
			{
				foreach(var instanceItem in instance.object_descs)
				{

					stream.WriteByte(66);
					using (var ms = new MemoryStream())
					{
						ObjectDesc.Serialize(ms, instanceItem);
						uint msLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
			if (instance.objects != null)
			{
				foreach(var instanceItem in instance.objects)
				{

					stream.WriteByte(74);
					using (var ms = new MemoryStream())
					{
						MeshObject.Serialize(ms, instanceItem);
						uint msLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
			if (instance.string_dict != null)
			{
				stream.WriteByte(82);
				using (var ms = new MemoryStream())
				{
					StringDict.Serialize(ms, instance.string_dict);
					uint msLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, msLength);
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
			if (instance.levels != null)
			{
				foreach(var instanceItem in instance.levels)
				{

					stream.WriteByte(90);
					using (var ms = new MemoryStream())
					{
						Level.Serialize(ms, instanceItem);
						uint msLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
			if (instance.grids != null)
			{
				foreach(var instanceItem in instance.grids)
				{

					stream.WriteByte(98);
					using (var ms = new MemoryStream())
					{
						GridDef.Serialize(ms, instanceItem);
						uint msLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
			if (instance.components != null)
			{
				foreach(var instanceItem in instance.components)
				{

					stream.WriteByte(106);
					using (var ms = new MemoryStream())
					{
						Component.Serialize(ms, instanceItem);
						uint msLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
			if (instance.mesh_blobs != null)
			{
				stream.WriteByte(114);
				using (var ms = new MemoryStream())
				{
					ObjBlobDef.Serialize(ms, instance.mesh_blobs);
					uint msLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, msLength);
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
			if (instance.object_desc_blobs != null)
			{
				stream.WriteByte(122);
				using (var ms = new MemoryStream())
				{
					ObjBlobDef.Serialize(ms, instance.object_desc_blobs);
					uint msLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, msLength);
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
			if (instance.object_blobs != null)
			{
				// Field 16 with length-delimited type gives key 130. As a varint that is two
				// bytes: 130 (low seven bits 2 with the continuation bit set), then 1.
				stream.Write(new byte[]{ 130, 1 }, 0, 2);
				using (var ms = new MemoryStream())
				{
					ObjBlobDef.Serialize(ms, instance.object_blobs);
					uint msLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, msLength);
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
			if (instance.component_blobs != null)
			{
				// In the same way, field 17 gives key 138, which encodes as the bytes 138 and 1.
				stream.Write(new byte[]{ 138, 1 }, 0, 2);
				using (var ms = new MemoryStream())
				{
					ObjBlobDef.Serialize(ms, instance.component_blobs);
					uint msLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, msLength);
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
		}
		/// <summary>
		/// Returns only the written bytes with no length prefix, the form Deserialize(byte[]) reads
		/// back.
		/// </summary>
		public static byte[] SerializeToBytes(SceneDef instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
